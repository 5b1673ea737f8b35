/*
 * Checks how XMLoperations reads FetchXML. It collects attribute names, with link-entity
 * attributes prefixed by their alias. It also turns a query into a single-quoted, single-line
 * template with a {0} slot after fetch for paging attributes. ReadAttibuteTags also records each
 * alias against its entity name in the static entities map, which the test reads right after the
 * call.
 */
using System.Collections.Generic;
using System.IO;
using General.XML;
using Xunit;

public class XmlTests
{
    const string Query = "<fetch count=\"2\">\n<entity name=\"account\">\n<attribute name=\"name\" />\n<attribute name=\"primarycontactid\" />\n"
        + "<link-entity name=\"contact\" from=\"contactid\" to=\"primarycontactid\" alias=\"pc\">\n<attribute name=\"fullname\" />\n</link-entity>\n</entity>\n</fetch>";
    const string Formatted = "<fetch {0} count='2'><entity name='account'><attribute name='name' /><attribute name='primarycontactid' />"
        + "<link-entity name='contact' from='contactid' to='primarycontactid' alias='pc'><attribute name='fullname' /></link-entity></entity></fetch>";

    [Fact]
    public void ReadAttibuteTagsFromFileAndFromText()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, Query);
        // Root entity attributes come back bare, while the one inside the pc link-entity comes
        // back as pc.fullname.
        Assert.Equal(new[] { "name", "primarycontactid", "pc.fullname" }, XMLoperations.ReadAttibuteTags(file));
        Assert.Equal(new Dictionary<string, string> { ["pc"] = "contact" }, XMLoperations.entities);
        Assert.Equal(Query, XMLoperations.ReadFile(file));

        File.Delete(file);
        // With the text passed in, the deleted path is neither read nor recreated.
        Assert.Equal(new[] { "name", "primarycontactid", "pc.fullname" }, XMLoperations.ReadAttibuteTags(file, Query));
        Assert.False(File.Exists(file));

        const string Links = "<fetch><entity name='account'><link-entity name='systemuser' from='systemuserid' to='createdby' alias='cb'><attribute name='fullname' />"
            + "<link-entity name='businessunit' from='businessunitid' to='businessunitid' alias='bu'><attribute name='name' /></link-entity></link-entity>"
            + "<link-entity name='systemuser' from='systemuserid' to='modifiedby' alias='mb'><attribute name='domainname' /></link-entity></entity></fetch>";
        // A nested link-entity uses its own alias, so bu.name carries no cb prefix.
        Assert.Equal(new[] { "cb.fullname", "bu.name", "mb.domainname" }, XMLoperations.ReadAttibuteTags(file, Links));
    }

    [Fact]
    public void FormattedQueryTakesPagingAttributes()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, Query.Replace("account", "{account}"));
        Assert.Equal(Formatted, XMLoperations.ReadFileAndFormat(file));
        Assert.Equal(Formatted, XMLoperations.FormatFetchXML(Query));
        // string.Format fills the {0} slot, so the template may hold no other unescaped braces.
        Assert.StartsWith("<fetch page='2' count='2'>", string.Format(XMLoperations.FormatFetchXML(Query), "page='2'"));
        File.Delete(file);
    }
}
