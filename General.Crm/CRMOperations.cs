using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using System.ServiceModel.Description;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Crm.Sdk.Messages;
using System.Security;
using System.Dynamic;
using Microsoft.Xrm.Sdk.Metadata;


namespace General.Crm
{
    public class CRMOperations
    {
        /// <summary>
        /// This is shared state between GetTableFields and GetListOfObjects. It maps each lookup
        /// attribute to the display-name column that holds the lookup's name. It is reset on every
        /// GetTableFields call, so GetListOfObjects must run after the matching GetTableFields
        /// call.
        /// </summary>
        static Dictionary<string, string> attributeMap = null;

        //creates organization service based on connection string user id and password
        public static IOrganizationService Connect(string OrgUrl, string userName, string password)
        {
            IOrganizationService service = null;
            try
            {
                ClientCredentials Credentials = new ClientCredentials();
                Credentials.UserName.UserName = userName;
                Credentials.UserName.Password = password;
                // This sets the protocol for the whole process, not just this connection.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                // No call to the server is made here. Bad credentials only surface on the first
                // request.
                service = new OrganizationServiceProxy(new Uri(OrgUrl), null, Credentials, null);
            }
            catch (Exception e)
            {
                throw e;
            }
            return service;
        }

        //Performs a fetchxml query which results in a collection
        //pagecount is to identify number of iterations done to retrieve data
        //displayCount is to display the count of records with every iteration
        public static EntityCollection FetchCRMData(IOrganizationService orgService, string fetchXML, bool displayCount = false)
        {
            bool moreRecords = false;
            int pageCount = 1;
            string pagingCookie = string.Empty;
            EntityCollection crmEntities = new EntityCollection();

            //use paging cookie logic if data is more than 5000 so that 
            //it will not result into limitation with 5000 records
            do
            {
                // The query text must carry a "{0}" placeholder inside its fetch element, where
                // the paging attributes go. The first pass fills it with an empty string. Any
                // other literal braces in the query must be doubled, or string.Format throws.
                string xml = string.Format(fetchXML, pagingCookie);
                EntityCollection results = orgService.RetrieveMultiple(new FetchExpression(xml));
                // Each page is appended, so the result holds every page in server order. No
                // duplicates are removed.
                if (results.Entities.Count > 0) crmEntities.Entities.AddRange(results.Entities);
                moreRecords = results.MoreRecords;
                if (displayCount) Console.WriteLine("Retrieve Count :" + pageCount.ToString() + " : " + crmEntities.Entities.Count.ToString());
                if (moreRecords)
                {
                    pageCount++;
                    // The server cookie is XML, and it is placed inside a single-quoted attribute,
                    // so it is escaped first. pageCount is raised before this line, so after page
                    // 1 the next request asks for page='2'.
                    pagingCookie = string.Format("paging-cookie='{0}' page='{1}'",
                    SecurityElement.Escape(results.PagingCookie), pageCount);
                }

            } while (moreRecords);

            return crmEntities;
        }

        //Retrieves single object based on record id
        public static Entity SingleRetrieve(IOrganizationService orgService, string entityName, Guid recordId)
        {
            return orgService.Retrieve(entityName, recordId, new ColumnSet(true));
        }

        //method to get attribute data type
        public static string GetAttributeType(IOrganizationService orgService, string entityName, string attributeSchemaName)
        {
            // This reads the unpublished attribute definition, while RetrieveAttributeDisplayName
            // reads the published one.
            RetrieveAttributeRequest retrieveAttributeRequest = new RetrieveAttributeRequest
            {
                EntityLogicalName = entityName,
                LogicalName = attributeSchemaName,
                RetrieveAsIfPublished = false
            };

            //Execute the request.
            RetrieveAttributeResponse retrieveAttributeResponse = (RetrieveAttributeResponse)orgService.Execute(retrieveAttributeRequest);
            return retrieveAttributeResponse.AttributeMetadata.AttributeTypeName.Value.ToString();

        }

        //method to get attribute display name
        public static string RetrieveAttributeDisplayName(IOrganizationService orgService, string entityName, string attributeSchemaName)
        {
            //initialize request
            RetrieveAttributeRequest retrieveAttributeRequest = new RetrieveAttributeRequest
            {
                EntityLogicalName = entityName,
                LogicalName = attributeSchemaName,
                RetrieveAsIfPublished = true
            };

            //Execute the request.
            RetrieveAttributeResponse retrieveAttributeResponse = (RetrieveAttributeResponse)orgService.Execute(retrieveAttributeRequest);

            //For better reuse purpose, Instead of using AttributeMetadata, Entity metadata can also be used and
            //display name of any attribute can be retrieved from it.
            AttributeMetadata attributeMetadata = retrieveAttributeResponse.AttributeMetadata;
            // This expects a label in the user's language. If there is none, UserLocalizedLabel is
            // null and this throws.
            return attributeMetadata.DisplayName.UserLocalizedLabel.Label;

        }

