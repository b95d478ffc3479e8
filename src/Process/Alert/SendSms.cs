/*
 * Prepares and sends the SMS form of an alert. prepareContent fills the same placeholder template
 * as the email action, but it joins everything with plain newlines and normalizes the Persian
 * text. Act calls it first and then sends the text to the distinct mobile numbers of the given
 * users. In preview mode, or with no users, it only returns the prepared text.
 */
using EDMs;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo.Agent;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Web.Script.Serialization;
using DocumentFormat.OpenXml.Packaging;
using BLL.Log;

namespace BLL.Process.Alert
{
    public class SendSms : IAction
    {
        public AlertResultModel Act(AlertInfo alert,
            List<AlertResultRow> ValidIfRows,
            tbl_Charts chart,
            String format,
            List<string> filters,
            List<string> lastRefreshes,
            bool isPreview = false,
           List< security_Users> users = null,
            LogManager.RouteInfo routeInfo=null)
        {
            // Content is prepared even in preview so the caller can show exactly what would be
            // sent.
            var content = SendSms.prepareContent(alert, ValidIfRows, chart, format, filters,lastRefreshes,isPreview, routeInfo);
            var resp = "";
            // A null or empty user list skips sending, and resp stays empty.
            if (!isPreview && users != null && users.Count > 0)
            {
                // Duplicate mobile numbers are collapsed, so a number shared by two users gets one
                // message.
                resp = SmsUtils.SendSms(users
                    .Select(m => m.Mobile).Distinct().ToList(),
                    content,
                    routeInfo,
                    true
                    );

            }

            return new AlertResultModel { content = content , response = resp};

        }

        /// <summary>
        /// Static so the text can be produced without an instance; it changes alert.body when no
        /// template is set.
        /// </summary>
        public static string  prepareContent(AlertInfo alert,
            List<AlertResultRow> ValidIfRows,
            tbl_Charts chart,
            String format,
            List<string> filters,
            List<string> lastRefreshes,
            bool isPreview = false,
            LogManager.RouteInfo routeInfo=null)
        {

            JavaScriptSerializer j = new JavaScriptSerializer();

            string title = alert.title;

            string lrs = "";
            // Null or empty refresh lists give an empty string, so the @{update-time} token
            // disappears.
            if (lastRefreshes != null && lastRefreshes.Count > 0)
            {
                lrs = string.Join("\n", lastRefreshes);
            }
            // Rows are joined with newlines rather than the HTML breaks used for email.
            string contents = string.Join("\n", ValidIfRows.Select(m => m?.ToString(format)).ToList() );
         


            var f = "";

            if (filters != null && filters.Count > 0)
            {
               f = string.Join("\n", filters) ;
            }


            // When body is empty a default template is built and stored on the alert. It has the
            // title, the name token, the update-time token only if datasource time is shown, then
            // the content and filter tokens.
            if (String.IsNullOrEmpty(alert.body))
            {
                alert.body = title + "\n@{name}";
                if (alert.showDatasourceTime)
                    alert.body += "\n@{update-time}";
                alert.body = alert.body + "\n@{content}\n@{filters}";
            }
                
            string body = alert.body
                .Replace("@{update-time}", lrs)
                .Replace("@{name}", chart.Name)
                .Replace("@{content}", contents)
                .Replace("@{filters}", f);
          

            var smsParameters = ConfigurationManager.AppSettings["SmsParameters"] ?? null;

            // The filled text is passed through CommonUtils.NormilizePersian before being
            // returned.
            return CommonUtils.NormilizePersian(body);
        }

    }
}
