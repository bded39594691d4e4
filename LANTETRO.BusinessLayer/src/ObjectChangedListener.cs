/*
 * Marks a notifying publisher dirty unless it is still initializing, so property sets made while
 * loading do not count as edits.
 */
namespace LANTETRO.BusinessLayer
{
  /// <summary>
  /// Summary description for ObjectChangedListener.
  /// </summary>
  public class ObjectChangedListener : IEventListener
  {

    #region IEventListener Members

    public void OnNotification( IEventPublisher p_publisher )
    {
      if( !p_publisher.Initializing )
        p_publisher.IsDirty = true;
    }

    #endregion
  }
}
