/*
 * Order object whose property setters each raise a notification. Once Initializing is false, the
 * registered listener then marks the order dirty.
 */
namespace LANTETRO.BusinessLayer
{
  using System;

  /// <summary>
  /// Summary description for OrderBO.
  /// </summary>
  public class OrderBO : Publisher
  {
    #region Constructors

    public OrderBO()
    {
      // Each instance registers its own listener, so changes are tracked per order.
      RegisterListener<IEventListener>( m_listener );
    }

    #endregion

    #region Bindable Properties

    /// <summary>
    /// Setting Customer also notifies, so linking an order to a customer counts as a change after
    /// initialization.
    /// </summary>
    public CustomerBO Customer { get { return m_Customer; } set { m_Customer = value; NotifyListeners(); } }

    public int OrderId { get { return m_OrderId; } set { m_OrderId = value; NotifyListeners(); } }
    public String ProductName { get { return m_ProductName; } set { m_ProductName = value; NotifyListeners(); } }
    public DateTime OrderDate { get { return m_OrderDate; } set { m_OrderDate = value; NotifyListeners(); } }

    #endregion
    #region Private Members

    private int m_OrderId;
    private String m_ProductName;
    private CustomerBO m_Customer;
    private DateTime m_OrderDate;
    private ObjectChangedListener m_listener = new ObjectChangedListener();
    #endregion
  }
}
