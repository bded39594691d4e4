/*
 * Tests the business objects against the Northwind rows. Each test starts from customers ALFKI,
 * ANATR and BONAP and orders 10308 to 10692. A second loader or a CustomerOrderService plays
 * another user who saves first. Before a save that is expected to conflict, a test calls Answer
 * with the reply, then checks m_answered.
 */
namespace LANTETRO.Tests
{
  using System;
  using System.Collections.Generic;
  using System.Data.Common;
  using System.Linq;
  using LANTETRO.BusinessLayer;
  using LANTETRO.DataLayer;
  using LANTETRO.DataLayer.Properties;
  using Xunit;

  public class BusinessLayerTests : DatabaseTest
  {
    private readonly CustomerBO m_loader = new CustomerBO();

    [Fact]
    public void Loading_gives_customers_with_their_orders_and_tracks_later_changes()
    {
      // Before any load the last order ID is 0; after loading it is the highest loaded ID, 10692.
      Assert.Equal( 0, m_loader.GetLastOrderID() );
      List<CustomerBO> customers = m_loader.GetCustomerOrders();

      Assert.Equal( new[] { "ALFKI", "ANATR", "BONAP" }, customers.Select( c => c.CustomerId ) );
      CustomerBO alfki = customers[0];
      Assert.Equal( "Alfreds Futterkiste", alfki.CompanyName );
      Assert.Equal( new[] { 10643, 10692 }, alfki.Orders.Select( o => o.OrderId ) );
      Assert.Equal( new[] { "Product 10643-1", "Product 10692-2" }, alfki.Orders.Select( o => o.ProductName ) );
      Assert.Equal( new DateTime( 1997, 8, 25 ), alfki.Orders[0].OrderDate );
      Assert.All( alfki.Orders, o => Assert.Same( alfki, o.Customer ) );
      // Concat<Publisher> puts customers and orders in one sequence; nothing is dirty straight
      // after a load.
      Assert.DoesNotContain( customers.Concat<Publisher>( customers.SelectMany( c => c.Orders ) ), p => p.IsDirty );
      Assert.Equal( 10692, m_loader.GetLastOrderID() );

      alfki.CompanyName = "Changed";
      alfki.Orders[1].OrderDate = DateTime.Today;
      Assert.True( alfki.IsDirty );
      Assert.True( alfki.Orders[1].IsDirty );
      // Only the order that was changed becomes dirty, not its sibling.
      Assert.False( alfki.Orders[0].IsDirty );
    }

    [Fact]
    public void Saving_writes_new_edited_and_deleted_objects()
    {
      List<CustomerBO> customers = m_loader.GetCustomerOrders();
      customers[1].CompanyName = "Ana";
      CustomerBO added = new CustomerBO { CustomerId = "NEWCO", CompanyName = "New Company", IsNew = true };
      OrderBO newOrder = NewOrder( added, m_loader.GetLastOrderID() + 1 );
      OrderBO edited = customers[0].Orders[0];
      // The save below writes 7 rows: ANATR's new name, the NEWCO insert, its new order, the new
      // date on 10643, the delete of 10692, and BONAP with its order 10331.
      edited.OrderDate = new DateTime( 2000, 1, 2 );

      // BONAP goes with its order 10331.
      Assert.Equal( 7, m_loader.SaveCustomerOrders( new List<CustomerBO> { customers[1], added }, new List<CustomerBO> { customers[2] },
        new List<OrderBO> { newOrder, edited }, new List<OrderBO> { customers[0].Orders[1] } ) );
      // The first save left nothing pending, so a save with no lists writes 0 rows.
      Assert.Equal( 0, m_loader.SaveCustomerOrders( null, null, null, null ) );

      List<CustomerBO> reloaded = new CustomerBO().GetCustomerOrders();
      Assert.Equal( new[] { "ALFKI", "ANATR", "NEWCO" }, reloaded.Select( c => c.CustomerId ) );
      Assert.Equal( "Ana", reloaded[1].CompanyName );
      // ALFKI keeps only 10643 once 10692 is deleted.
      Assert.Equal( new DateTime( 2000, 1, 2 ), reloaded[0].Orders.Single().OrderDate );
      Assert.Equal( newOrder.OrderDate, reloaded[2].Orders.Single().OrderDate );
    }

