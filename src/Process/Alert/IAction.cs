/*
 * Contract that runs an alert action over the alert's valid rows and chart and returns an
 * AlertResultModel.
 */
using BLL.Log;
using EDMs;
using System.Collections.Generic;

namespace BLL.Process.Alert
{
    public interface IAction
    {
        AlertResultModel Act(AlertInfo alert, List<AlertResultRow> ValidIfRows, tbl_Charts chart, string format, List<string> filters, List<string> lastRefreshes, bool isPreview = false, List<security_Users> users = null, LogManager.RouteInfo routeInfo = null);
    }
}
