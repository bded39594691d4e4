/*
 * Contract for objects that accept listeners, notify them of changes, and expose dirty and
 * initializing flags.
 */
namespace LANTETRO.BusinessLayer
{
  /// <summary>
  /// Summary description for IEventPublisher.
  /// </summary>
  public interface IEventPublisher
  {
    void RegisterListener<T>( T p_listener ) where T : IEventListener;
    void UnregisterListener<T>( T p_listener ) where T : IEventListener;

    void NotifyListeners();

    bool IsDirty { get; set; }
    bool Initializing { get; set; }
  }
}
