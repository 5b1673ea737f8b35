/*
 * Checks the conversions in DBOperations. Both ConvertToDataTable overloads turn ExpandoObject
 * rows into a DataTable whose missing values become DBNull, and GetDatabaseInstanceName reads the
 * catalog of a connection string.
 */
using System.Collections.Generic;
using System.Dynamic;
using General.Database;
using Xunit;

public class ConvertTests
{
    static List<object> Rows()
    {
        IDictionary<string, object> first = new ExpandoObject(), second = new ExpandoObject();
        first["name"] = "Contoso";
        first["pc.fullname"] = "Ann";
        // The second row has no linked name, so its cell must come out as DBNull.
        second["name"] = "Fabrikam";
        return new List<object> { first, second };
    }

    [Fact]
    public void ConvertToDataTableByAttributeList()
    {
        var table = DBOperations.ConvertToDataTable(Rows(), new List<string> { "name", "pc.fullname" });
        // The list overload puts an underscore in place of the dot in a column name, while the map
        // overload keeps the dot.
        Assert.Equal("pc_fullname", table.Columns[1].ColumnName);
        Assert.Equal(new object[] { "Contoso", "Ann" }, table.Rows[0].ItemArray);
        Assert.Equal(new object[] { "Fabrikam", System.DBNull.Value }, table.Rows[1].ItemArray);
    }

    [Fact]
    public void ConvertToDataTableByColumnMap()
    {
        var table = DBOperations.ConvertToDataTable(Rows(), new Dictionary<string, string> { ["a"] = "name", ["b"] = "pc.fullname" }, "Accounts");
        Assert.Equal("Accounts", table.TableName);
        Assert.Equal("pc.fullname", table.Columns[1].ColumnName);
        Assert.Equal(new object[] { "Contoso", "Ann" }, table.Rows[0].ItemArray);
        Assert.Equal(new object[] { "Fabrikam", System.DBNull.Value }, table.Rows[1].ItemArray);
    }

    [Fact]
    public void GetDatabaseInstanceNameReadsInitialCatalog()
    {
        Assert.Equal("Sales", DBOperations.GetDatabaseInstanceName("Data Source=db;Initial Catalog=Sales;Integrated Security=true"));
        // Only the Initial Catalog key is read, so a string naming the database with Database=
        // gives an empty result.
        Assert.Equal("", DBOperations.GetDatabaseInstanceName("Data Source=db;Database=Sales"));
    }
}
