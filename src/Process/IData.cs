/*
 * Contract for chart data: SetChartInfo and SetGlobalFilters supply the chart and filters,
 * getResult returns filtered results as text, and GetChart and GetHierarchyByMembername fetch a
 * chart by id or a hierarchy by name.
 */
using BLL.Log;
using BLL.Security;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BLL.Process
{
    public interface IData
    {
        List<UsersProperty> FinalWhereList { get; set; }

        Task<string> getResult(Stack<KeyValue> FilterStack, List<UsersProperty> userVariable, LogManager.RouteInfo routeInfo, ChartDataModel dataModel);
        void SetChartInfo(ChartInfo mChartInfo, CancellationToken cancellationToken);
        void SetGlobalFilters(List<UsersProperty> list);
        Task<string> GetChart(int Id, string Username, LogManager.RouteInfo routeInfo);
        string GetHierarchyByMembername(string Uniquename, LogManager.RouteInfo routeInfo);
    }
}
