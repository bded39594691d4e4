/*
 * Reads customers and orders through two lazily created table adapters, and writes a changed
 * CustomerOrderTDS back inside one database transaction. Any member may create the adapters
 * through the property getters. The single-row lookups first discard the cached adapter. The save
 * opens the customers adapter's connection, hands it to the orders adapter and releases it from
 * both when done. Deleted orders are written before deleted customers, and customers before orders
 * for added or edited rows.
 */
using LANTETRO.DataLayer.CustomerOrderTDSTableAdapters;
using System.Data.SqlClient;
using LANTETRO.DataLayer.Properties;

namespace LANTETRO.DataLayer
{
	public class CustomerOrderService
	{
		/// <summary>
		/// Created on first use and kept in the field, so later calls reuse the same adapter until
		/// a lookup or save resets it.
		/// </summary>
		protected CustomersTableAdapter CustomersAdapter 
		{ 
			get
			{
				if (m_customersAdapter == null)
				{
					m_customersAdapter = new CustomersTableAdapter();
				}
				return m_customersAdapter;
			}
		}

		protected OrdersTableAdapter OrdersAdapter 
		{ 
			get
			{
				if (m_ordersAdapter == null)
				{
					m_ordersAdapter = new OrdersTableAdapter();
				}
				return m_ordersAdapter;
			}
		}

		private CustomersTableAdapter m_customersAdapter = null;

		private OrdersTableAdapter m_ordersAdapter = null;

		public CustomerOrderTDS.CustomersDataTable GetCustomers()
		{
			return  CustomersAdapter.GetData();
		}

		public CustomerOrderTDS.OrdersDataTable GetOrders()
		{
			return OrdersAdapter.GetData();
		}

		public CustomerOrderTDS GetCustomerOrders()
		{
			return CustomerOrderTDS.GetCustomerOrders();
		}

		public CustomerOrderTDS.CustomersDataTable GetCustomerRow(string p_customerID)
		{
			// Dropping the cached adapter makes the getter build a new one, so this lookup does
			// not reuse an adapter left from earlier calls.
			m_customersAdapter = null;
			return CustomersAdapter.GetDataByCustomerID(p_customerID);
		}

		public CustomerOrderTDS.OrdersDataTable GetOrderRow(int p_orderID)
		{
			m_ordersAdapter = null;
			return OrdersAdapter.GetDataByOrderID(p_orderID);
		}

		/// <summary>
		/// Returns the sum of the row counts from every update call. Any exception rolls the
		/// transaction back and is rethrown, so either all changes are committed or none are.
		/// </summary>
		public int SaveWithTransaction(CustomerOrderTDS p_updateContainer, bool p_dbConcurrency)
		{

			using (SqlConnection conn = CustomersAdapter.Connection)
			{
				CustomersAdapter.Connection.Open();
				// The orders adapter gets the same open connection so both tables' commands can
				// run in one transaction.
				OrdersAdapter.Connection = CustomersAdapter.Connection;
				SqlTransaction trans = CustomersAdapter.Connection.BeginTransaction(
					System.Data.IsolationLevel.ReadCommitted);

				//set the transaction for the table adapters
				trans = CustomersAdapter.BeginTransaction(CustomersAdapter.Connection, trans);
				// Each adapter's BeginTransaction receives the transaction, and its result
				// replaces trans, which is what Commit and Rollback later act on.
				trans = OrdersAdapter.BeginTransaction(OrdersAdapter.Connection, trans);

				try
				{
					int nUpdateCount = 0;
					if (p_dbConcurrency == false)
					{
						// Orders carry a CustomerID, so deleted orders go before deleted
						// customers, and added or edited customers are then written before their
						// orders.
						nUpdateCount += OrdersAdapter.Update(p_updateContainer.Orders.Select("", "", System.Data.DataViewRowState.Deleted));
						nUpdateCount += CustomersAdapter.Update(p_updateContainer.Customers.Select("", "", System.Data.DataViewRowState.Deleted));
						// CurrentRows covers both added and modified rows in one pass.
						nUpdateCount += CustomersAdapter.Update(p_updateContainer.Customers.Select("", "", System.Data.DataViewRowState.CurrentRows));
						nUpdateCount += OrdersAdapter.Update(p_updateContainer.Orders.Select("", "", System.Data.DataViewRowState.CurrentRows));
					}
					else
					{
						// Deletions and new rows are written as in the first mode; only edits are written
						// by key.
						nUpdateCount += OrdersAdapter.Update(p_updateContainer.Orders.Select("", "", System.Data.DataViewRowState.Deleted));
						nUpdateCount += CustomersAdapter.Update(p_updateContainer.Customers.Select("", "", System.Data.DataViewRowState.Deleted));
						nUpdateCount += CustomersAdapter.Update(p_updateContainer.Customers.Select("", "", System.Data.DataViewRowState.Added));
						nUpdateCount += OrdersAdapter.Update(p_updateContainer.Orders.Select("", "", System.Data.DataViewRowState.Added));
						// ModifiedCurrent selects only edited rows, with their current values.
						CustomerOrderTDS.CustomersRow[] dirtyCustomers
							 = (CustomerOrderTDS.CustomersRow[])p_updateContainer.Customers.Select("", "", System.Data.DataViewRowState.ModifiedCurrent);
						if (dirtyCustomers != null)
						{
							foreach (CustomerOrderTDS.CustomersRow row in dirtyCustomers)
							{
								// A null column is written as NULL.
								// The key is passed twice, once as the new value and once as the
								// key that selects the row to update, so the update matches on the
								// key alone.
								nUpdateCount += CustomersAdapter.UpdateCustomerAfterDbConcurrency(row.CustomerID, row.CompanyName, row.ContactName, row.ContactTitle,
									row.Address, row.City, row.Region, row.PostalCode, row.Country, row.Phone, row.Fax, row["RegionID"] as int?, row.CustomerID);
							}
						}
						CustomerOrderTDS.OrdersRow[] dirtyOrders
							 = (CustomerOrderTDS.OrdersRow[])p_updateContainer.Orders.Select("", "", System.Data.DataViewRowState.ModifiedCurrent);
						if (dirtyOrders != null)
						{
							foreach (CustomerOrderTDS.OrdersRow row in dirtyOrders)
							{
								// Reading a column through the indexer with as yields null when
								// the cell holds DBNull, so an empty date or freight is sent as
								// null. OrderID is passed twice, like the customer key above.
								nUpdateCount += OrdersAdapter.UpdateOrderAfterDbConcurrency(row.CustomerID, row["EmployeeID"] as int?, row["OrderDate"] as System.DateTime?,
									row["RequiredDate"] as System.DateTime?, row["ShippedDate"] as System.DateTime?, row["ShipVia"] as int?,
									row["Freight"] as decimal?, row.ShipName, row.ShipAddress, row.ShipCity, row.ShipRegion, row.ShipPostalCode, row.ShipCountry, row.OrderID, row.OrderID);
							}
						}
					}
					trans.Commit();
					return nUpdateCount;
				}
				catch (System.Exception exp)
				{
					trans.Rollback();
					throw exp;
				}
				finally
				{
					// Only an open connection is closed here. Clearing Connection on both adapters
					// stops them from keeping this connection after the save.
					if (CustomersAdapter.Connection.State == System.Data.ConnectionState.Open)
					{
						m_customersAdapter.Connection.Close();
						m_customersAdapter.Connection = null;
						m_ordersAdapter.Connection = null;
					}
				}

			}
		}
	}
}
