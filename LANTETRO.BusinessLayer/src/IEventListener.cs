namespace LANTETRO.BusinessLayer
{
  /// <summary>
  /// Summary description for IEventListener.
  /// </summary>
  public interface IEventListener
  {
    /// <summary>
    /// Called by a publisher each time it notifies its listeners.
    /// </summary>
    void OnNotification( IEventPublisher p_publisher );
  }
}
