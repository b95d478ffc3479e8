/*
 * Holds one rule linking a Left and a Right value.
 */
using System.Collections.Generic;

namespace BLL.Process
{
    public class RuleItem<W>
    {
        public W Left { get; set; }
        public W Right { get; set; }
        public List<Conditions> Conditions { get; set; }
        public string JoinType { get; set; }
    }
}