        //method to get all the attributes (columns) of entity with their column types
        //uses the display name of each attribute as column name. 
        //  example: if there is a linked attribute like "account.name", then
        //    the display name is followed by the linked entity name in brackets. 
        public static Dictionary<string, string> GetTableFields(IOrganizationService orgService, EntityCollection ec, ref List<string> attributes, Dictionary<string, string> linkedEntities)
        {
            Dictionary<string, string> tableFields = new Dictionary<string, string>();
            attributeMap = new Dictionary<string, string>();
            for (int i = 0; i < attributes.Count; i++)
            {
                // This assumes at least one record. An empty collection throws here. Attributes
                // without a dot are resolved against the first record's entity.
                var requiredAttributeEntity = ec.Entities[0].LogicalName; //Default entity for attribute
                var attribute = attributes[i];
                var requiredAttribute = attribute;
                var requiredDisplayName = attribute;
                string attributeType = null;

                if (attribute.Contains('.')) // has linked attribute? get the name of entity for each attribute
                {
                    // The part before the dot is looked up as a link alias. If the alias is
                    // missing, TryGetValue sets the entity name to null, and the metadata calls
                    // below then run with no entity name.
                    linkedEntities.TryGetValue(attribute.Split('.')[0], out requiredAttributeEntity); //entity name of required attribute
                    requiredAttribute = attribute.Split('.')[1];//logical name of required attribute
                    requiredDisplayName = RetrieveAttributeDisplayName(orgService, requiredAttributeEntity, requiredAttribute) + "(" + requiredAttributeEntity + ")"; //attribute name is replaced with display name
                }
                else //no linked attribute
                {
                    requiredDisplayName = RetrieveAttributeDisplayName(orgService, requiredAttributeEntity, requiredAttribute);
                }

                attributeType = GetAttributeType(orgService, requiredAttributeEntity, requiredAttribute);
                if (attributeType.Contains("DateTime"))
                {
                    // Dictionary.Add throws if two attributes resolve to the same display name.
                    tableFields.Add(requiredDisplayName, "datetime");
                }
                else if (attributeType.Contains("Lookup") || attributeType.Contains("Owner") || attributeType.Contains("Customer"))
                {
                    // A lookup, owner or customer attribute becomes two columns. The raw attribute
                    // name holds the record id, and the display name holds the referenced record's
                    // name.
                    if (!attributeMap.Keys.Contains(attribute))
                    {
                        //Lookup values stored with the name 
                        tableFields.Add(attribute, "nvarchar");
                        tableFields.Add(requiredDisplayName, "nvarchar");
                        attributeMap.Add(attribute, requiredDisplayName);
                    }
                }
                else if (attributeType.Contains("Unique"))
                {
                    // The unique-identifier column is keyed by its logical name, not its display
                    // name.
                    tableFields.Add(attribute, "nvarchar");
                }
                else
                {
                    tableFields.Add(requiredDisplayName, "nvarchar");
                }

            }

            // The caller's list is rebuilt so each lookup is followed by its display-name column.
            // For example, ["name","parentaccountid"] becomes ["name","parentaccountid","Parent
            // Account"]. Its count then equals tableFields.Count, which GetListOfObjects relies
            // on.
            List<string> newAttributes = new List<string>();
            foreach (var item in attributes)
            {
                newAttributes.Add(item);

                if (attributeMap.ContainsKey(item))
                {
                    string val = "";
                    if (attributeMap.TryGetValue(item, out val)) newAttributes.Add(val);
                }
            }

            attributes = new List<string>();
            foreach (var item in newAttributes)
            {
                attributes.Add(item);
            }

            return tableFields;

        }

