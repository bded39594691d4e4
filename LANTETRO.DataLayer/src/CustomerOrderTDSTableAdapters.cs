/*
 * Builds the SQL that reads and writes one table from that table's typed columns, and runs it
 * through a SqlDataAdapter. The constructor makes the SELECT, an INSERT, an UPDATE and a DELETE
 * that match every original value, and an UPDATE that matches the key alone. Connection and
 * BeginTransaction bind all four commands at once, and Update leaves inserted rows for the caller
 * to accept.
 */
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using LANTETRO.DataLayer.Properties;

namespace LANTETRO.DataLayer.CustomerOrderTDSTableAdapters
{
	/// <summary>
	/// What both table adapters do alike: reads into a new typed table, and an INSERT, an UPDATE and a
	/// DELETE built from the table's columns, the UPDATE and DELETE matching every original value.
	/// </summary>
	public abstract class TableAdapterBase<TTable> where TTable : DataTable
	{
		protected TableAdapterBase(TTable p_table, string p_key, bool p_identity)
		{
			DataTable table = m_table = p_table;
			DataColumn[] columns = table.Columns.Cast<DataColumn>().ToArray();
			DataColumn[] written = columns.Where(c => !p_identity || c.ColumnName != p_key).ToArray();
			m_key = p_key;
			m_select = "SELECT " + string.Join(", ", columns.Select(c => c.ColumnName)) + " FROM " + table.TableName;
			string set = " SET " + string.Join(", ", written.Select(c => c.ColumnName + " = @" + c.ColumnName));
			// Each column adds one test, e.g. ((@Original_ShipCity IS NULL AND ShipCity IS NULL)
			// OR ShipCity = @Original_ShipCity), so two nulls count as equal. If another user has
			// changed the value since the load, the UPDATE or DELETE touches 0 rows, and the
			// adapter reports that as a DBConcurrencyException.
			string match = string.Join(" AND ", columns.Select(c => string.Format("((@Original_{0} IS NULL AND {0} IS NULL) OR {0} = @Original_{0})", c.ColumnName)));

			// With this off, the adapter leaves the rows it writes unaccepted and the accepting to
			// the caller.
			m_adapter.AcceptChangesDuringUpdate = false;
			m_adapter.InsertCommand = Command("INSERT INTO " + table.TableName + " (" + string.Join(", ", written.Select(c => c.ColumnName))
				+ ") VALUES (" + string.Join(", ", written.Select(c => "@" + c.ColumnName)) + ")", written, DataRowVersion.Current);
			if (p_identity)
			{
				// The identity comes back from the database with the rest of the new row.
				m_adapter.InsertCommand.CommandText += "; " + m_select + " WHERE " + p_key + " = SCOPE_IDENTITY()";
				// Both maps the row read back by the trailing SELECT onto the DataRow, which is
				// how a new row gets its identity.
				m_adapter.InsertCommand.UpdatedRowSource = UpdateRowSource.Both;
			}
			m_adapter.UpdateCommand = Command("UPDATE " + table.TableName + set + " WHERE " + match, written, DataRowVersion.Current);
			// The UPDATE's parameters are the SET values from the current version first, then an
			// @Original_ value for every column.
			AddParameters(m_adapter.UpdateCommand, columns, DataRowVersion.Original);
			m_adapter.DeleteCommand = Command("DELETE FROM " + table.TableName + " WHERE " + match, columns, DataRowVersion.Original);
			m_updateByKey = Command("UPDATE " + table.TableName + set + " WHERE " + p_key + " = @Original_" + p_key,
				written.Concat(new[] { table.Columns[p_key] }).ToArray(), DataRowVersion.Current);
			// The key column was added last, so its parameter sits at index written.Length and is
			// renamed to the @Original_ name that the WHERE uses.
			m_updateByKey.Parameters[written.Length].ParameterName = "@Original_" + p_key;
			m_commands = new[] { m_adapter.InsertCommand, m_adapter.UpdateCommand, m_adapter.DeleteCommand, m_updateByKey };
		}

		/// <summary>
		/// The connection is made from the settings on first use and kept, so a later change to
		/// NorthwindConnectionString does not reach an adapter that already has one.
		/// </summary>
		public SqlConnection Connection
		{
			get
			{
				if (m_connection == null)
				{
					Connection = new SqlConnection(Settings.Default.NorthwindConnectionString);
				}
				return m_connection;
			}
			set
			{
				m_connection = value;
				foreach (SqlCommand command in m_commands)
				{
					command.Connection = value;
				}
			}
		}

		/// <summary>
		/// Starts nothing itself: it binds the given connection and transaction to all four
		/// commands and hands the transaction back.
		/// </summary>
		public SqlTransaction BeginTransaction(SqlConnection p_connection, SqlTransaction p_transaction)
		{
			Connection = p_connection;
			foreach (SqlCommand command in m_commands)
			{
				command.Transaction = p_transaction;
			}
			return p_transaction;
		}

		public TTable GetData()
		{
			return Fill(new SqlCommand(m_select, Connection));
		}

