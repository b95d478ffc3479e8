/*
 * Describes a table query: page and limit with validity and no-limit flags, a distinct flag, and
 * lists of sort and filter entries.
 */
using System.Collections.Generic;

namespace BLL.Process
{
    public class TableInfo
    {
        public int Page { get; set; }
        public bool IsPageValid { get; set; }
        public int Limit { get; set; }
        public bool ForceNoLimit { get; set; }
        public bool useDistinct { get; set; }
        public List<OrderInfo> Order { set; get; }
        public List<FilterInfo> Filter { set; get; }

        public TableInfo() { }

        /// <summary>
        /// Each entry gives an Index and a DescType taken from these TYPE_ constants: none,
        /// descending or ascending.
        /// </summary>
        public class OrderInfo {
            public const int TYPE_NONE = 0;
            public const int TYPE_DESCEND = 1;
            public const int TYPE_ASCEND = 2;

            public OrderInfo() { }

            public OrderInfo(int i, int DescType) {
                Index = i;
                this.DescType = DescType;
            }

            public int Index { get; set; }
            public int DescType { set; get; }
        }
        /// <summary>
        /// FilterType takes one of these TYPE_ codes; not-contain is 6 instead of following
        /// contain. FilterParameter carries the operand as text.
        /// </summary>
        public class FilterInfo {
            public const int TYPE_CONTAIN = 1;
            public const int TYPE_NOT_CONTAIN = 6;
            public const int TYPE_EQUAL = 2;
            public const int TYPE_GREATER = 3;
            public const int TYPE_LESS = 4;
            public const int TYPE_BETWEEN = 5;

            public FilterInfo() { }
            public FilterInfo(int i, int type) {
                Index = i;
                FilterType = type;
            }

            public int Index { get; set; }
            public int FilterType { set; get; }
            public string FilterParameter { get; set; }
        }
    }

}
