/*
 * Two plain string-pair classes that differ only in property casing, so Newtonsoft.Json writes
 * key/value for one and Key/Value for the other.
 */
namespace BLL.Process
{
    public class KeyValue
    {
        public KeyValue() { }
        public KeyValue(string k, string v)
        {
            key = k;
            value = v;
        }
        public string key { get; set; }
        public string value { get; set; }
        /// <summary>
        /// Joins the two parts as "key=value". A null side is left empty, so a null key gives "=v".
        /// </summary>
        public override string ToString()
        {
            return key + "=" + value;
        }
    }
    public class KeyValueUpper
    {
        public KeyValueUpper() { }
        public KeyValueUpper(string k, string v)
        {
            Key = k;
            Value = v;
        }
        public string Key { get; set; }
        public string Value { get; set; }
        public override string ToString()
        {
            return Key + "=" + Value;
        }
    }
}
