/*
 * Static helpers that move rows from in-memory objects into SQL Server tables through one shared
 * connection. OpenConnection must run first, because the methods that reach the database
 * (InsertData, SelectQuery, CreateTable, DropTable, IsTableExists) all use the static conn it
 * sets, and CloseConnection closes it. ConvertToDataTable turns dictionary-like items into
 * all-string DataTables that InsertData bulk-copies into dbo tables. GetDatabaseInstanceName and
 * ConvertToDataTable work on plain values and need no connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace General.Database
{
    public class DBOperations
    {

        /// <summary>
        /// Null until OpenConnection runs, so calling any database method before that fails.
        /// </summary>
        private static SqlConnection conn;
        public static void OpenConnection(string _connectionString, string SQLuserName, string SQLpassword)
        {

          // The credentials are appended as-is, so _connectionString must end with ';'. For
          // example, "Data Source=s;Initial Catalog=c;" becomes "Data Source=s;Initial
          // Catalog=c;User ID=u; Password = p;".
          _connectionString = _connectionString + "User ID=" + SQLuserName + "; Password = " + SQLpassword + ";";
            conn = new SqlConnection(_connectionString);
            conn.Open();
        }

        public static void InsertData(Object dataReader, string tableName)
        {
            // No column mappings are added here, so the reader's columns are matched to the
            // destination by position. Rows go to the server in batches of 1000.
            using (SqlBulkCopy bulkData = new SqlBulkCopy(
           conn)
            {
                DestinationTableName = "[dbo].[" + tableName + "]",
                BatchSize = 1000
            })
            {
                // The cast throws InvalidCastException when the argument does not implement
                // IDataReader.
                bulkData.WriteToServer((IDataReader)dataReader);
                bulkData.Close();
            }
        }

        public static void InsertData(DataTable dataReader, string tableName)
        {
            using (SqlBulkCopy bulkData = new SqlBulkCopy(
           conn)
            {
                DestinationTableName = "[dbo].[" + tableName + "]",
                BatchSize = 1000
            })
            {
                // Mapping by name means the DataTable's column names must match the destination
                // table's columns, but their order may differ.
                foreach (DataColumn column in dataReader.Columns)
                {
                    bulkData.ColumnMappings.Add(column.ColumnName, column.ColumnName);
                }
                bulkData.WriteToServer(dataReader);
                bulkData.Close();
            }
        }
        public static void CloseConnection()
        {
            conn.Close();
        }

        public static DataTable SelectQuery(string query)
        {
            DataSet dataSet = new DataSet();

            using (SqlDataAdapter adapter = new SqlDataAdapter(query, conn))
            {
                adapter.Fill(dataSet);
            }

            // Only the first result set is returned, and a query that yields no result set leaves
            // Tables empty, so indexing it throws.
            return dataSet.Tables[0];
        }

        /// <summary>
        /// The first enumerated entry always becomes a NOT NULL nvarchar(150) column, whatever its
        /// value. Later entries become datetime NULL when the value is exactly "datetime", and
        /// nvarchar(150) NULL otherwise. With an empty dictionary, createSQLTable stays null and
        /// the Remove call throws.
        /// </summary>
        public static bool CreateTable(string tableName, Dictionary<string, string> attributes)
        {
            try
            {
                string createSQLTable = null;
                SqlCommand createTableSqlCommand;
                foreach (KeyValuePair<string, string> attribute in attributes)
                {
                    // Doubling ']' keeps a name inside its bracket quoting, so "a]b" becomes
                    // "[a]]b]".
                    string columnName = attribute.Key == null ? null : attribute.Key.Replace("]", "]]");

                    if (createSQLTable == null)
                    {
                        createSQLTable = "CREATE TABLE " + QuoteIdentifier(tableName) + "([" + columnName + "] [nvarchar](150) NOT NULL,";
                    }
                    else if (attribute.Value == "datetime")
                    {
                        createSQLTable = createSQLTable + "[" + columnName + "] [datetime] NULL,";
                    }
                    else
                    {
                        createSQLTable = createSQLTable + "[" + columnName + "] [nvarchar](150) NULL,";
                    }
                }
                // Drops the trailing comma, so "...[d] [datetime] NULL," ends as "...[d]
                // [datetime] NULL)" after the next line.
                createSQLTable = createSQLTable.Remove(createSQLTable.Length - 1, 1);
                createSQLTable = createSQLTable + ")";


                createTableSqlCommand = new SqlCommand(createSQLTable, conn);
                createTableSqlCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                // Errors propagate to the caller, so the method only ever returns true.
                throw e;
            }
            return true;
        }

        public static bool DropTable(string tableName)
        {
            try
            {
                string dropSQLTable = "DROP TABLE " + QuoteIdentifier(tableName);
                SqlCommand dropTable = new SqlCommand(dropSQLTable, conn);
                dropTable.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                throw e;
            }
            return true;
        }

        private static string QuoteIdentifier(string name)
        {
            // A null name yields "[]".
            return "[" + (name == null ? null : name.Replace("]", "]]")) + "]";
        }

        public static bool IsTableExists(string tableName)
        {
            DataSet dataSet = new DataSet();
            // OBJECT_ID with type 'U' matches only user tables, and the query always returns a
            // single row holding 1 or 0.
            string isTableExistsQueryString = "SELECT CASE WHEN OBJECT_ID(@objectName, 'U') IS NOT NULL THEN 1 ELSE 0 END";
            SqlCommand command = new SqlCommand(isTableExistsQueryString, conn);
            // The "dbo." prefix checks the same schema that InsertData writes to.
            command.Parameters.AddWithValue("@objectName", "dbo." + tableName);

            using (SqlDataAdapter adapter = new SqlDataAdapter(command))
            {
                adapter.Fill(dataSet);
            }
            return dataSet.Tables.Count > 0 ? (int)dataSet.Tables[0].Rows[0][0] == 1 : false;



        }
        // This function replaces the '.' with '_',because in sql '.' is not allowed for column name.
        public static DataTable ConvertToDataTable<T>(List<T> items, List<string> attributes)
        {
            var tb = new DataTable("table1");
            for (int i = 0; i < attributes.Count; i++)
            {
                string attribute = attributes[i];
                // Only the column name changes; the lookup below still uses the original key. For
                // example, key "a.b" fills column "a_b".
                if (attribute.Contains('.'))
                {
                    attribute = attribute.Replace('.', '_'); //Replacing the '.if exists.
                }
                tb.Columns.Add(attribute,
                  typeof(string));
            }


            foreach (T item in items)
            {
                var values = new object[attributes.Count];
                for (int i = 0; i < attributes.Count; i++)
                {
                    // Each item must implement IDictionary<string, object> or the cast throws. A
                    // missing key leaves that cell null.
                    string attribute = attributes[i];
                    ((IDictionary<string, object>)item).TryGetValue(attribute, out values[i]);
                }

                tb.Rows.Add(values);
            }

            return tb;
        }

        public static DataTable ConvertToDataTable<T>(List<T> items, Dictionary<string, string> attributes, string tableName)
        {
            var tb = new DataTable(tableName);
            foreach (KeyValuePair<string, string> attribute in attributes)
            {
                // Column names are taken from the dictionary values, and the keys are ignored.
                tb.Columns.Add(attribute.Value,
                  typeof(string));
            }


            foreach (T item in items)
            {
                // Both loops enumerate the same dictionary, so i stays aligned with the column
                // order.
                int i = 0;
                var values = new object[attributes.Count];
                foreach (KeyValuePair<string, string> attribute in attributes)
                {
                    string objAttribute = attribute.Value;
                    ((IDictionary<string, object>)item).TryGetValue(objAttribute, out values[i++]);
                }

                tb.Rows.Add(values);
            }

            return tb;
        }



        public static string GetDatabaseInstanceName(string connectionstring)
        {
            // Returns the text after the first '=' of the first segment containing "Initial
            // Catalog". For example, "Data Source=s;Initial Catalog=Sales;" gives "Sales", and the
            // result is "" when no segment matches.
            string[] instanceSplitStrings = connectionstring.Split(';');
            string CatalogName = "";
            foreach (string str in instanceSplitStrings)
            {
                if (str.Contains("Initial Catalog"))
                {
                    CatalogName = str.Split('=')[1];
                    break;
                }
            }
            return CatalogName;
        }

    }
}
