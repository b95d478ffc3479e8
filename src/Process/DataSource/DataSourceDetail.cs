/*
 * Holds a query and the ids of global variables it uses, and converts that to and from a JSON
 * string with JavaScriptSerializer.
 */
using System.Web.Script.Serialization;

namespace BLL.Process.DataSource
{
    public class DataSourceDetail {
        public string Query { get; set; }
        public System.Collections.Generic.List<long> GlobalVariableInQuery { get; set; }


        public static DataSourceDetail Decode(string detail)
        {
            // A null or empty string gives a default object instead of a deserialization error.
            if (string.IsNullOrEmpty(detail))
                return new DataSourceDetail();
            var dataSourceDetail = new JavaScriptSerializer()
                .Deserialize<DataSourceDetail>(detail);
            return dataSourceDetail;
        }
        public static string Encode(DataSourceDetail detail)
        {
            // Null gives an empty string, which Decode maps back to a default object.
            if (detail == null)
                return "";
            var s = new JavaScriptSerializer()
                        .Serialize(detail);
            return s;
        }

    }
}
