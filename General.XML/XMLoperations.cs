/*
 * Reads FetchXML queries. One method lists the attribute names a query selects, reading from a
 * file or from query text it first writes to that file. Two others flatten a query into a format
 * string. ReadAttibuteTags rebuilds the shared entities map of link aliases to entity names on
 * every call, then uses it to prefix linked attributes with their alias.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace General.XML
{
    public class XMLoperations
    {
        public XMLoperations()
        {
        }

        public static List<string> ReadAttibuteTags(string fileName, string fetchXML = null)
        {
            if (fetchXML != null)
            {
                // The temporary file is removed at the end, also when reading fails, and only when the
                // query was passed as text.
                System.IO.File.WriteAllText(fileName, fetchXML);
            }
            List<string> attributeTags = new List<string>();
            try
            {
                // The map is reset on each call, so after return it holds only this query's
                // aliases. A repeated alias makes Add throw, and the finally block still removes
                // the temporary file.
                entities = new Dictionary<string, string>();
                XmlDocument document = new XmlDocument();
                document.Load(fileName);
                var entityNode = document.GetElementsByTagName("link-entity");
                for (int i = 0; i < entityNode.Count; i++)
                {
                    if (entityNode[i].Attributes["alias"] != null && !string.IsNullOrEmpty(entityNode[i].Attributes["alias"].Value))
                    {
                        var alias = entityNode[i].Attributes["alias"].Value;
                        entities.Add(alias, entityNode[i].Attributes["name"].Value);
                    }
                }
                // Only attributes directly under the root entity are taken here, unprefixed and
                // listed first, and links without an alias add none. Example: an account entity
                // with attribute x, linked as c to contact with attribute y, gives x, c.y.
                XmlNodeList mainAttributes = document.SelectNodes("/fetch/entity/attribute");
                for (int i = 0; i < mainAttributes.Count; i++)
                {
                    attributeTags.Add(mainAttributes[i].Attributes["name"].Value);
                }
                foreach (KeyValuePair<string, string> entity in entities)
                {
                    // Links are matched by alias, at any depth, so nested links and an entity linked
                    // twice each give their own attributes.
                    XmlNodeList attributes = document.SelectNodes("//link-entity[@alias='" + entity.Key + "']/attribute");
                    foreach (XmlNode attribute in attributes)
                    {
                        attributeTags.Add(entity.Key + "." + attribute.Attributes["name"].Value);
                    }
                }
            }
            finally
            {
                if (fetchXML != null)
                {
                    System.IO.File.Delete(fileName);
                }
            }
            return attributeTags;
        }

        public static string ReadFileAndFormat(string fileName)
        {
            // Example: <fetch mapping="logical"> becomes <fetch {0} mapping='logical'>. Braces are
            // removed so {0} is the only placeholder, and only Environment.NewLine sequences are
            // dropped.
            var fetchXML = System.IO.File.ReadAllText(fileName).Replace(Environment.NewLine, string.Empty).Replace('"',
                    '\'').Replace("{", string.Empty).Replace("}", string.Empty).Replace("<fetch",
                    "<fetch {0}");
            return fetchXML;
        }
        public static string ReadFile(string fileName)
        {
            return System.IO.File.ReadAllText(fileName);
        }

        /// <summary>
        /// Applies the same rewrite as ReadFileAndFormat to text already in memory.
        /// </summary>
        public static string FormatFetchXML(string fetchXML)
        {
            fetchXML = fetchXML.Replace(Environment.NewLine, string.Empty).Replace('"',
                    '\'').Replace("{", string.Empty).Replace("}", string.Empty).Replace("<fetch",
                    "<fetch {0}");
            return fetchXML;
        }
        /// <summary>
        /// Maps each alias to its link-entity name; it is filled by ReadAttibuteTags and shared by
        /// all callers.
        /// </summary>
        public static Dictionary<string, string> entities = new Dictionary<string, string>();


    }
}
