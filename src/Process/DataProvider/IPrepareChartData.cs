/*
 * Contract that asynchronously returns chart data as a string for a user and table, applying a
 * filter stack, global filters and user variables, plus schema and setTop.
 */
using BLL.Log;
using BLL.Security;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace BLL.Process.DataProvider
{
    interface IPrepareChartData
{
    List<UsersProperty> FinalWhereList { get; set; }

    Task<string> getData(string Username, TableInfo TableInfo, ResultRow[] resultRows, Stack<KeyValue> FilterStack, List<UsersProperty> globalFilter, List<UsersProperty> userVariable, LogManager.RouteInfo routeInfo, ChartDataModel dataModel);
    DataTable GetSchema();
    void setTop(int top);
}
}
