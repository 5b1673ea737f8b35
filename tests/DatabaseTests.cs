/*
 * Drives the static DBOperations API through one whole table lifecycle against a SqlServer stub:
 * open a connection, create a table, insert rows from a DataTable and from a data reader, read
 * them back, drop the table and close. All calls share the one open connection, so OpenConnection
 * must come first and CloseConnection last, and each step relies on the table state left by the
 * one before.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using General.Database;
using Stubs;
using Xunit;

public class DatabaseTests
{
    [Fact]
    public void TableLifecycleThroughSqlServer()
    {
        using (var server = new SqlServer())
        {
            DBOperations.OpenConnection(server.ConnectionString, "sa", "secret");
            Assert.False(DBOperations.IsTableExists("Accounts"));
            DBOperations.CreateTable("Accounts", new Dictionary<string, string> { ["Name"] = "nvarchar", ["Created On"] = "datetime", ["City"] = "nvarchar" });
            Assert.True(DBOperations.IsTableExists("Accounts"));

            // The source columns are in a different order from the table and the date is a string,
            // so the read-back below checks that values land by column name and are converted to
            // datetime.
            var table = new DataTable();
            table.Columns.Add("City");
            table.Columns.Add("Name");
            table.Columns.Add("Created On");
            table.Rows.Add("Oslo", "Contoso", "2024-03-05 10:30:00");
            DBOperations.InsertData(table, "Accounts");
            var reader = new DataTable();
            reader.Columns.Add("Name");
            reader.Columns.Add("Created On", typeof(DateTime));
            reader.Columns.Add("City");
            // A null date sent through the data reader must come back as DBNull.
            reader.Rows.Add("Fabrikam", null, "Bergen");
            DBOperations.InsertData(reader.CreateDataReader(), "Accounts");

            var rows = DBOperations.SelectQuery("SELECT * FROM [dbo].[Accounts] ORDER BY Name").Rows;
            Assert.Equal(2, rows.Count);
            Assert.Equal(new object[] { "Contoso", new DateTime(2024, 3, 5, 10, 30, 0), "Oslo" }, rows[0].ItemArray);
            Assert.Equal(new object[] { "Fabrikam", DBNull.Value, "Bergen" }, rows[1].ItemArray);

            // Creating a table that exists, or dropping one that is gone, must surface the
            // SqlException rather than return false.
            Assert.Throws<SqlException>(() => DBOperations.CreateTable("Accounts", new Dictionary<string, string> { ["Name"] = "nvarchar" }));
            Assert.True(DBOperations.DropTable("Accounts"));
            Assert.False(DBOperations.IsTableExists("Accounts"));
            Assert.Throws<SqlException>(() => DBOperations.DropTable("Accounts"));
            DBOperations.CloseConnection();
        }
    }
}
