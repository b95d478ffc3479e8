/*
 * Turns JSON text into flat DataTables by converting it to XML with Json.NET and passing that XML
 * to xmlParser.Parse, which flattens the nested elements into one table of string columns.
 * ParseArray then retypes that table. WalkNode fills a name-to-type map from the JSON's scalar
 * values, and ParseArray copies the table, parsing each cell's text into its column's mapped type.
 * getTypes and ArrayConvertor are further recursive walkers over the same JToken tree.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BLL.WebResource.Parser
{
    public class jsonParser
    {
        public static DataTable Parse(string jsonString)
        {
            if (string.IsNullOrEmpty(jsonString))
                return null;
            // JObject.Parse requires a JSON object at the top level; a top-level array makes it
            // throw, and ParseArray handles that case instead.
            JObject jo = JObject.Parse(jsonString);

            // With exactly one property, that property becomes the XML root itself. Otherwise the
            // properties are wrapped in a root element. For example, {"a":1,"b":2} becomes
            // <root><a>1</a><b>2</b></root>.
            XDocument xml1 = XDocument.Parse(JsonConvert.DeserializeXmlNode(jsonString, jo.Count == 1 ? null : "root").OuterXml);


            return xmlParser.Parse(xml1.ToString());
        }

        public static DataTable ParseArray(string jsonString, string objectName = "root",
            Dictionary<string, Type> types = null)
        {
            if (string.IsNullOrEmpty(jsonString))
                return null;
            if (types == null)
                types = new Dictionary<string, Type>();
            // Gives the array a property name so it can be turned into XML: "[{"a":1},{"a":2}]"
            // becomes "{rt:[...]}", and each element becomes an <rt> element under the objectName
            // root. Json.NET accepts the unquoted key.
            jsonString = "{rt:" + jsonString + "}";
            var object1 = JsonConvert.DeserializeObject(jsonString);
            var jsonObject = JObject.Parse(jsonString);
            
            var xml1 = JsonConvert.DeserializeXNode(Regex.Replace(jsonObject.ToString(Newtonsoft.Json.Formatting.None), @"(?<!\\)((?:\\\\)*)\\u", @"$1\\u"), objectName, false);


            DataTable dataTable = xmlParser.Parse(xml1.ToString());
            DataSet ds = new DataSet();
            ds.ReadXml(new XmlNodeReader(JsonConvert.DeserializeXmlNode("{ rootNode:" + jsonString + "}")));
            // WalkNode only adds names that are missing from the map, so any types the caller
            // passed in take precedence over types inferred from the data.
            WalkNode(jsonObject, types);
            var Result = new DataTable();
            for (int i = 0; i < dataTable.Columns.Count; i++)
            {
                var dc = dataTable.Columns[i];
                var tp = typeof(string);
                // Types are keyed by bare property name, so a column that xmlParser renamed to
                // table-column form, or one whose values were never scalar, finds no entry and
                // stays string.
                if (types.ContainsKey(dc.ColumnName))
                {
                    tp = types[dc.ColumnName];
                }

                Result.Columns.Add(dc.ColumnName, tp);
            }

            for (int i = 0; i < dataTable.Rows.Count; i++)
            {
                var row = Result.NewRow();
                var drRow = dataTable.Rows[i];
                for (int ii = 0; ii < Result.Columns.Count; ii++)
                {
                    // Result was built column by column in dataTable's order, so index ii points
                    // to the same column in both tables. A DBNull cell yields "", which fails
                    // every TryParse and becomes 0 or false.
                    var value = drRow[ii].ToString();
                    var tp = Result.Columns[ii].DataType;

                    if (tp == typeof(long))
                    {
                        long result = 0;
                        // A failed parse leaves the default: "3.5" in a long column becomes 0.
                        // long.TryParse uses the current culture, while the double branch uses the
                        // invariant culture with thousands separators, so "1,234.5" becomes
                        // 1234.5.
                        long.TryParse(value, out result);
                        row[ii] = result;
                    }
                    else if (tp == typeof(double))
                    {
                        double result = 0;
                        double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result);
                        row[ii] = result;
                    }
                    else if (tp == typeof(bool))
                    {
                        bool result = false;
                        bool.TryParse(value, out result);
                        row[ii] = result;
                    }
                    else
                    {
                        row[ii] = value;
                    }
                }

                Result.Rows.Add(row);
            }


            return Result;
        }

        /// <summary>
        /// Recurses depth-first through objects and arrays, visiting a property's value before
        /// typing the property itself. Each name keeps the type of its first Integer, Float, String
        /// or Boolean value in document order; null, object and array values add nothing. Passing a
        /// null map with an object node makes ContainsKey throw.
        /// </summary>
        private static void WalkNode(JToken node, Dictionary<string, Type> types = null)
        {
            if (node.Type == JTokenType.Object)
            {
                foreach (JProperty child in node.Children<JProperty>().ToList())
                {
                    WalkNode(child.Value, types);
                    if (!types.ContainsKey(child.Name))
                    {
                        if (child.Value?.Type == JTokenType.Integer)
                        {
                            types.Add(child.Name, typeof(long));
                        }

                        if (child.Value?.Type == JTokenType.Float)
                        {
                            types.Add(child.Name, typeof(double));
                        }

                        if (child.Value?.Type == JTokenType.String)
                        {
                            types.Add(child.Name, typeof(string));
                        }

                        if (child.Value?.Type == JTokenType.Boolean)
                        {
                            types.Add(child.Name, typeof(bool));
                        }
                    }
                }
            }
            else if (node.Type == JTokenType.Array)
            {
                foreach (JToken child in node.Children())
                {
                    WalkNode(child, types);
                }
            }
        }


        /// <summary>
        /// Similar walker that goes through JProperty tokens. For an array value it inspects only
        /// the first element, and a null map makes it return at once. Each name is added only once,
        /// with the type of its first scalar value.
        /// </summary>
        private static void getTypes(JToken m, Dictionary<string, Type> types)
        {
            if (types == null)
                return;
            if (m.Type == JTokenType.Object)
            {
                m.Children().ToList().ForEach(o => { getTypes(o, types); });
            }
            else if (m.Type == JTokenType.Property)
            {
                JProperty jp = (JProperty)m;
                if (jp.Value.Type == JTokenType.Array)
                {
                    var array = (JArray)jp.Value;
                    if (array == null || array.Count == 0)
                        return;
                    var first = array[0];
                    if (first.Type == JTokenType.Object)
                    {
                        first.Children().ToList().ForEach(o => { getTypes(o, types); });
                    }
                    else
                    {
                        getTypes(first, types);
                    }
                    
                }

                if (jp.Value.Type == JTokenType.Object)
                {
                    getTypes(jp.Value, types);
                }

                if (jp.Value.Type == JTokenType.Integer && !types.ContainsKey(jp.Name))
                {
                    types.Add(jp.Name, typeof(long));
                }

                if (jp.Value.Type == JTokenType.Float && !types.ContainsKey(jp.Name))
                {
                    types.Add(jp.Name, typeof(double));
                }

                if (jp.Value.Type == JTokenType.String && !types.ContainsKey(jp.Name))
                {
                    types.Add(jp.Name, typeof(string));
                }

                if (jp.Value.Type == JTokenType.Boolean && !types.ContainsKey(jp.Name))
                {
                    types.Add(jp.Name, typeof(bool));
                }
            }
        }

        /// <summary>
        /// Recurses through nested object properties. For an array value, it recurses into the
        /// properties of each object element, then rebuilds the property's value as a JObject
        /// holding the elements under the key "index".
        /// </summary>
        static void ArrayConvertor(JProperty prop)
        {
            switch (prop.Value.Type)
            {
                case JTokenType.Object:


                    foreach (var item in ((JObject)prop.Value).Properties())
                    {
                        ArrayConvertor(item);
                    }

                    break;

                case JTokenType.Array:


                    var convert = prop.Value.ToArray();
                    var i = 0;
                    JObject o = new JObject();
                    foreach (var item in convert)
                    {
                        if (item.Type == JTokenType.Object)
                        {
                            foreach (var inItem in ((JObject)item).Properties())
                            {
                                ArrayConvertor(inItem);
                            }
                        }

                        o.Add("index", item);
                        i++;
                    }

                    prop.Value = JToken.FromObject(o);

                    break;
            }
        }
    }
}
