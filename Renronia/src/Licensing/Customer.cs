/*
 * Customer holds one row of the Customers table, and CustomerDb reads, writes and deletes it with
 * SQL text built by concatenation and run on the caller's connection and transaction. Lookups by
 * Guid or by Code both go through the string Refresh, which appends a WHERE clause to the fixed
 * SELECT/FROM prefix and copies the first row through SetPropertiesWithReader. Save sends objects
 * with a non-empty Guid to Update. Otherwise it first fills CustomerId from GetNextAutoInc when
 * that is zero, and then inserts. Delete clears license data tied to the customer before removing
 * the customer row.
 */
using System;

namespace Renronia.Licensing
{
	//Customer represents a row of the table Customer	
    public class Customer
    {
        // Properties from database table
        private Guid customerGuid;
        /// <summary>
        /// Zero after ClearFields; Save treats zero on a new customer as a request to fetch the
        /// next number.
        /// </summary>
        private int customerId;
        private string code;
        private string name;
        private string description;
        private bool isActive;

        public Guid CustomerGuid
        {
            get	{return customerGuid;}
            set {customerGuid = value;}
        }

        public int CustomerId
        {
            get	{return customerId;}
            set {customerId = value;}
        }

        public string Code
        {
            get	{return code;}
            set {code = value;}
        }

        public string Name
        {
            get	{return name;}
            set {name = value;}
        }

        public string Description
        {
            get	{return description;}
            set {description = value;}
        }

        public bool IsActive
        {
            get	{return isActive;}
            set {isActive = value;}
        }

        public Customer()
        {
            // ClearFields leaves CustomerGuid at Guid.Empty and CustomerId at 0, the two values
            // Save checks to decide on insert and numbering.
            ClearFields();
        }

        //  Set all model fields to blank
        public void ClearFields()
        {
            // Guid.Empty marks an unsaved customer; the insert query swaps it for a new Guid.
            this.customerGuid = System.Guid.Empty;
            this.customerId = 0;
            this.code = "";
            this.name = "";
            this.description = "";
            // New customers start active.
            this.isActive = true;
        }
	}
	//CustomerDb handle the query to database
    public class CustomerDb
    {
        // Returns query select and query from
        public static string GetPropertiesSelect()
        {
            // The trailing newline puts the next fragment on a new line.
            return "SELECT Customers.* \n";
        }

        public static string GetPropertiesFrom()
        {
            return "FROM Customers \n";
        }

        //  get query for GetPropertiesSelect and GetPropertiesFrom
        public static string GetPropertiesSelectFrom()
        {
            // Yields SELECT Customers.* and FROM Customers on separate lines. Callers add a clause
            // starting with WHERE, or nothing to read every customer.
            return CustomerDb.GetPropertiesSelect() + " \n " + CustomerDb.GetPropertiesFrom();
        }

        //  Sets all customer properties with the fields of reader object.
        public static void SetPropertiesWithReader(System.Data.Common.DbDataReader reader, Customer customer)
        {
            // Column names must match those of Customers. CustomerId comes through ReadInt and
            // IsActive through ReadLogicalInt into the bool property.
            customer.CustomerGuid = Renronia.Data.SQLUtils.ReadGuid(reader, "CustomerGuid");
            customer.CustomerId = Renronia.Data.SQLUtils.ReadInt(reader, "CustomerId");
            customer.Code = Renronia.Data.SQLUtils.ReadString(reader, "Code");
            customer.Name = Renronia.Data.SQLUtils.ReadString(reader, "Name");
            customer.Description = Renronia.Data.SQLUtils.ReadString(reader, "Description");
            customer.IsActive = Renronia.Data.SQLUtils.ReadLogicalInt(reader, "IsActive");
        }

        // Update form db with the sql entered at the parameters
        public static bool Refresh(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Customer customer, System.Guid customerGuid)
        {
            // Quotes the Guid into a WHERE clause and hands off to the string overload.
            return CustomerDb.Refresh(connection, trans, customer, "WHERE Customers.CustomerGuid = " + Renronia.Data.SQLUtils.ToQuotedString(customerGuid));
        }

        public static bool Refresh(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Customer customer)
        {
            // Uses the object's own CustomerGuid, which is Guid.Empty on a customer that has not
            // been saved.
            return CustomerDb.Refresh(connection, trans, customer, customer.CustomerGuid);
        }
        
