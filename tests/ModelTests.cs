/*
 * Tests business-object change tracking, listener notification and the name-based copying between
 * DataRow cells and object properties, none of which needs a database. Sample is the mapping
 * target, and Table builds its rows. The assembly attribute runs all tests one at a time, since
 * database tests rewrite a process-wide connection setting.
 */
[assembly: Xunit.CollectionBehavior( DisableTestParallelization = true )]

namespace LANTETRO.Tests
{
  using System;
  using System.Collections.Generic;
  using System.Data;
  using LANTETRO.BusinessLayer;
  using Xunit;

  /// <summary>
  /// Change tracking and ORM mapping, which need no database.
  /// </summary>
  public class ModelTests
  {
    private class Counter : IEventListener
    {
      public int Count;
      public void OnNotification( IEventPublisher p_publisher ) { Count++; }
    }

    public class Sample
    {
      public int OrderId { get; set; }
      public List<string> Items { get; set; }
      public string Note { get; set; }
    }

    [Fact]
    public void Setters_mark_dirty_only_after_loading_and_reach_only_registered_listeners()
    {
      OrderBO order = new OrderBO();
      order.OrderDate = new DateTime( 1997, 8, 25 );
      Assert.False( order.IsDirty );
      // The OrderDate assignment above, made while Initializing is still set, must leave the order
      // clean; only later setters mark it dirty.
      order.Initializing = false;
      order.ProductName = "Product 1-1";
      Assert.True( order.IsDirty );

      Counter counter = new Counter();
      order.RegisterListener( counter );
      // Only this change happens while the counter is registered, so exactly one notification is
      // expected.
      order.OrderId = 1;
      order.UnregisterListener( counter );
      order.OrderId = 2;
      Assert.Equal( 1, counter.Count );

      order.IsNew = true;
      order.IsNew = false;
      Assert.False( order.IsNew );
    }

    [Fact]
    public void RelationalToObject_matches_names_ignoring_case_and_spaces_and_skips_lists()
    {
      DataTable table = Table( " ORDERID " );
      List<string> items = new List<string>();
      Sample sample = new Sample { Items = items, Note = "kept" };

      // The padded upper-case name still matches OrderId; the Items cell is skipped because the
      // property is a list, and Note, lacking a column, keeps its value.
      ORM.RelationalToObject( sample, table.Rows.Add( 7, "not a list", "x" ) );

      Assert.Equal( 7, sample.OrderId );
      Assert.Same( items, sample.Items );
      Assert.Equal( "kept", sample.Note );
    }

    [Fact]
    public void ObjectToRelational_writes_matching_columns_only()
    {
      DataRow row = Table( "orderid" ).Rows.Add( 1, DBNull.Value, "kept" );

      // Only orderid receives 9; Items is a list and Extra has no property, so those cells stay
      // unchanged.
      ORM.ObjectToRelational( new Sample { OrderId = 9, Items = new List<string>(), Note = "no column" }, row );

      Assert.Equal( new object[] { 9, DBNull.Value, "kept" }, row.ItemArray );
    }

    private static DataTable Table( string p_idColumn )
    {
      DataTable table = new DataTable();
      table.Columns.Add( p_idColumn, typeof( int ) );
      table.Columns.Add( "Items", typeof( object ) );
      table.Columns.Add( "Extra", typeof( string ) );
      return table;
    }
  }
}
