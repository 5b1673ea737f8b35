/*
 * Exercises CRMOperations and XMLoperations against the in-memory CrmService. The constructor
 * registers two entities and the metadata of seven account attributes plus one contact attribute.
 * It then creates one contact and three accounts that all point to it, both as primary contact
 * and, by the same id, as owner. xUnit builds a fresh instance for each fact, so changes made in
 * one fact never reach another. The facts check paging, the table fields and rows derived from a
 * query, single retrieves, metadata, entity lists, user roles, state changes and the organization
 * name.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using General.Crm;
using General.XML;
using Microsoft.Xrm.Sdk;
using Stubs;
using Xunit;

public class CrmTests
{
    /// <summary>
    /// With count='2' the three accounts fill two pages, and the order by name decides which
    /// accounts land on the first page.
    /// </summary>
    const string Query = "<fetch {0} count='2'><entity name='account'><attribute name='name' /><attribute name='primarycontactid' />"
        + "<attribute name='createdon' /><attribute name='revenue' /><attribute name='industrycode' /><attribute name='ownerid' /><order attribute='name' descending='false' />"
        + "<link-entity name='contact' from='contactid' to='primarycontactid' alias='pc'><attribute name='fullname' /></link-entity></entity></fetch>";
    readonly CrmService org = new CrmService();
    readonly Guid ann, contoso;

    public CrmTests()
    {
        org.AddEntity("account", "Account");
        org.AddEntity("new_project", "new_Project");
        org.AddAttribute("account", "name", "Account Name", "StringType");
        org.AddAttribute("account", "primarycontactid", "Primary Contact", "LookupType");
        org.AddAttribute("account", "createdon", "Created On", "DateTimeType");
        org.AddAttribute("account", "revenue", "Annual Revenue", "MoneyType");
        org.AddAttribute("account", "industrycode", "Industry", "PicklistType");
        org.AddAttribute("account", "ownerid", "Owner", "OwnerType");
        org.AddAttribute("contact", "fullname", "Full Name", "StringType");
        ann = org.Create(new Entity("contact") { ["fullname"] = "Ann Lee" });
        foreach (var name in new[] { "Fabrikam", "Contoso", "Northwind" })
        {
            var account = new Entity("account") { ["name"] = name, ["primarycontactid"] = new EntityReference("contact", ann) { Name = "Ann Lee" },
                ["createdon"] = new DateTime(2024, 3, 5), ["revenue"] = new Money(1500m), ["industrycode"] = new OptionSetValue(7), ["ownerid"] = new EntityReference("systemuser", ann) { Name = "Dan Roe" } };
            // This formatted value, not the number 7, is what the Industry column is expected to
            // hold.
            account.FormattedValues["industrycode"] = "Retail";
            if (name == "Contoso") contoso = org.Create(account); else org.Create(account);
        }
    }

    [Fact]
    public void FetchCRMDataFollowsEveryPage()
    {
        var output = new StringWriter();
        Console.SetOut(output);
        var records = CRMOperations.FetchCRMData(org, Query, true);
        // Standard output is restored so that later writes reach the console again.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        Assert.Equal(new[] { "Contoso", "Fabrikam", "Northwind" }, records.Entities.Select(e => e["name"]));
        // The second number is the running total. Page one brings 2 records, and since 3 exceeds 1
        // × 2, more remain; page two brings the last record, for a total of 3.
        Assert.Equal("Retrieve Count :1 : 2\nRetrieve Count :2 : 3\n", output.ToString());
    }

    [Fact]
    public void TableFieldsAndRowsFromQuery()
    {
        var attributes = XMLoperations.ReadAttibuteTags(Path.GetTempFileName(), string.Format(Query, ""));
        // Seven attributes come from the query. GetTableFields then inserts a display-name entry
        // after each of the two lookups, making nine.
        int initialCount = attributes.Count;
        var records = CRMOperations.FetchCRMData(org, Query);
        var fields = CRMOperations.GetTableFields(org, records, ref attributes, XMLoperations.entities);
        // Lookups keep their logical name for the id column and add a column under their display
        // name. Money and option sets become nvarchar, and the linked attribute is named after its
        // entity.
        Assert.Equal(new Dictionary<string, string> { ["Account Name"] = "nvarchar", ["primarycontactid"] = "nvarchar", ["Primary Contact"] = "nvarchar",
            ["Created On"] = "datetime", ["Annual Revenue"] = "nvarchar", ["Industry"] = "nvarchar", ["ownerid"] = "nvarchar", ["Owner"] = "nvarchar", ["Full Name(contact)"] = "nvarchar" }, fields);
        Assert.Equal(new[] { "name", "primarycontactid", "Primary Contact", "createdon", "revenue", "industrycode", "ownerid", "Owner", "pc.fullname" }, attributes);

        var names = new Dictionary<string, string>();
        var rows = CRMOperations.GetListOfObjects(records, attributes, initialCount, ref names, fields);
        Assert.Equal(3, rows.Count);
        // Revenue arrives as a decimal rather than a Money, and lookup ids arrive as strings.
        Assert.Equal(new Dictionary<string, object> { ["Account Name"] = "Contoso", ["primarycontactid"] = ann.ToString(), ["Primary Contact"] = "Ann Lee",
            ["Created On"] = new DateTime(2024, 3, 5), ["Annual Revenue"] = 1500m, ["Industry"] = "Retail", ["ownerid"] = ann.ToString(), ["Owner"] = "Dan Roe", ["Full Name(contact)"] = "Ann Lee" }, (IDictionary<string, object>)rows[0]);
    }

    [Fact]
    public void SingleRecordAndAttributeMetadata()
    {
        Assert.Equal("Contoso", CRMOperations.SingleRetrieve(org, "account", contoso)["name"]);
        // For an unknown id the in-memory service throws InvalidOperationException, and
        // SingleRetrieve lets the exception through.
        Assert.Throws<InvalidOperationException>(() => CRMOperations.SingleRetrieve(org, "account", Guid.NewGuid()));
        Assert.Equal("LookupType", CRMOperations.GetAttributeType(org, "account", "primarycontactid"));
        Assert.Equal("Primary Contact", CRMOperations.RetrieveAttributeDisplayName(org, "account", "primarycontactid"));
    }

    [Fact]
    public void EntitiesAndCustomEntities()
    {
        Assert.Equal(new[] { "account", "new_project" }, CRMOperations.GetEntities(org).Select(e => e.LogicalName));
        // Only the new_ prefix matches a registered entity.
        Assert.Equal(new[] { "new_project" }, CRMOperations.GetCustomEntities(org, new[] { "cr5_", "new_" }).Select(e => e.LogicalName));
    }

    [Fact]
    public void UserRolesOfGivenAndCallingUser()
    {
        // The caller's record uses UserId, so the eq-userid condition matches it when no user is
        // given.
        Guid other = org.Create(new Entity("systemuser")), caller = org.Create(new Entity("systemuser") { Id = org.UserId });
        Guid reader = org.Create(new Entity("role") { ["name"] = "Reader" }), admin = org.Create(new Entity("role") { ["name"] = "Admin" });
        org.Create(new Entity("systemuserroles") { ["roleid"] = reader, ["systemuserid"] = other });
        org.Create(new Entity("systemuserroles") { ["roleid"] = admin, ["systemuserid"] = caller });
        org.Create(new Entity("systemuserroles") { ["roleid"] = reader, ["systemuserid"] = caller });

        Assert.Equal(new[] { "Reader" }, CRMOperations.GetUserRoles(org, out string fetchxml, other.ToString()).Entities.Select(e => e["name"]));
        Assert.StartsWith("<fetch><entity name='role'>", fetchxml);
        Assert.Contains("value='" + other + "'", fetchxml);
        // A guid written in braces still finds the same role.
        Assert.Equal(new[] { "Reader" }, CRMOperations.GetUserRoles(org, other.ToString("B")).Entities.Select(e => e["name"]));
        Assert.Equal(new[] { "Admin", "Reader" }, CRMOperations.GetUserRoles(org).Entities.Select(e => e["name"]));
    }

    [Fact]
    public void ActivateAndDeactivateRecord()
    {
        Assert.True(CRMOperations.DeactivateRecord(org, contoso, "account"));
        var record = CRMOperations.SingleRetrieve(org, "account", contoso);
        Assert.Equal((1, 2), (record.GetAttributeValue<OptionSetValue>("statecode").Value, record.GetAttributeValue<OptionSetValue>("statuscode").Value));
        Assert.True(CRMOperations.ActivateRecord(org, contoso, "account"));
        record = CRMOperations.SingleRetrieve(org, "account", contoso);
        Assert.Equal((0, 1), (record.GetAttributeValue<OptionSetValue>("statecode").Value, record.GetAttributeValue<OptionSetValue>("statuscode").Value));
        // For an unknown id, both operations return false instead of throwing.
        Assert.False(CRMOperations.ActivateRecord(org, Guid.NewGuid(), "account"));
        Assert.False(CRMOperations.DeactivateRecord(org, Guid.NewGuid(), "account"));
    }

    [Fact]
    public void OrganizationName()
    {
        org.Create(new Entity("organization") { ["name"] = "Contoso Ltd" });
        Assert.Equal("Contoso Ltd", CRMOperations.GetCRMOrgName(org));
    }
}
