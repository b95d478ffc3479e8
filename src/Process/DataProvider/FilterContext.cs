/*
 * Plain data holders with no logic. FilterContext carries a chart id, a user name and route
 * information. FilterException pairs filter exception settings with chart properties.
 */
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using BLL.Log;

namespace  BLL.Process.DataProvider
{
    public class FilterContext
    {
        public int chartId { get; set; }
        public string username { get; set; }
        public LogManager.RouteInfo oruteInfo { get; set; }
    }
    public class FilterException
    {
       public filterExceptionProp filterException { get; set; }
        public ChartProps chartProp { get; set; }
       

        public class filterExceptionProp
        {
            /// <summary>
            /// Nullable, so an absent setting stays null rather than reading as false.
            /// </summary>
            public bool? disableFilter { get; set; }
            public List<string> allFields { get; set; }
            public List<HierarchyInfo> fields { get; set; }

        }
    }
}
