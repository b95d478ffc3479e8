/*
 * Pairs a condition string with its list of parameter value arrays.
 */
using static BLL.Process.Filter;
using System.Collections.Generic;

namespace BLL.Process.DataProvider.TableForm
{
    public class Condition
    {
        public List<string[]> Parameters { get; set; }
        public string ConditionString { get; set; }
    }
}
