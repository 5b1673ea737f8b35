// The library's flow on the two stand-ins: a FetchXML file is fetched from the CRM stand-in and
// copied into a table of the SQL Server stand-in.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using General.Crm;
using General.Database;
using General.XML;
using Microsoft.Xrm.Sdk;
using Stubs;

var org = new CrmService();
// Metadata is keyed by entity and attribute; the in-memory service answers a
// RetrieveAttributeRequest only for pairs added here and throws for any other.
org.AddAttribute("account", "name", "Account Name", "StringType");
org.AddAttribute("account", "primarycontactid", "Primary Contact", "LookupType");
org.AddAttribute("account", "createdon", "Created On", "DateTimeType");
org.AddAttribute("contact", "emailaddress1", "Email", "StringType");
foreach (var (account, contact, created) in new[] { ("Contoso", "Ann Lee", "2024-03-05"), ("Fabrikam", "Bo Chen", "2024-06-17"), ("Northwind", "Cy Diaz", "2025-01-09") })
{
    var contactId = org.Create(new Entity("contact") { ["fullname"] = contact, ["emailaddress1"] = contact.Split(' ')[0].ToLower() + "@example.com" });
    org.Create(new Entity("account") { ["name"] = account, ["primarycontactid"] = new EntityReference("contact", contactId) { Name = contact }, ["createdon"] = DateTime.Parse(created) });
}

string file = Path.Combine(AppContext.BaseDirectory, "accounts.xml");
List<string> attributes = XMLoperations.ReadAttibuteTags(file);
// This is counted before GetTableFields, which can insert entries into the list it gets by ref, so
// it marks how many attributes came from the file.
int initialCount = attributes.Count;
EntityCollection records = CRMOperations.FetchCRMData(org, XMLoperations.ReadFileAndFormat(file), true);
Dictionary<string, string> tableFields = CRMOperations.GetTableFields(org, records, ref attributes, XMLoperations.entities);
var columnNames = new Dictionary<string, string>();
// GetListOfObjects fills columnNames here, and the map later decides the columns of the DataTable
// built for the insert.
List<object> rows = CRMOperations.GetListOfObjects(records, attributes, initialCount, ref columnNames, tableFields);

using var server = new SqlServer();
// The connection string carries no credentials; OpenConnection adds them, and this server accepts
// any.
DBOperations.OpenConnection(server.ConnectionString, "sa", "example");
if (DBOperations.IsTableExists("Accounts")) DBOperations.DropTable("Accounts");
DBOperations.CreateTable("Accounts", tableFields);
DBOperations.InsertData(DBOperations.ConvertToDataTable(rows, columnNames, "Accounts"), "Accounts");
DataTable table = DBOperations.SelectQuery("SELECT * FROM [dbo].[Accounts]");
foreach (DataColumn column in table.Columns) Console.Write(column.ColumnName + (column.Ordinal + 1 < table.Columns.Count ? " | " : "\n"));
foreach (DataRow row in table.Rows) Console.WriteLine(string.Join(" | ", row.ItemArray));
// The connection closes here, before the server declared with using var is disposed at the end of
// the program.
DBOperations.CloseConnection();
