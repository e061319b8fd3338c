/*
 * Reads and edits a .NET configuration file in memory. The constructor loads the XML, and the
 * accessors read or write add elements under connectionStrings or appSettings. Nothing reaches
 * disk until Save writes the document to the given path.
 */
using System;
using System.Linq;
using System.Xml;

namespace DorreRia.Backuplib
{
    public class WebConfig
    {
        public XmlDocument Doc { get; protected set; }

        public WebConfig(String path)
        {
            Doc = new XmlDocument();
            // With no resolver set, external DTDs and entities referenced by the file are not
            // fetched.
            Doc.XmlResolver = null;
            Doc.Load(path);

        }

        public String GetDBConnectionString(String key = "ConnectionString")
        {
            // The key sits inside single quotes in the XPath, so it must not itself contain a
            // single quote. A missing entry returns null.
            var node = Doc.SelectSingleNode(String.Format("/configuration/connectionStrings/add[@name='{0}']", key));
            if (node == null)
                return null;
            return node.Attributes["connectionString"].Value;
        }

        public void SetDBConnectionString(String value, String name = "ConnectionString")
        {
            // Updates the entry in place or appends a new add element. For the append, the
            // connectionStrings section must already exist in the document.
            var node = Doc.SelectSingleNode(String.Format("/configuration/connectionStrings/add[@name='{0}']", name));
            if (node == null)
            {
                var newnode = Doc.CreateElement("add");
                var attr = Doc.CreateAttribute("name");
                attr.Value = name;
                newnode.Attributes.Append(attr);
                attr = Doc.CreateAttribute("connectionString");
                attr.Value = value;
                newnode.Attributes.Append(attr);
                Doc.SelectSingleNode("/configuration/connectionStrings").AppendChild(newnode);
            }
            else
                node.Attributes["connectionString"].Value = value;
        }

        public String GetApplicationSetting(String key)
        {
            var node = Doc.SelectSingleNode(String.Format("/configuration/appSettings/add[@key='{0}']", key));
            if (node == null)
                return null;
            return node.Attributes["value"].Value;
        }

        public void SetApplicationSetting(String key, String value)
        {
            // Follows the same update-or-append rule as SetDBConnectionString, under appSettings
            // with key and value attributes.
            var node = Doc.SelectSingleNode(String.Format("/configuration/appSettings/add[@key='{0}']", key));
            if (node == null)
            {
                var newnode = Doc.CreateElement("add");
                var attr = Doc.CreateAttribute("key");
                attr.Value = key;
                newnode.Attributes.Append(attr);
                attr = Doc.CreateAttribute("value");
                attr.Value = value;
                newnode.Attributes.Append(attr);
                Doc.SelectSingleNode("/configuration/appSettings").AppendChild(newnode);
            }
            else
                node.Attributes["value"].Value = value;
        }

        public void Save(String path)
        {
            Doc.Save(path);
        }
    }
}