    [Fact]
    public void New_orders_get_the_database_IDs_after_their_customers_older_orders()
    {
      List<CustomerBO> customers = m_loader.GetCustomerOrders();
      int last = m_loader.GetLastOrderID();
      // Provisional IDs other than the ones the database gives.
      List<OrderBO> newOrders = new List<OrderBO>
      {
        NewOrder( customers[0], last + 100 ), NewOrder( customers[0], last + 101 ), NewOrder( customers[1], last + 102 )
      };
      // Three inserts, one row each.
      Assert.Equal( 3, m_loader.SaveCustomerOrders( null, null, newOrders, null ) );

      m_loader.SyncroOrderID( newOrders );
      // SyncroOrderID swaps the provisional IDs, last + 100 to last + 102, for the ones the
      // database gave in save order, last + 1 to last + 3.
      Assert.Equal( new[] { last + 1, last + 2, last + 3 }, newOrders.Select( o => o.OrderId ) );
      Assert.Equal( last + 3, m_loader.GetLastOrderID() );

      // Once saved, an order is no longer new: saving it again updates it.
      newOrders[0].IsNew = false;
      newOrders[0].OrderDate = new DateTime( 2000, 1, 2 );
      Assert.Equal( 1, m_loader.SaveCustomerOrders( null, null, newOrders.Take( 1 ).ToList(), null ) );
      // The 4 loaded orders plus the 3 inserted; the second save updated rather than inserted.
      Assert.Equal( 7, new CustomerOrderService().GetOrders().Count );
    }

    [Fact]
    public void A_conflict_answered_Yes_writes_this_users_values()
    {
      List<CustomerBO> loaded = m_loader.GetCustomerOrders();
      CustomerBO mine = loaded[0];
      CustomerBO theirLoader = new CustomerBO();
      CustomerBO theirs = theirLoader.GetCustomerOrders()[0];
      theirs.CompanyName = "Theirs";
      // Their save changes ALFKI first, so this loader's original values no longer match.
      theirLoader.SaveCustomerOrders( new List<CustomerBO> { theirs }, null, null, null );

      mine.CompanyName = "Mine";
      // Order 10308 is not shipped yet.
      OrderBO edited = loaded[1].Orders[0];
      edited.OrderDate = new DateTime( 2000, 1, 2 );
      Answer( "Yes" );
      // After a Yes, the 3 rows are ALFKI written with this user's values, order 10308 and the new
      // order.
      Assert.Equal( 3, m_loader.SaveCustomerOrders( new List<CustomerBO> { mine }, null,
        new List<OrderBO> { edited, NewOrder( mine, m_loader.GetLastOrderID() + 1 ) }, null ) );
      Assert.Equal( "DbConcurrency !", m_answered );
      CustomerOrderService service = new CustomerOrderService();
      Assert.Equal( "Mine", service.GetCustomerRow( "ALFKI" )[0].CompanyName );
      // Columns this user did not change keep their values.
      Assert.Equal( "Maria Anders", service.GetCustomerRow( "ALFKI" )[0].ContactName );
      CustomerOrderTDS.OrdersRow order = service.GetOrderRow( 10308 )[0];
      // Only OrderDate changed on 10308; the other columns keep their values.
      Assert.Equal( new object[] { new DateTime( 2000, 1, 2 ), DBNull.Value, 7 }, new[] { order["OrderDate"], order["ShippedDate"], order["EmployeeID"] } );
      // The 4 loaded orders plus the one added.
      Assert.Equal( 5, service.GetOrders().Count );
    }

