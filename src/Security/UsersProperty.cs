/*
 * Describes a user property filter: a key, a caption, a list of string values and a ValuesType
 * code taken from the TYPE_ constants. ToString turns it into display text, choosing the format by
 * that code. For TYPE_FUNCTION, ToString resolves the values through
 * GlobalVariable.GetValueFromFunction and blocks until the result arrives. SystemProperties is a
 * static list shared by all callers that holds one predefined "_username" entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EDMs;
using BLL.Process;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;
using BLL.Process.DataProvider.TableForm;

namespace BLL.Security
{
    public class UsersProperty
    {
        
       
        public string Key { get; set; }
        public string Caption { get; set; }

       public List<String> Value { get; set; }




        public int ValuesType { get; set; }
        public const int TYPE_STRING_LIST = 0;
        public const int TYPE_BETWEEN_NUMBER = 1;
        public const int TYPE_BETWEEN_STRING = 2;
        public const int TYPE_FUNCTION = 3;
        public const int TYPE_VALUE_OPERAND = 4;
        public const int TYPE_TEXT = 5;
        public const int TYPE_NUMERIC_FILTER = 6;
        public const int TYPE_KPI_CHANGE = 7;
        public const int TYPE_LOCAL_VARIABLE = 8;
        /// <summary>
        /// The two names map onto the existing codes 0 and 5.
        /// </summary>
        public enum valuesType { noData = TYPE_STRING_LIST, searchData = TYPE_TEXT }
        public string localVariableName { get; set; }

        public static List<UsersProperty> SystemProperties = new List<UsersProperty>
        {

            new BLL.Security.UsersProperty
            {
                Key = "_username"
            }
        };

        /// <summary>
        /// Value starts as an empty list, though the setter can still make it null, which ToString
        /// checks for.
        /// </summary>
        public UsersProperty()
        {
            this.Value = new List<String>();
        }

        public override string ToString()
        {
            switch (this.ValuesType)
            {
                // For example, Caption "City", Key "c" and Value ["A","B"] give "City-c-A, B".
                case TYPE_STRING_LIST:
                    if(Value!=null)
                        return this.Caption + "-" + this.Key + "-" + String.Join(", ", this.Value);
                    break;
                case TYPE_BETWEEN_STRING:

                    // Fewer than two values fall through to the empty string.
                    if (Value != null && Value.Count >= 2)
                        return this.Caption + "-" + this.Key + "-" + String.Format(" بین {0} و {1}", this.Value[0], this.Value[1]);
                    break;


                case TYPE_FUNCTION:
                    if (Value != null && Value.Count >= 1)
                    {
                        // Three values get "0" appended, which changes Value itself, so later
                        // calls see four values and add nothing more.
                        if (this.Value.Count == 3)
                            this.Value.Add("0");

                        // Wait blocks the calling thread until the function finishes, and a
                        // failure in the function is rethrown wrapped in an AggregateException.
                        Task<Condition> task = Task.Run(() => GlobalVariable.GetValueFromFunction(this,"","",null));
                        task.Wait();

                        // Only the element at index 1 of each returned parameter is kept.
                        List<String> array2 = task.Result.Parameters.Select(m => m[1]).ToList();

                        // No values give an empty string; one value reads as "equal to"; otherwise
                        // the first two values form a range.
                        if (array2.Count == 0)
                            break;
                        if (array2.Count == 1)
                            return this.Caption + " " + String.Format("برابر {0}", array2[0]);

                        return this.Caption + "-" + this.Key + "-" + String.Format(" از {0} تا {1}", array2[0], array2[1]);
                    }
                    break;
            }

            // Codes 1 and 4 through 8 always reach this point and yield an empty string.
            return "";
        }
    }

    /// <summary>
    /// Holds a key with a single string value and has no behaviour of its own.
    /// </summary>
    public class UsersProperty_OLD
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