		public int Update(DataRow[] p_rows)
		{
			// The adapter accepts the rows it inserts; they are set back to Added, with the values read back, so
			// that only the caller accepts them once the transaction commits.
			DataRow[] added = p_rows.Where(r => r.RowState == DataRowState.Added).ToArray();
			try
			{
				return m_adapter.Update(p_rows);
			}
			finally
			{
				foreach (DataRow row in added)
				{
					// SetAdded only works on an Unchanged row, so AcceptChanges comes first;
					// values read back, such as a new identity, stay as the current values.
					row.AcceptChanges();
					row.SetAdded();
				}
			}
		}

		protected TTable GetDataByKey(object p_key)
		{
			SqlCommand command = new SqlCommand(m_select + " WHERE " + m_key + " = @" + m_key, Connection);
			command.Parameters.AddWithValue("@" + m_key, p_key);
			return Fill(command);
		}

		/// <summary>
		/// Writes the row whose key is p_originalKey, matched on the key alone; null values are sent as NULL.
		/// </summary>
		protected int UpdateByKey(object p_originalKey, params object[] p_values)
		{
			// p_values must follow the written columns in order and number, so that the key lands
			// on the @Original_ parameter at index p_values.Length.
			for (int i = 0; i < p_values.Length; i++)
			{
				m_updateByKey.Parameters[i].Value = p_values[i] ?? System.DBNull.Value;
			}
			m_updateByKey.Parameters[p_values.Length].Value = p_originalKey;
			return m_updateByKey.ExecuteNonQuery();
		}

		private TTable Fill(SqlCommand p_command)
		{
			// Clone copies the table's columns and constraints without rows, so each read fills a
			// new table.
			TTable table = (TTable)m_table.Clone();
			new SqlDataAdapter(p_command).Fill(table);
			return table;
		}

		private static SqlCommand Command(string p_text, DataColumn[] p_columns, DataRowVersion p_version)
		{
			SqlCommand command = new SqlCommand(p_text);
			AddParameters(command, p_columns, p_version);
			return command;
		}

		private static void AddParameters(SqlCommand p_command, DataColumn[] p_columns, DataRowVersion p_version)
		{
			foreach (DataColumn column in p_columns)
			{
				// int maps to Int, DateTime to DateTime, decimal to Money and any other type to
				// NVarChar.
				SqlDbType type = column.DataType == typeof(int) ? SqlDbType.Int : column.DataType == typeof(System.DateTime) ? SqlDbType.DateTime
					: column.DataType == typeof(decimal) ? SqlDbType.Money : SqlDbType.NVarChar;
				SqlParameter parameter = p_command.Parameters.Add((p_version == DataRowVersion.Original ? "@Original_" : "@") + column.ColumnName, type, 0, column.ColumnName);
				parameter.SourceVersion = p_version;
			}
		}

		private readonly SqlDataAdapter m_adapter = new SqlDataAdapter();
		private readonly SqlCommand m_updateByKey;
		private readonly TTable m_table;
		private readonly SqlCommand[] m_commands;
		private readonly string m_select;
		private readonly string m_key;
		private SqlConnection m_connection = null;
	}

	public class CustomersTableAdapter : TableAdapterBase<CustomerOrderTDS.CustomersDataTable>
	{
		/// <summary>
		/// CustomerID is not an identity, so it is written on insert and in SET like any other
		/// column.
		/// </summary>
		public CustomersTableAdapter() : base(new CustomerOrderTDS.CustomersDataTable(), "CustomerID", false)
		{
		}

		public CustomerOrderTDS.CustomersDataTable GetDataByCustomerID(string p_customerID)
		{
			return GetDataByKey(p_customerID);
		}

		public int UpdateCustomerAfterDbConcurrency(string p_customerID, string p_companyName, string p_contactName, string p_contactTitle,
			string p_address, string p_city, string p_region, string p_postalCode, string p_country, string p_phone, string p_fax,
			int? p_regionID, string p_originalCustomerID)
		{
			return UpdateByKey(p_originalCustomerID, p_customerID, p_companyName, p_contactName, p_contactTitle, p_address, p_city,
				p_region, p_postalCode, p_country, p_phone, p_fax, p_regionID);
		}
	}

	public class OrdersTableAdapter : TableAdapterBase<CustomerOrderTDS.OrdersDataTable>
	{
		/// <summary>
		/// OrderID is an identity: it is left out of INSERT and SET and read back through
		/// SCOPE_IDENTITY after each insert.
		/// </summary>
		public OrdersTableAdapter() : base(new CustomerOrderTDS.OrdersDataTable(), "OrderID", true)
		{
		}

		public CustomerOrderTDS.OrdersDataTable GetDataByOrderID(int p_orderID)
		{
			return GetDataByKey(p_orderID);
		}

		/// <summary>
		/// p_orderID is not written: OrderID is the database's identity.
		/// </summary>
		public int UpdateOrderAfterDbConcurrency(string p_customerID, int? p_employeeID, System.DateTime? p_orderDate, System.DateTime? p_requiredDate,
			System.DateTime? p_shippedDate, int? p_shipVia, decimal? p_freight, string p_shipName, string p_shipAddress, string p_shipCity,
			string p_shipRegion, string p_shipPostalCode, string p_shipCountry, int p_orderID, int p_originalOrderID)
		{
			return UpdateByKey(p_originalOrderID, p_customerID, p_employeeID, p_orderDate, p_requiredDate, p_shippedDate, p_shipVia,
				p_freight, p_shipName, p_shipAddress, p_shipCity, p_shipRegion, p_shipPostalCode, p_shipCountry);
		}
	}
}
