/*
 * JSON-backed extra schema data listing columns, each with a systemType flag of 0 for normal or 1
 * for datetime; Get reads it and Encode writes it back.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BLL.Process
{
    public class SchemaExtraModel
    {
        public List<ColumnInfo> columns { get; set; }

        public class ColumnInfo
        {
            public const int systemType_Normal = 0;
            public const int systemType_Datetime = 1;

            public string columnName { get; set; }
            public int systemType { get; set; }
        }

        /// <summary>
        /// Null or empty detail gives an empty model, and parsed JSON without columns also gets an
        /// empty list, so callers can enumerate columns without a null check.
        /// </summary>
        public static SchemaExtraModel Get(string detail)
        {
            var m = new SchemaExtraModel();
            if (!string.IsNullOrEmpty(detail))
            {
                m = JsonConvert.DeserializeObject<SchemaExtraModel>(detail);    
            }
            if (m.columns == null)
            {
                m.columns = new List<ColumnInfo>();    
            }

            return m;
        }

        public string Encode()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
