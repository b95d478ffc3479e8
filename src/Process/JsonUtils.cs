/*
 * Thin Newtonsoft.Json wrappers. Deserialize returns null for null or empty text instead of
 * throwing, and "5" read as int gives 5.
 */
using Newtonsoft.Json;
using System;

namespace BLL.Process
{
    public class JsonUtils
    {
        public static String getSerialize(object o)
        {
            return JsonConvert.SerializeObject(o);
        }
        public static T? Deserialize<T>(string i) where T : struct
        {
            if (string.IsNullOrEmpty(i))
                return null;
            return JsonConvert.DeserializeObject<T>(i);
        }
    }
}
