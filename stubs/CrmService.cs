// Stand-in for a Dynamics CRM organization service: an IOrganizationService that keeps records and
// metadata in memory and answers the calls that General.Crm makes, computed from what it holds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace Stubs
{
    public class CrmService : IOrganizationService
    {
        readonly Dictionary<string, List<Entity>> records = new Dictionary<string, List<Entity>>();
        readonly List<EntityMetadata> entities = new List<EntityMetadata>();
        readonly Dictionary<string, AttributeMetadata> attributes = new Dictionary<string, AttributeMetadata>();

        public Guid UserId { get; set; } = Guid.NewGuid();

        public void AddEntity(string logicalName, string schemaName)
        {
            entities.Add(new EntityMetadata { LogicalName = logicalName, SchemaName = schemaName });
        }

        public void AddAttribute(string entity, string attribute, string label, string typeName)
        {
            var metadata = new AttributeMetadata { LogicalName = attribute, DisplayName = new Label(new LocalizedLabel(label, 1033), new LocalizedLabel[0]) };
            // The type name has no public setter: a server fills it when the metadata is read off the wire.
            typeof(AttributeMetadata).GetProperty("AttributeTypeName").SetValue(metadata, (AttributeTypeDisplayName)typeName);
            attributes[entity + "." + attribute] = metadata;
        }

        public Guid Create(Entity entity)
        {
            var copy = Project(entity, null);
            copy.Id = entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id;
            copy[copy.LogicalName + "id"] = copy.Id;
            if (!records.ContainsKey(copy.LogicalName)) records[copy.LogicalName] = new List<Entity>();
            records[copy.LogicalName].Add(copy);
            return copy.Id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Project(Find(entityName, id), Columns(columnSet));
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            if (query is QueryExpression expression)
                return new EntityCollection(Records(expression.EntityName).Select(r => Project(r, Columns(expression.ColumnSet))).ToList());
            var fetch = XElement.Parse(((FetchExpression)query).Query);
            var entity = fetch.Element("entity");
            var found = Records(entity.Attribute("name").Value).Where(r => Matches(entity, r, null));
            foreach (var order in entity.Elements("order"))
            {
                Func<Entity, object> key = r => Value(r, order.Attribute("attribute").Value);
                found = (string)order.Attribute("descending") == "true" ? found.OrderByDescending(key) : found.OrderBy(key);
            }
            var rows = found.SelectMany(r => Join(entity, r, Project(r, Columns(entity)))).ToList();
            int count = (int?)fetch.Attribute("count") ?? 5000, page = (int?)fetch.Attribute("page") ?? 1;
            // The paging cookie holds only the page number, while the server's cookie also records
            // the first and last record keys of the page.
            return new EntityCollection(rows.Skip((page - 1) * count).Take(count).ToList())
            {
                EntityName = entity.Attribute("name").Value,
                MoreRecords = rows.Count > page * count,
                PagingCookie = "<cookie page=\"" + page + "\" />"
            };
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            switch (request)
            {
                case RetrieveAttributeRequest r:
                    if (!attributes.TryGetValue(r.EntityLogicalName + "." + r.LogicalName, out var metadata))
                        throw new InvalidOperationException("Could not find attribute " + r.LogicalName + " of " + r.EntityLogicalName);
                    return new RetrieveAttributeResponse { Results = { ["AttributeMetadata"] = metadata } };
                case RetrieveAllEntitiesRequest _:
                    return new RetrieveAllEntitiesResponse { Results = { ["EntityMetadata"] = entities.ToArray() } };
                case SetStateRequest r:
                    var record = Find(r.EntityMoniker.LogicalName, r.EntityMoniker.Id);
                    record["statecode"] = r.State;
                    record["statuscode"] = r.Status;
                    return new SetStateResponse();
            }
            // Any request other than the three above throws NotSupportedException, unlike the real
            // service, which serves many more messages.
            throw new NotSupportedException(request.RequestName);
        }

        /// <summary>
        /// Update, Delete, Associate and Disassociate throw NotSupportedException here, whereas the
        /// real organization service carries them out.
        /// </summary>
        public void Update(Entity entity) => throw new NotSupportedException();
        public void Delete(string entityName, Guid id) => throw new NotSupportedException();
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) => throw new NotSupportedException();
        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) => throw new NotSupportedException();

        List<Entity> Records(string entityName) => records.TryGetValue(entityName, out var list) ? list : new List<Entity>();

        /// <summary>
        /// A missing record throws InvalidOperationException here; the real service raises a
        /// FaultException carrying an OrganizationServiceFault.
        /// </summary>
        Entity Find(string entityName, Guid id) => Records(entityName).FirstOrDefault(r => r.Id == id)
            ?? throw new InvalidOperationException(entityName + " With Id = " + id + " Does Not Exist");

        // Lookups compare by the id they point to, option sets by their number.
        static object Value(Entity record, string attribute)
        {
            var value = record.Attributes.TryGetValue(attribute, out var v) ? v : null;
            return value is EntityReference reference ? reference.Id : value is OptionSetValue option ? option.Value : value;
        }

        static IEnumerable<string> Columns(ColumnSet columnSet) => columnSet.AllColumns ? null : columnSet.Columns;

        static string[] Columns(XElement element) =>
            element.Element("all-attributes") != null ? null : element.Elements("attribute").Select(a => a.Attribute("name").Value).ToArray();

        static Entity Project(Entity record, IEnumerable<string> columns)
        {
            var copy = new Entity(record.LogicalName, record.Id);
            foreach (var pair in record.FormattedValues) copy.FormattedValues[pair.Key] = pair.Value;
            foreach (var pair in record.Attributes.Where(p => columns == null || columns.Contains(p.Key))) copy[pair.Key] = pair.Value;
            return copy;
        }

        bool Matches(XElement element, Entity record, Entity parent)
        {
            if (parent != null && !Equals(Value(record, element.Attribute("from").Value), Value(parent, element.Attribute("to").Value))) return false;
            return element.Elements("filter").All(f => Filter(f, record));
        }

        bool Filter(XElement filter, Entity record)
        {
            var results = filter.Elements("condition").Select(c => Condition(c, record)).Concat(filter.Elements("filter").Select(f => Filter(f, record)));
            return (string)filter.Attribute("type") == "or" ? results.Any(x => x) : results.All(x => x);
        }

        bool Condition(XElement condition, Entity record)
        {
            var value = Convert.ToString(Value(record, condition.Attribute("attribute").Value));
            switch (condition.Attribute("operator").Value)
            {
                case "eq": return string.Equals(value, condition.Attribute("value").Value, StringComparison.OrdinalIgnoreCase);
                case "ne": return !string.Equals(value, condition.Attribute("value").Value, StringComparison.OrdinalIgnoreCase);
                case "eq-userid": return value == UserId.ToString();
            }
            // Only eq, ne and eq-userid are evaluated and every other operator throws, whereas
            // FetchXML on the server supports many more.
            throw new NotSupportedException(condition.Attribute("operator").Value);
        }

        // Each link joins the records of its entity whose "from" value equals the parent's "to" value;
        // their requested attributes are added to the row as AliasedValue under "alias.attribute".
        IEnumerable<Entity> Join(XElement element, Entity record, Entity row)
        {
            IEnumerable<Entity> rows = new[] { row };
            foreach (var link in element.Elements("link-entity"))
            {
                // The link's link-type is ignored, so every link acts as an inner join; the server
                // also honors link-type='outer'.
                string name = link.Attribute("name").Value, alias = (string)link.Attribute("alias") ?? name;
                rows = rows.SelectMany(current => Records(name).Where(l => Matches(link, l, record)).SelectMany(linked =>
                {
                    var joined = Project(current, null);
                    foreach (var pair in Project(linked, Columns(link)).Attributes)
                    {
                        joined[alias + "." + pair.Key] = new AliasedValue(name, pair.Key, pair.Value);
                        if (linked.FormattedValues.TryGetValue(pair.Key, out var formatted)) joined.FormattedValues[alias + "." + pair.Key] = formatted;
                    }
                    return Join(link, linked, joined);
                }));
            }
            return rows;
        }
    }
}