        //method to get attribute values of records in organized manner as one row contains one dictionary object
        public static List<object> GetListOfObjects(EntityCollection ec, List<string> attributes, int attributesInitialCount, ref Dictionary<string, string> newAttributes, Dictionary<string, string> tableFields)
        {
            string lookupAttribute=null;
            var lookuptracker = 0;
            //update custom map
            foreach (var item in tableFields)
            {
                // Attributes and tableFields are paired by position. This only lines up if
                // attributes is the list rewritten by GetTableFields and tableFields keeps its
                // insertion order. newAttributes must not already hold these keys, or Add throws.
                newAttributes.Add(attributes[lookuptracker++], item.Key);
            }

            List<object> listofRows = new List<object>();

            for (int j = 0; j < ec.Entities.Count; j++)
            {
                IDictionary<string, object> rowItems = new ExpandoObject();
                // Every column is first set to null, so a record missing an attribute still yields
                // a full row with that value null.
                for (int i = 0; i < attributes.Count; i++)
                {
                    var attribute = attributes[i];
                    string attributeoutVal = null;
                    newAttributes.TryGetValue(attribute, out attributeoutVal);
                    rowItems.Add(attributeoutVal, null);
                }
                // Only the originally requested attributes are read from the record. The appended
                // display-name columns, one per lookup, stand between them in the list and are
                // filled through attributeMap when their lookup is processed.
                for (int i = 0; i < attributesInitialCount + attributeMap.Count; i++) //for each requested attribute
                {

                    var attribute = attributes[i]; string attributeoutVal = null;
                    newAttributes.TryGetValue(attribute, out attributeoutVal);

                    // Values from linked entities arrive wrapped in AliasedValue and are unwrapped
                    // below. Top-level values are used directly.
                    if (ec.Entities[j].Attributes.Contains(attributes[i])) //record contains attribute as given in list
                    {
                        Type attributeType = ec.Entities[j].Attributes[attribute].GetType();
                        if (attributeType.Name == "AliasedValue")
                        {
                            Type aliasType = ((AliasedValue)ec.Entities[j].Attributes[attribute]).Value.GetType();
                            if (aliasType.Name == "EntityReference")
                            {
                                rowItems[attributeoutVal] = ((EntityReference)((AliasedValue)ec.Entities[j].Attributes[attribute]).Value).Id.ToString();
                                attributeMap.TryGetValue(attribute,out lookupAttribute);
                                rowItems[lookupAttribute] = ((EntityReference)((AliasedValue)ec.Entities[j].Attributes[attribute]).Value).Name;
                            }
                            else if (aliasType.Name == "OptionSetValue")
                            {
                                // An option set is stored as its formatted label, not its number.
                                // This expects the label to be present in FormattedValues for that
                                // key.
                                rowItems[attributeoutVal] = ec.Entities[j].FormattedValues[attribute];
                            }
                            else if (aliasType.Name == "Money")
                            {
                                // Money is reduced to its decimal amount.
                                rowItems[attributeoutVal] = ((Money)((AliasedValue)ec.Entities[j].Attributes[attribute]).Value).Value;
                            }
                            else
                            {
                                rowItems[attributeoutVal] = ((AliasedValue)ec.Entities[j].Attributes[attribute]).Value;
                            }
                        }
                        else
                        {
                            if (attributeType.Name == "EntityReference")
                            {
                                rowItems[attributeoutVal] = ((EntityReference)ec.Entities[j].Attributes[attribute]).Id.ToString();
                                attributeMap.TryGetValue(attribute, out lookupAttribute);
                                rowItems[lookupAttribute] = ((EntityReference)ec.Entities[j].Attributes[attribute]).Name;
                            }

                            else if (attributeType.Name == "OptionSetValue")
                            {
                                rowItems[attributeoutVal] = (ec.Entities[j].FormattedValues[attribute]);
                            }
                            else if (attributeType.Name == "Money")
                            {
                                rowItems[attributeoutVal] = ((Money)ec.Entities[j].Attributes[attribute]).Value;
                            }
                            else
                                rowItems[attributeoutVal] = ec.Entities[j].Attributes[attribute];
                        }
                    }
                }
                listofRows.Add(rowItems); 
            }
            return listofRows;
        }

        //method to get all entities.
        public static EntityMetadata[] GetEntities(IOrganizationService orgService)
        {
            RetrieveAllEntitiesRequest metaDataRequest = new RetrieveAllEntitiesRequest();

            //Only entity level metadata is requested, without attributes.
            metaDataRequest.EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Entity;

            // Execute the request
            RetrieveAllEntitiesResponse metaDataResponse = (RetrieveAllEntitiesResponse)orgService.Execute(metaDataRequest);

            return metaDataResponse.EntityMetadata;
        }

        //method to get entities with particular publisher prefix only
        public static EntityMetadata[] GetCustomEntities(IOrganizationService orgService, string[] publisherPrefix)
        {
            RetrieveAllEntitiesRequest metaDataRequest = new RetrieveAllEntitiesRequest();

            //Only entity level metadata is requested, without attributes.
            metaDataRequest.EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Entity;

            // Execute the request
            RetrieveAllEntitiesResponse metaDataResponse = (RetrieveAllEntitiesResponse)orgService.Execute(metaDataRequest);

            EntityMetadata[] eMetadatas = metaDataResponse.EntityMetadata;
            List<EntityMetadata> extractedEntities = new List<EntityMetadata>();
            //keeping only entities whose schema name contains a publisher prefix
            foreach (var item in eMetadatas)
            {
                if (IsPrefixMatches(publisherPrefix, item.SchemaName))
                {
                    extractedEntities.Add(item);
                }
            }

            return extractedEntities.ToArray();
        }

