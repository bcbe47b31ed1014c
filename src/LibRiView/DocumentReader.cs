/*
 * Turns a RIF XML file into a DataSet for display: document-level simple elements go into
 * dtDocInfo, each SPEC-TYPE becomes a table whose columns are its attribute identifiers, and each
 * SPEC-OBJECT becomes a row in its type's table. Attribute values are read as XHTML, enumeration
 * references or plain values, and can be HTML-encoded. readDocument fills the text behind
 * getTransactionDetails and the two counters as it goes. An object that fails is counted and
 * logged, and is skipped or ends the read depending on stopOnError.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace LibRiView
{
    // Reads a RIF document into a DataSet, a table per spec type in use
    public class DocumentReader
    {
        /// <summary>
        /// readDocument never resets these two counters, so they add up across calls on the same
        /// instance.
        /// </summary>
        public int requirementSuccessCount;
        public int requirementErrorCount;

        private System.Text.StringBuilder details = new System.Text.StringBuilder();

        public string getTransactionDetails()
        {
            return details.ToString();
        }

        public DataSet readDocument(string fileName, string downloadPath, bool extractObjects, bool resolveEnumerations, bool asHtml, bool stopOnError)
        {
            // Only this call's messages are kept, so getTransactionDetails reports just the latest
            // read.
            details.Clear();
            // With asHtml, a value such as "speed < 50" is stored as "speed &lt; 50"; otherwise it
            // is stored unchanged.
            Func<string, string> text = s => asHtml ? System.Net.WebUtility.HtmlEncode(s) : s;
            XElement root;
            try
            {
                // A missing file or malformed XML ends here with null and the exception message in
                // details; keeping whitespace preserves spacing inside XHTML text.
                root = XDocument.Load(fileName, LoadOptions.PreserveWhitespace).Root;
            }
            catch (Exception ex)
            {
                details.AppendLine(ex.Message);
                return null;
            }
            // Lookups use the root's own namespace, so documents in any RIF namespace resolve the
            // same way.
            XNamespace ns = root.Name.Namespace;
            if (root.Name.LocalName != "RIF")
            {
                details.AppendLine("Not a RIF document");
                return null;
            }

            DataSet ds = new DataSet();
            DataTable dtDocInfo = ds.Tables.Add("dtDocInfo");
            dtDocInfo.Columns.Add("Title");
            dtDocInfo.Columns.Add("Value");
            // Only top-level elements without children become title/value rows; sections such as
            // SPEC-TYPES are skipped.
            foreach (XElement e in root.Elements().Where(e => !e.HasElements))
            {
                dtDocInfo.Rows.Add(e.Name.LocalName, text(e.Value));
            }

            DataTable dtSpecTypeValues = ds.Tables.Add("dtSpecTypeValues");
            dtSpecTypeValues.Columns.Add("attribIdentifier");
            dtSpecTypeValues.Columns.Add("attribLongName");
            DataTable dtSpecObjectTableList = ds.Tables.Add("dtSpecObjectTableList");
            dtSpecObjectTableList.Columns.Add("TableName");

            // a spec type's table joins the DataSet with its first object
            Dictionary<string, DataTable> specTypes = new Dictionary<string, DataTable>();
            foreach (XElement st in root.Elements(ns + "SPEC-TYPES").Elements(ns + "SPEC-TYPE"))
            {
                DataTable dt = new DataTable(refText(st, ns + "IDENTIFIER"));
                dt.Columns.Add("OBJECT_IDENTIFIER");
                dt.Columns.Add("OBJECT_TYPE");
                foreach (XElement ad in st.Elements(ns + "SPEC-ATTRIBUTES").Elements())
                {
                    DataColumn dc = dt.Columns.Add(refText(ad, ns + "IDENTIFIER"));
                    dtSpecTypeValues.Rows.Add(dc.ColumnName, (string)ad.Element(ns + "LONG-NAME"));
                }
                // A repeated type identifier replaces the earlier table.
                specTypes[dt.TableName] = dt;
            }

            // Maps enumeration identifiers to long names; duplicate identifiers make ToDictionary
            // throw, and this is outside the per-object try.
            Dictionary<string, string> enumNames = root.Elements(ns + "DATATYPES").Descendants(ns + "ENUM-VALUE")
                .ToDictionary(e => refText(e, ns + "IDENTIFIER"), e => (string)e.Element(ns + "LONG-NAME"));

            foreach (XElement so in root.Elements(ns + "SPEC-OBJECTS").Elements(ns + "SPEC-OBJECT"))
            {
                string id = refText(so, ns + "IDENTIFIER");
                string type = refText(so, ns + "TYPE");
                try
                {
                    // An unknown TYPE throws KeyNotFoundException, which the catch below counts as
                    // an error for this object.
                    DataTable dt = specTypes[type];
                    DataRow row = dt.NewRow();
                    row["OBJECT_IDENTIFIER"] = id;
                    row["OBJECT_TYPE"] = type;
                    foreach (XElement av in so.Elements(ns + "VALUES").Elements())
                    {
                        string definition = refText(av, ns + "DEFINITION");
                        XElement content = av.Element(ns + "XHTML-CONTENT");
                        XElement values = av.Element(ns + "VALUES");
                        if (!dt.Columns.Contains(definition))
                        {
                            throw new Exception("attribute " + definition + " is not defined by " + type);
                        }
                        else if (content != null)
                        {
                            row[definition] = readXhtml(content, fileName, downloadPath, extractObjects, asHtml);
                        }
                        else if (values != null)
                        {
                            // References are trimmed and joined with ", ", so two refs resolve to
                            // e.g. "Low, High"; an unknown ref with resolveEnumerations throws and
                            // fails the whole object.
                            row[definition] = text(String.Join(", ", values.Elements(ns + "ENUM-VALUE-REF")
                                .Select(r => resolveEnumerations ? enumNames[r.Value.Trim()] : r.Value.Trim())));
                        }
                        else
                        {
                            row[definition] = text((string)av.Element(ns + "THE-VALUE"));
                        }
                    }
                    // Every throw happens before this point, so a type whose objects all fail
                    // never gets a table or a list entry.
                    if (dt.DataSet == null)
                    {
                        ds.Tables.Add(dt);
                        dtSpecObjectTableList.Rows.Add(dt.TableName);
                    }
                    dt.Rows.Add(row);
                    requirementSuccessCount++;
                }
                catch (Exception ex)
                {
                    requirementErrorCount++;
                    details.AppendLine("SPEC-OBJECT " + id + " (" + type + "): " + ex.Message);
                    if (stopOnError)
                    {
                        // The messages collected so far stay available through
                        // getTransactionDetails.
                        return null;
                    }
                }
            }
            return ds;
        }

        private static string refText(XElement e, XName name)
        {
            // A missing child yields "" rather than null.
            return ((string)e.Element(name) ?? "").Trim();
        }

        // the XHTML without namespaces, its objects copied into downloadPath
        private static string readXhtml(XElement content, string fileName, string downloadPath, bool extractObjects, bool asHtml)
        {
            // Works on a copy so the loaded document keeps its namespaces.
            XElement copy = new XElement(content);
            foreach (XElement e in copy.DescendantsAndSelf())
            {
                // Dropping namespaces and their declarations makes the output plain tags such as
                // <div> instead of prefixed or xmlns-bearing ones.
                e.Name = e.Name.LocalName;
                e.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
                XAttribute data = e.Attribute("data");
                if (extractObjects && data != null)
                {
                    string name = Path.GetFileName(data.Value);
                    // The data path is taken relative to the RIF file's folder, and an existing
                    // copy is overwritten.
                    File.Copy(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(fileName)), data.Value), Path.Combine(downloadPath, name), true);
                    // The reference becomes the download folder's last name plus the file name,
                    // e.g. ".../objects" and "img/pic.png" give "objects/pic.png".
                    data.Value = Path.GetFileName(downloadPath) + "/" + name;
                }
            }
            // HTML output is the inner markup without the XHTML-CONTENT wrapper; otherwise only
            // the concatenated text is kept.
            return asHtml ? String.Concat(copy.Nodes().Select(n => n.ToString(SaveOptions.DisableFormatting))) : copy.Value;
        }
    }
}
