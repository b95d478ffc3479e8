/*
 * Holds a member filter's type and function type, plus string settings for time functions in
 * FunctionTime. HierarchyInfo.filter carries one of these, filled from chart JSON.
 */
namespace BLL.Process
{
    public class MemberFilter
    {
        public string type { get; set; }
        public FunctionTime funcTime { get; set; }

        public string funcType { get; set; }

        public class FunctionTime
        {
            public string variableDefaultFunction { get; set; }
            public string functionDateFormat { get; set; }
            public string functionUnitAgo { get; set; }
            public string functionUnitAgoTwo { get; set; }
            public string functionUnitAgoOffset { get; set; }
            public string functionUnitAgoTwoOffset { get; set; }
        }
    }
}