        public static bool Refresh(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Customer customer, string where)
        {
            System.Data.Common.DbCommand command = connection.CreateCommand();
            // The where text is appended unchanged and must include WHERE itself; an empty string
            // selects all customers.
            command.CommandText = CustomerDb.GetPropertiesSelectFrom() + where;
            command.Transaction = trans;

            // ExecuteReader is outside the try, so if it throws there is no reader left to close.
            System.Data.Common.DbDataReader reader = command.ExecuteReader();

            try
            {
                // Without a row the method returns false and the customer object keeps its
                // previous values.
                if (!reader.Read())
                {
                    return false;
                }

                // Only the first row is read, even if the WHERE clause matches more.
                CustomerDb.SetPropertiesWithReader(reader, customer);
                return true;
            }
            finally
            {
                // Closes the reader on both returns, so the connection is free for the next
                // command.
                reader.Close();
            }
        }

        public static Customer Create(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, System.Guid customerGuid)
        {
            Customer customer = new Customer();

            // Returns null, not a blank Customer, when the Guid matches no row.
            if (!CustomerDb.Refresh(connection, trans, customer, customerGuid))
            {
                return null;
            }
            else
            {
                return customer;
            }
        }

        public static Customer Create(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, string code)
        {
            Customer customer = new Customer();

            // Looks the customer up by Code. If several rows share the code, the first row the
            // query returns is used.
            if (!CustomerDb.Refresh(connection, trans, customer, "WHERE Customers.Code = " + Renronia.Data.SQLUtils.ToQuotedString(code)))
            {
                return null;
            }
            else
            {
                return customer;
            }
        }

        //  Return the sql query required for inserts and updates
        private static string GetUpdateQuery(Customer customer, bool isInsert)
        {
            string sql;

			// Update branch: CustomerGuid selects the row and is not among the columns being set.
			if (!isInsert)
			{
				sql = "UPDATE Customers \n" +
                      "SET Customers.Code = " + Renronia.Data.SQLUtils.ToQuotedString(customer.Code) + " \n" +
                      " , Customers.CustomerId = " + customer.CustomerId + " \n" +
                      " , Customers.Name = " + Renronia.Data.SQLUtils.ToQuotedString(customer.Name) + " \n" +
                      " , Customers.Description = " + Renronia.Data.SQLUtils.ToQuotedString(customer.Description) + " \n" +
                      " , Customers.IsActive = " + Renronia.Data.SQLUtils.ToString(customer.IsActive) + " \n" +
                      " WHERE Customers.CustomerGuid = " + Renronia.Data.SQLUtils.ToQuotedString(customer.CustomerGuid) + " \n ";
			}
			else
			{
				// The new Guid is written onto the caller's object, so the customer carries its
				// key after Insert.
				if (customer.CustomerGuid.Equals(System.Guid.Empty))
				{
					customer.CustomerGuid = System.Guid.NewGuid();
				}

				// Values are listed in the same order as the column names above.
				sql = "INSERT INTO Customers \n" +
                      "(CustomerGuid, CustomerId, Code, Name, Description, IsActive) \n" +
                      "VALUES (" +
                      Renronia.Data.SQLUtils.ToQuotedString(customer.CustomerGuid) + ", " +
                      customer.CustomerId + ", " + 
                      Renronia.Data.SQLUtils.ToQuotedString(customer.Code) + ", " + 
                      Renronia.Data.SQLUtils.ToQuotedString(customer.Name) + ", " + 
                      Renronia.Data.SQLUtils.ToQuotedString(customer.Description) + ", " + 
                      Renronia.Data.SQLUtils.ToString(customer.IsActive) + ")";
			}
            
            return sql;
        }

        // Save operation for database
		public static bool Save(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Customer customer)
		{
			// A non-empty Guid always goes to Update, so a new customer with a preset Guid needs a
			// direct Insert call.
			if (customer.CustomerGuid != System.Guid.Empty)
			{
                return CustomerDb.Update(connection, trans, customer);
			}
			else
			{
				// Only a zero CustomerId is replaced. A caller-supplied number is kept; for
				// example, 42 is inserted as 42.
				if (customer.CustomerId == 0)
				{
					// The number is fetched under the same connection and transaction as the
					// insert that follows.
					customer.CustomerId = Renronia.Data.SQLUtils.GetNextAutoInc(connection, trans, "CustomerID");
				}

                return CustomerDb.Insert(connection, trans, customer);
			}
		}
        