    [Fact]
    public void A_conflict_answered_No_reloads_only_the_conflicting_rows_into_their_objects()
    {
      List<CustomerBO> mine = m_loader.GetCustomerOrders();
      CustomerBO theirLoader = new CustomerBO();
      OrderBO theirs = theirLoader.GetCustomerOrders()[0].Orders[0];
      theirs.OrderDate = new DateTime( 2001, 1, 1 );
      // Their save changes ALFKI's order 10643, so this loader's copy of it conflicts.
      theirLoader.SaveCustomerOrders( null, null, new List<OrderBO> { theirs }, null );

      mine[1].CompanyName = "Mine";
      mine[0].Orders[0].OrderDate = new DateTime( 2002, 2, 2 );
      Answer( "No" );
      // After a No, nothing is written: the save returns 0 and ANATR's new name stays out of the
      // database.
      Assert.Equal( 0, m_loader.SaveCustomerOrders( new List<CustomerBO> { mine[1] }, null, new List<OrderBO> { mine[0].Orders[0] }, null ) );
      Assert.Equal( "DbConcurrency !", m_answered );

      // The conflicting order now holds their date, while the ANATR object keeps the edit that did
      // not conflict.
      Assert.Equal( new DateTime( 2001, 1, 1 ), mine[0].Orders[0].OrderDate );
      Assert.Equal( "Mine", mine[1].CompanyName );
      Assert.Equal( "Ana Trujillo Emparedados y helados", new CustomerOrderService().GetCustomerRow( "ANATR" )[0].CompanyName );

      // The edit that did not conflict is still there to save.
      m_loader.SaveCustomerOrders( null, null, null, null );
      Assert.Equal( "Mine", new CustomerOrderService().GetCustomerRow( "ANATR" )[0].CompanyName );
    }

    [Fact]
    public void A_conflict_on_deleted_rows_answered_No_reloads_them()
    {
      List<CustomerBO> mine = m_loader.GetCustomerOrders();
      CustomerOrderService service = new CustomerOrderService();
      CustomerOrderTDS theirs = service.GetCustomerOrders();
      theirs.Orders.FindByOrderID( 10308 ).ShipCity = "Theirs";
      theirs.Customers.FindByCustomerID( "BONAP" ).City = "Theirs";
      // Their save changes order 10308 and customer BONAP, so deleting either one here conflicts.
      service.SaveWithTransaction( theirs, false );

      Answer( "No" );
      // 10308 is ANATR's order; after a No, the delete writes nothing.
      Assert.Equal( 0, m_loader.SaveCustomerOrders( null, null, null, new List<OrderBO> { mine[1].Orders[0] } ) );
      Answer( "No" );
      Assert.Equal( 0, m_loader.SaveCustomerOrders( null, new List<CustomerBO> { mine[2] }, null, null ) );
      Assert.Equal( "DbConcurrency !", m_answered );
      // BONAP was not deleted and still has their city.
      Assert.Equal( "Theirs", service.GetCustomerRow( "BONAP" )[0].City );
    }

    [Fact]
    public void A_save_that_fails_keeps_its_changes_to_save_again()
    {
      List<CustomerBO> mine = m_loader.GetCustomerOrders();
      mine[1].CompanyName = "Mine";
      object database = Settings.Default["NorthwindConnectionString"];
      // Port 1 with a two-second timeout makes the save fail to connect.
      Settings.Default["NorthwindConnectionString"] = "Data Source=127.0.0.1,1;Connect Timeout=2";
      Assert.ThrowsAny<DbException>( () => m_loader.SaveCustomerOrders( new List<CustomerBO> { mine[1] }, null, null, null ) );

      Settings.Default["NorthwindConnectionString"] = database;
      // With the setting restored, a save with no lists still writes the change kept from the
      // failed save.
      Assert.Equal( 1, m_loader.SaveCustomerOrders( null, null, null, null ) );
      Assert.Equal( "Mine", new CustomerOrderService().GetCustomerRow( "ANATR" )[0].CompanyName );
    }

    private static OrderBO NewOrder( CustomerBO p_customer, int p_orderId )
    {
      // IsNew marks the order for insert; its OrderId is provisional until SyncroOrderID replaces
      // it.
      return new OrderBO { Customer = p_customer, OrderId = p_orderId, OrderDate = new DateTime( 2026, 12, 13 ), IsNew = true };
    }
  }
}
