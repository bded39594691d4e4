/*
 * Tests CustomerOrderService directly on typed DataSet rows. It covers reads of whole tables and
 * of one row by key, and a save that mixes deletes, inserts and edits in one transaction. It also
 * covers a conflict that rolls the whole save back before the second mode writes it.
 */
namespace LANTETRO.Tests
{
  using System;
  using System.Data;
  using System.Linq;
  using LANTETRO.DataLayer;
  using Xunit;

  public class DataLayerTests : DatabaseTest
  {
    private readonly CustomerOrderService m_service = new CustomerOrderService();

    [Fact]
    public void Reads_return_the_rows_of_the_database()
    {
      Assert.Equal( new object[] { "ALFKI", "ANATR", "BONAP" }, Column( m_service.GetCustomers(), "CustomerID" ) );
      Assert.Equal( new object[] { 10308, 10331, 10643, 10692 }, Column( m_service.GetOrders(), "OrderID" ) );

      CustomerOrderTDS all = m_service.GetCustomerOrders();
      Assert.Equal( new[] { 10643, 10692 }, all.Customers.FindByCustomerID( "ALFKI" ).GetOrdersRows().Select( o => o.OrderID ) );

      CustomerOrderTDS.CustomersRow customer = m_service.GetCustomerRow( "ANATR" )[0];
      Assert.Equal( "Ana Trujillo", customer.ContactName );
      // Region is NULL in the database, and the row's Region gives null.
      Assert.Null( customer.Region );
      CustomerOrderTDS.OrdersRow order = m_service.GetOrderRow( 10308 )[0];
      Assert.Equal( new DateTime( 1996, 9, 18 ), order.OrderDate );
      // Freight keeps its two decimals through the money type.
      Assert.Equal( 1.61m, order.Freight );
      Assert.True( order.IsShippedDateNull() );
    }

    [Fact]
    public void Save_writes_deletions_inserts_and_edits()
    {
      CustomerOrderTDS tds = m_service.GetCustomerOrders();
      // The customer's order is deleted with it, and must leave the database first.
      tds.Customers.FindByCustomerID( "BONAP" ).Delete();
      tds.Orders.FindByOrderID( 10692 ).Delete();
      AddCustomer( tds, "NEWCO" );
      tds.Customers.FindByCustomerID( "ANATR" ).CompanyName = "Ana";
      CustomerOrderTDS.OrdersRow order = tds.Orders.NewOrdersRow();
      order.CustomerID = "NEWCO";
      order.OrderDate = new DateTime( 2026, 12, 13, 10, 30, 15 );
      tds.Orders.AddOrdersRow( order );
      tds.Orders.FindByOrderID( 10308 ).Freight = 2.5m;

      // 7 rows: BONAP and its order 10331, order 10692, the NEWCO customer and its order, ANATR's
      // new name and the new freight on 10308.
      Assert.Equal( 7, m_service.SaveWithTransaction( tds, false ) );

      CustomerOrderTDS saved = m_service.GetCustomerOrders();
      Assert.Equal( new object[] { "ALFKI", "ANATR", "NEWCO" }, Column( saved.Customers, "CustomerID" ) );
      Assert.Equal( "Ana", saved.Customers.FindByCustomerID( "ANATR" ).CompanyName );
      // The new order gets 10693, one past the highest ID, and the row added in this DataSet holds
      // that ID too.
      Assert.Equal( new object[] { 10308, 10643, 10693 }, Column( saved.Orders, "OrderID" ) );
      Assert.Equal( 10693, order.OrderID );
      // The date keeps its time of day through the save and the reload.
      Assert.Equal( order.OrderDate, saved.Orders.FindByOrderID( 10693 ).OrderDate );
      Assert.Equal( 2.5m, saved.Orders.FindByOrderID( 10308 ).Freight );
    }

    [Fact]
    public void A_conflict_rolls_the_whole_save_back_and_the_second_mode_writes_by_key()
    {
      CustomerOrderTDS mine = m_service.GetCustomerOrders();
      CustomerOrderTDS theirs = m_service.GetCustomerOrders();
      theirs.Orders.FindByOrderID( 10308 ).ShipCity = "Theirs";
      // Their save changes the ShipCity of 10308, so the original value held in mine no longer
      // matches.
      m_service.SaveWithTransaction( theirs, false );

      // Customers are written before orders, so the new customer is in the database when the order fails.
      AddCustomer( mine, "NEWCO" );
      mine.Orders.FindByOrderID( 10308 ).ShipCity = "Mine";
      Assert.Throws<DBConcurrencyException>( () => m_service.SaveWithTransaction( mine, false ) );
      // The rollback removed NEWCO even though its insert had already run.
      Assert.Empty( m_service.GetCustomerRow( "NEWCO" ) );
      Assert.Equal( "Theirs", m_service.GetOrderRow( 10308 )[0].ShipCity );

      // With true, the save writes by key: NEWCO's insert and the update of 10308, 2 rows.
      Assert.Equal( 2, m_service.SaveWithTransaction( mine, true ) );
      Assert.Equal( "Mine", m_service.GetOrderRow( 10308 )[0].ShipCity );
      Assert.Single( m_service.GetCustomerRow( "NEWCO" ) );
    }

    /// <summary>
    /// One column's values across all rows, in table order.
    /// </summary>
    private static object[] Column( DataTable p_table, string p_column )
    {
      return p_table.Rows.Cast<DataRow>().Select( r => r[p_column] ).ToArray();
    }

    /// <summary>
    /// Only the key and the company name are set; the other columns stay at their defaults.
    /// </summary>
    private static void AddCustomer( CustomerOrderTDS p_tds, string p_customerID )
    {
      CustomerOrderTDS.CustomersRow customer = p_tds.Customers.NewCustomersRow();
      customer.CustomerID = p_customerID;
      customer.CompanyName = "New Company";
      p_tds.Customers.AddCustomersRow( customer );
    }
  }
}
