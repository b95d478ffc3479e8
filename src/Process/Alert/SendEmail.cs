/*
 * Builds an HTML email for an alert from a text template and sends it to the given users. The
 * template's placeholders are filled with the chart name, the last-refresh times, the matched rows
 * and the active filters. The result is then wrapped in a right-to-left styled layout. Any bytes
 * passed to setData beforehand go out as the attachment. In preview mode nothing is sent, and the
 * HTML is only returned.
 */
using EDMs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Web.Script.Serialization;
using BLL.Log;

namespace BLL.Process.Alert
{
    public class SendEmail : IAction
    {
        /// <summary>
        /// Holds the file set by setData; it must be set before Act for the email to include it,
        /// and otherwise stays null.
        /// </summary>
        public byte[] Attachment { get; private set; }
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


            JavaScriptSerializer j = new JavaScriptSerializer();
            var contactList = alert?.contactList;


            string title = alert.title;
            // Rows that are null give null strings, which string.Join writes as empty, so they
            // leave a bare line break.
            string contents = string.Join("<br />", ValidIfRows.Select(m => m?.ToString(format)).ToList());
            

            var f = "";

            if (filters != null && filters.Count > 0)
            {
                // A trailing newline follows the last filter, so filters ["A","B"] give "A\nB\n".
                f = string.Join("\n", filters) + "\n";
            }

            string lrs = string.Join("<br />", lastRefreshes);
        

            // The default template is written back into alert.body, so a later call with the same
            // AlertInfo reuses it as if it were user-defined.
            if (String.IsNullOrEmpty(alert.body))
            {
                alert.body = title + "\n@{name}";
                if (alert.showDatasourceTime)
                    alert.body += "\n@{update-time}";
                alert.body = alert.body + "\n@{content}\n@{filters}";
                    
            }


            string body = alert.body;
            body = body.Replace("@{update-time}", lrs);
            body = body.Replace("@{name}", chart.Name);
            // When data is sent as a file the matched rows are not inlined, and the @{content}
            // token is left in the text as written.
            if(!alert.sendDataAsFile)
            body = body.Replace("@{content}", contents);
            body = body.Replace("@{filters}", f);

            var EmailContent = @"
                                        <div style=""margin: 0;direction: rtl;font-size: 14px;text-align: justify;line-height: 1.7em;background-color: #fff; font-family:'Iran Sans','IranSans',Tahoma;"">
                                            <div style=""padding: 0;  margin: 15px;  background-color: #F9F9F9;  border: 1px solid silver;"">
                                                <div style=""background-color:#4184F3;font-size:22px; margin:0; font-weight:bold; color:#fff; text-align:center;padding:15px;"">
                                                    " + title + @"
                                                </div>
                                                <div style=""padding:15px;"">
                                                    " + body + @"
                                                    <br />
                                                    <br />
                                                    <br />
                                                    " + (CommonUtils.AppSettings.emailCopyright() ? @"<p style=""font-size:0.6em; color:#888""> ارسال توسط  <a href=""http://www.dashboard.example"">سامانه داشبورد نمونه</a></p>" : "") + @"
                                                </div>
                                            </div>
                                        </div>";

            if (!isPreview)
            {

                                // Only users with a non-empty Email receive the message; the chart
                                // name is passed along with the attachment.
                                EmailUtils.Send(
                                    users.Where(m=>!string.IsNullOrEmpty(m.Email)).Select(m=>m.Email).ToArray().ToList(),
                                    title,
                                    EmailContent, routeInfo, false, Attachment, chart.Name);
            }


            
            // Email sending gives no response text, so response is always empty here.
            return new AlertResultModel { content = EmailContent, response = "" };
        }

        public void setData(byte [] data)
        {
            this.Attachment = data;
        }
    }
}
