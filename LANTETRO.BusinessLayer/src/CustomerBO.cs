namespace LANTETRO.BusinessLayer
{
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.Windows.Forms;
  using LANTETRO.DataLayer;

  /// <summary>
  /// Summary description for CustomerBO.
  /// </summary>
  public class CustomerBO : Publisher
  {

    #region Constructors

    /// <summary>
    /// Registers the listener that marks this customer dirty when a bindable property changes.
    /// </summary>
    public CustomerBO()
    {
      RegisterListener<IEventListener>( m_listener );
    }
    #endregion

    #region Helper Functions

    /// <summary>
    /// Returns the last OrderBO Primary Key-ID
    /// </summary>
    /// <returns>int</returns>
    public int GetLastOrderID()
    {
      // Returns 0 when there is no container or the Orders table has no rows, or the ID cannot be
      // parsed.
      if( m_dataContainer == null )
        return 0;

      CustomerOrderTDS.OrdersDataTable dtb = m_dataContainer.Orders;
      BindingSource dataManager = new BindingSource( m_dataContainer, dtb.TableName );

      dataManager.Filter = string.Empty;
      // Sorting by OrderID descending puts the highest ID at index 0, so 5, 9 and 7 give 9.
      dataManager.Sort = "OrderID DESC";

      if( dataManager == null )
        return 0;

      if( dataManager.Count == 0 )
        return 0;

      DataRowView row = ( DataRowView )dataManager[0];

      int lastValue = 0;

      bool res = int.TryParse( row.Row[dtb.OrderIDColumn.ColumnName].ToString(), out lastValue );
      if( res )
        return lastValue;
      return 0;
    }

    /// <summary>
    /// Find all Orders for an Customer and sync the orderID with the Order from the Database
    /// </summary>
    /// <param name="p_changedOrders">The Orders to check and sync with the Database</param>
    public void SyncroOrderID( List<OrderBO> p_changedOrders )
    {
      // Expects the list grouped by customer: each pass handles one run of consecutive orders that
      // share a CustomerID.
      int i = 0;
      string currentCustomerID = string.Empty;
      while( i < p_changedOrders.Count )
      {
        currentCustomerID = p_changedOrders[i].Customer.CustomerId;

        // returns how many rows in the list belong to the current CustomerID
        int numberOfRowsFound = 0;
        foreach( OrderBO curOrder in p_changedOrders )
        {
          if( curOrder.Customer.CustomerId == currentCustomerID )
            numberOfRowsFound++;
        }

        BindingSource dataManager = new BindingSource( m_dataContainer, m_dataContainer.Orders.TableName );

        // Doubling single quotes keeps an ID such as O'Neil valid inside the filter expression.
        dataManager.Filter = string.Format( "CustomerID = \'{0}\'", currentCustomerID == null ? null : currentCustomerID.Replace( "'", "''" ) );
        dataManager.Sort = "OrderID ASC";

        // New rows sort last by ascending OrderID, so the matching rows are the last ones: 7 rows
        // with 3 changed orders starts j at 4.
        int j = dataManager.Count - numberOfRowsFound;
        // Walks the run of this customer's orders, pairing each with the next row in ID order.
        while( p_changedOrders[i].Customer.CustomerId == currentCustomerID )
        {
          DataRowView row = ( DataRowView )dataManager[j];

          // Only new orders take their ID from the container; existing orders keep the ID they
          // already have.
          if( p_changedOrders[i].IsNew )
          {
            p_changedOrders[i].OrderId = ( int )row.Row[m_dataContainer.Orders.OrderIDColumn.ColumnName];
          }
          i++;
          j++;

          // Stops at the end of the list, since the loop condition would otherwise index past it.
          if( i == p_changedOrders.Count )
            break;
        }
      }
    }

    #endregion

    #region Backend Functions

    /// <summary>
    /// Fills and order and customers TDS with any orders in the database
    /// </summary>
    /// <returns>Returns a list of all the CustomerBO</returns>
    public List<CustomerBO> GetCustomerOrders()
    {
      CustomerOrderService dataService = new CustomerOrderService();
      // Clears the container before merging so that rows from an earlier load are not kept.
      m_dataContainer.Clear();
      m_dataContainer.Merge( dataService.GetCustomerOrders() );

      List<CustomerBO> resultList = new List<CustomerBO>();
      foreach( CustomerOrderTDS.CustomersRow customerRow in m_dataContainer.Customers.Rows )
      {
        CustomerBO bo = new CustomerBO();
        ORM.RelationalToObject( bo, customerRow );
        // Takes the child order rows through the FK_Orders_Customers relation of the typed
        // dataset.
        CustomerOrderTDS.OrdersRow[] curOrders = ( CustomerOrderTDS.OrdersRow[] ) customerRow.GetChildRows( "FK_Orders_Customers" );
        int indexer = 0;
        foreach( CustomerOrderTDS.OrdersRow ordersRow in curOrders )
        {
          // A 1-based position inside the customer, so the second order of order ID 10248 gets
          // "Product 10248-2".
          indexer++;
          OrderBO currentOrder = new OrderBO();
          ORM.RelationalToObject( currentOrder, ordersRow );
          currentOrder.Customer = bo;
          currentOrder.ProductName = string.Format( "Product {0}-{1}", currentOrder.OrderId, indexer );
          // Set only after all the fields are filled, so the loading itself does not mark the
          // object dirty.
          currentOrder.Initializing = false;
          bo.Orders.Add( currentOrder );
        }
        bo.Initializing = false;
        resultList.Add( bo );
      }

      return resultList;
    }

    /// <summary>
    /// Syncrhonize the Business-Object with the Data-Access-Layer (Database), populate the DataSet with the changed Data, and persist the changes 
    /// </summary>
    /// <param name="p_addedOrModifiedCustomers">All Customer which are new or modified</param>
    /// <param name="p_deletedCustomers">All Customer which are deleted</param>
    /// <param name="p_addedOrModifiedOrders">All Orders which are new or modified</param>
    /// <param name="p_deletedOrders">All Orders which are deleted</param>
    /// <returns></returns>
    public int SaveCustomerOrders( List<CustomerBO> p_addedOrModifiedCustomers, List<CustomerBO> p_deletedCustomers,
        List<OrderBO> p_addedOrModifiedOrders, List<OrderBO> p_deletedOrders )
    {
      // Applies deletions first, then additions and edits, to the shared container, and saves only
      // if it then has changes.
      CustomerOrderService dataService = new CustomerOrderService();

      #region Check Business Objects and Modify the Data-Container accordingly

      // check for deleted Customers
      if( p_deletedCustomers != null )
      {
        foreach( CustomerBO customer in p_deletedCustomers )
        {
          // find the current customer
          // Looks the row up by key; a customer that is not in the container is skipped.
          CustomerOrderTDS.CustomersRow customerRowToDelete = m_dataContainer.Customers.FindByCustomerID( customer.CustomerId );

          if( customerRowToDelete != null )
            customerRowToDelete.Delete();
        }
      }

      // check for deleted Orders
      if( p_deletedOrders != null )
      {
        foreach( OrderBO order in p_deletedOrders )
        {
          // find the current order
          CustomerOrderTDS.OrdersRow orderRowToDelete = m_dataContainer.Orders.FindByOrderID( order.OrderId );

          if( orderRowToDelete != null )
            orderRowToDelete.Delete();
        }
      }

      // check modified, added Customers
      if( p_addedOrModifiedCustomers != null )
      {
        foreach( CustomerBO customer in p_addedOrModifiedCustomers )
        {
          if( customer.IsNew )
          {
            CustomerOrderTDS.CustomersRow newRow = m_dataContainer.Customers.NewCustomersRow();
            ORM.ObjectToRelational( customer, newRow );
            m_dataContainer.Customers.AddCustomersRow( newRow );
          }
          else
          {
            // Maps the object into a detached row and copies the columns the object set onto the
            // existing row, so the row's change state becomes Modified and the other columns keep
            // their values.
            CustomerOrderTDS.CustomersRow changedCustomerRow = m_dataContainer.Customers.NewCustomersRow();
            ORM.ObjectToRelational( customer, changedCustomerRow );
            if( changedCustomerRow != null )
            {
              CustomerOrderTDS.CustomersRow currentCustomer =
                  m_dataContainer.Customers.FindByCustomerID( changedCustomerRow.CustomerID );
              if( currentCustomer != null )
              {
                for( int i = 0; i < m_dataContainer.Customers.Columns.Count; i++ )
                {
                  if( !changedCustomerRow.IsNull( i ) )
                    currentCustomer[i] = changedCustomerRow[i];
                }
              }
            }
          }
        }
      }

      // check modified, added Orders
      if( p_addedOrModifiedOrders != null )
      {
        foreach( OrderBO order in p_addedOrModifiedOrders )
        {
          if( order.IsNew )
          {
            CustomerOrderTDS.OrdersRow newRow = m_dataContainer.Orders.NewOrdersRow();
            ORM.ObjectToRelational( order, newRow );
            // Set explicitly because ORM maps by property name and the order holds a Customer
            // object, not a CustomerID.
            newRow.CustomerID = order.Customer.CustomerId;
            m_dataContainer.Orders.AddOrdersRow( newRow );
          }
          else
          {
            CustomerOrderTDS.OrdersRow changedOrderRow = m_dataContainer.Orders.NewOrdersRow();
            ORM.ObjectToRelational( order, changedOrderRow );
            if( changedOrderRow != null )
            {
              CustomerOrderTDS.OrdersRow currentOrder =
                      m_dataContainer.Orders.FindByOrderID( changedOrderRow.OrderID );
              if( currentOrder != null )
              {
                for( int i = 0; i < m_dataContainer.Orders.Columns.Count; i++ )
                {
                  // Skips read-only columns, such as a database-generated key, which would throw
                  // if assigned, and the columns the object does not set.
                  if( currentOrder.Table.Columns[i].ReadOnly == false && !changedOrderRow.IsNull( i ) )
                  {
                    currentOrder[i] = changedOrderRow[i];
                  }
                }
                currentOrder.CustomerID = order.Customer.CustomerId;
              }
            }
          }
        }
      }
      #endregion


      if( m_dataContainer.HasChanges() )
      {
        // Set only once a save has succeeded, so the finally block does not accept changes that were
        // rolled back or never written.
        bool acceptChanges = false;

        try
        {
          // The false argument is the first try; a concurrency conflict lands in the catch below,
          // where the user chooses.
          int updateCount = dataService.SaveWithTransaction( m_dataContainer, false );
          acceptChanges = true;
          return updateCount;
        }
        catch( DBConcurrencyException ex )
        {
          String myMessage = ex.Message + "\r\n";
          myMessage += "Persist changes to the DataBase [Yes]\r\nReload the changed Data from the Server [No]";
          string caption = "DbConcurrency !";
          MessageBoxButtons buttons = MessageBoxButtons.YesNo;

          DialogResult myResult;

          myResult = MessageBox.Show( myMessage, caption, buttons );

          if( myResult == DialogResult.Yes )
          {
            try
            {
              // Yes retries with true, which the dialog text presents as persisting the changes
              // over the conflict.
              int updateCount = dataService.SaveWithTransaction( m_dataContainer, true );
              acceptChanges = true;
              return updateCount;
            }
            catch( Exception innerEx )
            {
              // On any failure after the retry, the container's changes are discarded and the
              // exception is rethrown.
              m_dataContainer.RejectChanges();
              throw innerEx;
            }
          }
          else
          {
            // No reloads only the rows flagged with errors from the server and copies them back
            // into the matching objects.
            try
            {
              // resync the rows with errors with some code ;-)
              if( m_dataContainer.HasErrors )
              {
                #region Merge rows with errors

                if( m_dataContainer.Customers.HasErrors )
                {
                  CustomerOrderTDS.CustomersRow[] changedCustomerRows = ( CustomerOrderTDS.CustomersRow[] ) m_dataContainer.Customers.GetErrors();
                  foreach( CustomerOrderTDS.CustomersRow row in changedCustomerRows )
                  {
                    // Merging the server row replaces the conflicting values in the local row with
                    // the current ones.
                    m_dataContainer.Customers.Merge( dataService.GetCustomerRow( ( string )row[m_dataContainer.Customers.CustomerIDColumn, DataRowVersion.Original] ) );
                  }

                  // Sync. the Object with the Relational Data
                  foreach( CustomerBO customer in p_addedOrModifiedCustomers ?? new List<CustomerBO>() )
                  {
                    CustomerOrderTDS.CustomersRow currentCustomer = m_dataContainer.Customers.FindByCustomerID( customer.CustomerId );
                    bool found = false;
                    foreach( CustomerOrderTDS.CustomersRow row in changedCustomerRows )
                    {
                      if( ( string )row[m_dataContainer.Customers.CustomerIDColumn, DataRowVersion.Original] == customer.CustomerId )
                      {
                        found = true;
                        break;
                      }
                    }

                    // Refreshes only objects whose rows had errors; other edited objects keep
                    // their values.
                    if( currentCustomer != null && found == true )
                      ORM.RelationalToObject( customer, currentCustomer );
                  }
                }

                if( m_dataContainer.Orders.HasErrors )
                {
                  CustomerOrderTDS.OrdersRow[] changedOrderRows = ( CustomerOrderTDS.OrdersRow[] ) m_dataContainer.Orders.GetErrors();
                  foreach( CustomerOrderTDS.OrdersRow row in changedOrderRows )
                  {
                    m_dataContainer.Orders.Merge( dataService.GetOrderRow( ( int )row[m_dataContainer.Orders.OrderIDColumn, DataRowVersion.Original] ) );
                  }

                  // Sync. the Object with the Relational Data
                  foreach( OrderBO order in p_addedOrModifiedOrders ?? new List<OrderBO>() )
                  {
                    CustomerOrderTDS.OrdersRow currentOrder = m_dataContainer.Orders.FindByOrderID( order.OrderId );
                    bool found = false;
                    foreach( CustomerOrderTDS.OrdersRow row in changedOrderRows )
                    {
                      if( ( int )row[m_dataContainer.Orders.OrderIDColumn, DataRowVersion.Original] == order.OrderId )
                      {
                        found = true;
                        break;
                      }
                    }

                    if( currentOrder != null && found == true )
                      ORM.RelationalToObject( order, currentOrder );
                  }
                }
              }
              #endregion
            }
            catch( Exception innerEx )
            {
              m_dataContainer.RejectChanges();
              throw innerEx;
            }
          }
        }
        finally
        {
          // Accepts only after a successful save, so the saved rows are marked unchanged.
          if( acceptChanges ) m_dataContainer.AcceptChanges();
        }
      }

      // Returned when there were no changes to save, or after the reload path.
      return 0;
    }




    #endregion

    #region Bindable Properties

    /// <summary>
    /// Each setter notifies the listeners so that the object is marked dirty once loading is done.
    /// </summary>
    public String CustomerId { get { return m_CustomerId; } set { m_CustomerId = value; NotifyListeners(); } }
    public String CompanyName { get { return m_CompanyName; } set { m_CompanyName = value; NotifyListeners(); } }
    public List<OrderBO> Orders { get { return m_Orders; } }

    #endregion

    #region Private Members

    private String m_CustomerId;
    private String m_CompanyName;
    private List<OrderBO> m_Orders = new List<OrderBO>();
    private CustomerOrderTDS m_dataContainer = new CustomerOrderTDS();
    private ObjectChangedListener m_listener = new ObjectChangedListener();


    #endregion

  }
}
