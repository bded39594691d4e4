using LANTETRO.DataLayer.CustomerOrderTDSTableAdapters;

namespace LANTETRO.DataLayer
{
	/// <summary>
	/// The typed DataSet's own code; its tables and rows are generated from CustomerOrderTDS.xsd.
	/// </summary>
	public partial class CustomerOrderTDS
	{
		/// <summary>
		/// A new CustomerOrderTDS with all customers and their orders from the database.
		/// </summary>
		public static CustomerOrderTDS GetCustomerOrders()
		{
			CustomerOrderTDS result = new CustomerOrderTDS();
			// Customers first, so that every order finds its parent through FK_Orders_Customers.
			result.Merge(new CustomersTableAdapter().GetData());
			result.Merge(new OrdersTableAdapter().GetData());
			return result;
		}
	}
}
