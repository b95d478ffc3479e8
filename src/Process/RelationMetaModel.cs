/*
 * Data shape for a relation between the ids left and right. It has include flags, numeric
 * cardinality, direction and whereMethod codes, and a list of conditions.
 */
using System.Collections.Generic;

namespace BLL.Process
{
    public class RelationMetaModel
    {
        public int id { get; set; }
        public string name { get; set; }
        public int left { get; set; }
        public int right { get; set; }
        public bool includeLeft { get; set; }
        public bool includeRight { get; set; }
        public int cardinality { get; set; }
        public int direction { get; set; }
        public int? packageId { get; set; }
        public bool isActive { get; set; }
        public int whereMethod { get; set; }
        /// <summary>
        /// The property has no initializer, so it stays null unless set.
        /// </summary>
        public List<Condition> conditions { get; set; }

        /// <summary>
        /// A condition joins its two items with the op string. Each item carries a text flag, a
        /// formula and a column name.
        /// </summary>
        public class Condition
        {
            public ConditionItem left { get; set; }
            public ConditionItem right { get; set; }
            public string op { get; set; }
        }

        public class ConditionItem
        {
            public bool isText { get; set; }
            public string formula { get; set; }
            public string column { get; set; }
        }
    }
}