        /// <summary>
        /// Returns true whenever ExecuteNonQuery does not throw; the row count is ignored.
        /// </summary>
        public static bool Insert(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Customer customer)
        {
            System.Data.Common.DbCommand command = connection.CreateCommand();
            command.CommandText = CustomerDb.GetUpdateQuery(customer, true);
            command.Transaction = trans;
            command.ExecuteNonQuery();
            return true;
        }
 
        /// <summary>
        /// Returns true even when no row has the given CustomerGuid, as long as no exception
        /// occurs.
        /// </summary>
        public static bool Update(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Customer customer)
        {
            System.Data.Common.DbCommand command = connection.CreateCommand();
            command.CommandText = CustomerDb.GetUpdateQuery(customer, false);
            command.Transaction = trans;
            command.ExecuteNonQuery();
            return true;
        } 

        // Delete the Customer entry in the database
        public static bool Delete(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Customer customer)
        {
            System.Data.Common.DbCommand command = connection.CreateCommand();
			// With a transaction, the four deletes commit or roll back together.
			command.Transaction = trans;
            
            //Delete all LicenseModules that have licenses with this Customer
            command.CommandText = "DELETE LicenseModules FROM LicenseModules\r\n" +
                                    "INNER JOIN Licenses\r\n" +
                                    "ON Licenses.LicenseGuid = LicenseModules.LicenseGuid\r\n" +
                                    "WHERE Licenses.CustomerGUID = " + Renronia.Data.SQLUtils.ToQuotedString(customer.CustomerGuid) + " \n";
            // LicenseModules are deleted first because they are matched through Licenses rows,
            // which must still exist here. The scalar result is unused.
            command.ExecuteScalar();

            //Delete all licenses related with this Customer
            command = connection.CreateCommand();
            command.Transaction = trans;
            command.CommandText = "DELETE Licenses FROM Licenses\r\n" +
                                    "WHERE Licenses.CustomerGUID = " + Renronia.Data.SQLUtils.ToQuotedString(customer.CustomerGuid) + " \n";
            // Licenses are removed only after their modules are gone.
            command.ExecuteScalar();

            //Delete all FRLicenses related with this Customer
            command = connection.CreateCommand();
            command.Transaction = trans;
            command.CommandText = "DELETE FRLicenses FROM FRLicenses\r\n" +
                                    "WHERE FRLicenses.CustomerGUID = " + Renronia.Data.SQLUtils.ToQuotedString(customer.CustomerGuid) + " \n";
            // FRLicenses rows are matched directly on CustomerGUID, with no join.
            command.ExecuteScalar();
            
            command = connection.CreateCommand();
            command.Transaction = trans;
            // The customer row is deleted last, after every row selected by its Guid.
            command.CommandText = "DELETE FROM Customers WHERE Customers.CustomerGUID = " + Renronia.Data.SQLUtils.ToQuotedString(customer.CustomerGuid) + " \n";
            command.ExecuteScalar();
            // Returns true once every statement has run without throwing.
            return true;
        }

        public static bool Deleteable(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Customer customer, out string noDeleteReason)
        {
            noDeleteReason = "";
            return true;
        }

        //  Function to return a list of all Customers in the database
        public static System.Collections.Generic.List<Customer> GetList(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, string where)
        {
            // Returned as an empty list when no customer matches.
            System.Collections.Generic.List<Customer> results = new System.Collections.Generic.List<Customer>();
            string sqlSelect = CustomerDb.GetPropertiesSelectFrom() + where;

            System.Data.Common.DbCommand command = connection.CreateCommand();
            command.CommandText = sqlSelect;
            command.Transaction = trans;

            System.Data.Common.DbDataReader reader = command.ExecuteReader();
            try
            {
                while (reader.Read())
                {
                    // Each row gets its own Customer instance.
                    Customer customer = new Customer();
                    CustomerDb.SetPropertiesWithReader(reader, customer);
                    results.Add(customer);
                }
            }
            finally
            {
                reader.Close();
            }
            return results;
        }

        public static System.Collections.Generic.List<Customer> GetList(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, string where, string orderBy)
        {
            // Places orderBy on a new line after where, so "WHERE IsActive = 1" with "ORDER BY
            // Code" reads as two clauses. An empty where sorts every row.
            string extra = where + "\n" + orderBy;
            return CustomerDb.GetList(connection, trans, extra);
        }
    }
}
