/*
 * Holds a chart's computed data for alert processing: the dimension matrix, the current dimension
 * names, series values with labels, applied filters, the command text, headers and a non-pivoted
 * matrix.
 */
using BLL.Process.DataProvider;
using BLL.Security;
using System.Collections.Generic;

namespace BLL.Process.Alert
{
    public class ChartResult
    {
        /// <summary>
        /// Series values stored as nested string lists, alongside their labels.
        /// </summary>
        public class SeriesInfoResult
        {
            public List<List<string>> data { get; set; }
            public List<string> labels { get; set; }
        }

        public bool result { get; set; }
        public List<DimensionInfo> matrix { get; set; }
        public List<string> CurrentDimName { get; set; }
        public SeriesInfoResult series { get; set; }
        public List<UsersProperty> FinalWhereList { get; set; }
        public Dictionary<string, object> org { get; set; }
        public string command { get; set; }
        public List<string> headers { get; set; }
        public List<string> seriesLablesCaptions { get; set; }
        public List<List<string>> nonPivotMatrix { get; set; }
    }
}
