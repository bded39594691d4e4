/*
 * Base for business objects: keeps a private event of listener callbacks, raises it from
 * NotifyListeners, and holds the dirty, initializing and new flags.
 */
namespace LANTETRO.BusinessLayer
{
  /// <summary>
  /// Summary description for Publisher.
  /// </summary>
  public abstract partial class Publisher : IEventPublisher
  {
    delegate void NotificationHandler( IEventPublisher p_publisher );
    /// <summary>
    /// Null until a listener is registered; NotifyListeners checks for that before raising it.
    /// </summary>
    private event NotificationHandler m_event;

    /// <summary>
    /// Adds the listener's OnNotification to the event that NotifyListeners raises.
    /// </summary>
    public void RegisterListener<T>( T p_listener ) where T : IEventListener
    {
      m_event += p_listener.OnNotification;
    }

    public void UnregisterListener<T>( T p_listener ) where T : IEventListener
    {
      // Removing a listener that was never added leaves the event unchanged.
      m_event -= p_listener.OnNotification;
    }

    public void NotifyListeners()
    {
      if( m_event != null )
        m_event( this );
    }

    protected bool m_isDirty = false;
    /// <summary>
    /// Starts true, so ObjectChangedListener ignores notifications until loading code sets
    /// Initializing to false.
    /// </summary>
    protected bool m_initializing = true;
    protected bool m_isNew = false;

    public bool IsDirty { get { return m_isDirty; } set { m_isDirty = value; } }
    public bool Initializing { get { return m_initializing; } set { m_initializing = value; } }
    public bool IsNew { get { return m_isNew; } set { m_isNew = value; } }
  }
}
