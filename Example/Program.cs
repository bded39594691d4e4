/*
 * Runs one load, edit and save round through the business objects and prints the customers before
 * and after. The new order is attached to the first customer and listed for insert, the save
 * writes it together with the renamed customer, and SyncroOrderID then gives it the ID the
 * database assigned.
 */
namespace LANTETRO.Example
{
  using System;
  using System.Collections.Generic;
  using LANTETRO.BusinessLayer;

  /// <summary>
  /// Loads the customers with their orders, adds an order, renames a company, saves, and loads again.
  /// App.config points the data layer at the database.
  /// </summary>
  public class Program
  {
    public static void Main()
    {
      CustomerBO loader = new CustomerBO();
      List<CustomerBO> customers = loader.GetCustomerOrders();
      Print( customers );

      // Needs at least one customer loaded; on an empty list this index throws.
      CustomerBO first = customers[0];
      OrderBO order = new OrderBO();
      order.Customer = first;
      order.OrderDate = DateTime.Today;
      order.IsNew = true;
      order.Initializing = false;
      first.Orders.Add( order );
      first.CompanyName += " (renamed)";

      List<OrderBO> newOrders = new List<OrderBO> { order };
      // The lists are customers to write, customers to delete, orders to write and orders to
      // delete; null stands for an empty list, and the result is the number of rows written.
      int written = loader.SaveCustomerOrders( new List<CustomerBO> { first }, null, newOrders, null );
      loader.SyncroOrderID( newOrders );
      // Once saved, the order is no longer new, so a later save updates it instead of inserting it
      // again.
      order.IsNew = false;
      Console.WriteLine( "Saved {0} rows. New order: {1}. Last order ID: {2}.", written, order.OrderId, loader.GetLastOrderID() );

      Print( loader.GetCustomerOrders() );
    }

    private static void Print( List<CustomerBO> p_customers )
    {
      foreach( CustomerBO customer in p_customers )
      {
        Console.WriteLine( "{0} {1}", customer.CustomerId, customer.CompanyName );
        foreach( OrderBO order in customer.Orders )
          Console.WriteLine( "  {0} {1:yyyy-MM-dd} {2}", order.OrderId, order.OrderDate, order.ProductName );
      }
    }
  }
}