        //Checks if the entity has publisher prefix
        private static bool IsPrefixMatches(string[] publisherPrefix, string entitySchema)
        {
            bool containsPrefix = false;
            // This is a substring match, not a prefix match, and it is case-sensitive. An empty
            // prefix array matches nothing.
            foreach (var item in publisherPrefix)
            {
                if (entitySchema.Contains(item))
                {
                    containsPrefix = true;
                    break;
                }
            }
            return containsPrefix;
        }

        //overload method with generated fetchxml as out parameter
        //Method to get security roles of user
        public static EntityCollection GetUserRoles(IOrganizationService orgService,out string fetchxml, string userid=null)
        {
            return GetSecurityRoles(orgService, out fetchxml, userid);
        }

        //method overload without fetchxml
        //Method to get security roles of user
        public static EntityCollection GetUserRoles(IOrganizationService orgService, string userid = null)
{
            string fetchxml = null;
            return GetSecurityRoles(orgService, out fetchxml, userid);
        }

        /// <summary>
        /// If userid is null, the query filters on the calling user through eq-userid. A non-null
        /// userid must be a valid Guid string, or the Guid constructor throws.
        /// </summary>
        private static EntityCollection GetSecurityRoles(IOrganizationService orgService, out string fetchxml, string userid = null)
{
            Guid useridGuid = Guid.Empty;
            if (userid != null) useridGuid = new Guid(userid);
            // The "{0}" is the paging placeholder that FetchCRMData fills in.
            string fetch = @"<fetch {0}>" +
        @"<entity name='role'>" +
         @"<attribute name='name' />" +
         @"<attribute name='businessunitid' />" +
         @"<attribute name='roleid' />" +
         @"<order attribute='name' descending='false' />" +
          @"<link-entity name='systemuserroles' from='roleid' to='roleid' visible='false' intersect='true'>" +
           @"<link-entity name='systemuser' from='systemuserid' to='systemuserid' alias='ac'>" +
            @"<filter type='and'>";
            if (useridGuid != Guid.Empty)
                fetch += "<condition attribute='systemuserid' operator='eq' value='" + useridGuid.ToString() + "' />";
            else
                fetch += @"<condition attribute='systemuserid' operator= 'eq-userid' />";


            fetch += @"</filter>" +
           @"</link-entity>" +
            @"</link-entity>" +
           @"</entity>" +
        @"</fetch>";

            EntityCollection securityRolesEC = FetchCRMData(orgService, fetch);
            // The returned query drops the paging placeholder, so it is plain FetchXML that can be
            // reused as is.
            fetchxml = fetch.Replace("<fetch {0}", "<fetch");
            return securityRolesEC;
        }

        //sets entity state as active for active or inactive records
        public static bool ActivateRecord(IOrganizationService orgService, Guid recordId, string entityName)
        {
            try
            {
                SetStateRequest setStateRequest = new SetStateRequest()
                {
                    EntityMoniker = new EntityReference
                    {
                        Id = recordId,
                        LogicalName = entityName,
                    },

                    State = new OptionSetValue(0),
                    Status = new OptionSetValue(1)
                };
                orgService.Execute(setStateRequest);
                return true;
            }
            catch (Exception)
            {
                // Any failure, including a bad state or status value for the entity, is reported
                // only as false, and the exception is discarded.
                return false;
            }
        }

        //sets entity state as inactive for active or inactive records
        public static bool DeactivateRecord(IOrganizationService orgService, Guid recordId, string entityName)
        {
            try
            {
                SetStateRequest setStateRequest = new SetStateRequest()
                {
                    EntityMoniker = new EntityReference
                    {
                        Id = recordId,
                        LogicalName = entityName,
                    },

                    State = new OptionSetValue(1),
                    Status = new OptionSetValue(2)
                };
                orgService.Execute(setStateRequest);
                return true;
            }
            catch (Exception)
            {
                // Any failure is reported only as false, and the exception is discarded.
                return false;
                 
           }
        }

        //Get CRM Organization name
        public static string GetCRMOrgName(IOrganizationService orgService)
        {
            QueryExpression query = new QueryExpression("organization");
            query.ColumnSet = new ColumnSet(new string[] { "name" });
            EntityCollection organizations = orgService.RetrieveMultiple(query);
            // This expects at least one organization row. With none, organization is null and the
            // next line throws.
            Entity organization = organizations.Entities.FirstOrDefault();
            return organization.GetAttributeValue<string>("name");
        }

    }
}
