/*
 * Holds a data source's connection settings, query and fetch options, stored as a JSON string
 * through JavaScriptSerializer. Decode and the two Encode methods convert between that string and
 * this object. The nested IntervalFetchModel and FetchLoop values are serialized along with the
 * flat properties, so the whole configuration round-trips as one string.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace BLL.Process.DataSource
{
    public class DataSourceDetailNew {
        public string Host { get; set; }
        public string Database { get; set; }
        public int Port { get; set; }
        public int Authentication { get; set; }
        /// <summary>
        /// Nullable, so JSON without this field decodes to null rather than false.
        /// </summary>
        public bool? Disable { get; set; }
        public bool ColumnStoreIndex { get; set; }
        public string DisableMessage { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Query { get; set; }
        public int? IsolationLevel { get; set; }
        public int? CollationDefault { get; set; }
        public string schedulePartition { get; set; }


        /// <summary>
        /// برای اینکه بشه بعدا فیلتر داد
        /// </summary>
        public List<long> GlobalVariableInQuery { get; set; }
        public bool UseDotNetDataProvider { get; set; }

        public IntervalFetchModel intervalFetch { get; set; }
        public static DataSourceDetailNew Decode(string detail)
        {
            // A null or empty string yields a default object with every property unset, instead of
            // a deserialization error.
            if (string.IsNullOrEmpty(detail))
                return new DataSourceDetailNew();
            var dataSourceDetail = new JavaScriptSerializer()
                .Deserialize<DataSourceDetailNew>(detail);
            return dataSourceDetail;
        }
        public static string Encode(DataSourceDetailNew detail)
        {
            // Null yields an empty string, which Decode turns back into a default object.
            if (detail == null)
                return "";
            var s = new JavaScriptSerializer()
                        .Serialize(detail);
            return s;
        }
        public string Encode()
        {
            var s = new JavaScriptSerializer().Serialize(this);
            return s;
        }

        public string formAttachmentControlRelation { get; set; }
        public FetchLoop fetchLoop { get; set; }
    }

}
