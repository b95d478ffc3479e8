/*
 * Stores one unread notification row per user id in the dashboard database, either as a chart
 * alert or as an ad-hoc message that may carry a color. Each method opens its own data context,
 * queues every row in memory and then writes them all with one SaveChanges call.
 */
using System;
using System.Collections.Generic;
using EDMs;
using Newtonsoft.Json;
using System.Web.Script.Serialization;
using RestSharp;

namespace BLL.Process.Alert
{
    public class NotificationManager
    {
        public static void notifyChartAlert(List<int> userIds,string title, int chartId, int menuId, string v)
        {
            using (var db = new DashboardAppDataEntities())
            {
                userIds.ForEach(id => {

                    tbl_Notifications n = new tbl_Notifications();
                    n.AlertTitle = title;
                    // Each row takes the local server time at the moment it is built, so rows in
                    // one batch may differ slightly.
                    n.DateTime = DateTime.Now;
                    n.ChartId = chartId;
                    n.MenuId = menuId;
                    n.Readed = false;
                    n.UserId = id;
                    n.Content = v;
                    n.Type = (int)tbl_Notifications.ReportActionTyep.ChartAlert;

                    db.tbl_Notifications.Add(n);
                });

                // One save for the whole batch; an empty id list adds nothing.
                db.SaveChanges();
            }
        }
        /// <summary>
        /// Same as the chart-alert method except the row is typed Ad_hoc and gets a Color, which
        /// stays null when none is given.
        /// </summary>
        public static void notify(List<int> userIds, string title, int chartId, int menuId, string v,string color=null)
        {
            using (var db = new DashboardAppDataEntities())
            {
                userIds.ForEach(id => {

                    tbl_Notifications n = new tbl_Notifications();
                    n.AlertTitle = title;
                    n.DateTime = DateTime.Now;
                    n.ChartId = chartId;
                    n.MenuId = menuId;
                    n.Readed = false;
                    n.UserId = id;
                    n.Content = v;
                    n.Color = color;
                    n.Type = (int)tbl_Notifications.ReportActionTyep.Ad_hoc;

                    db.tbl_Notifications.Add(n);
                });

                db.SaveChanges();
            }
        }

    }

}
