/*
 * Tests of the alert text, the event notification text and SMS sending. Serve stands up an
 * HttpListener on loopback that answers one request, so a test can inspect the HTTP call a sender
 * makes. The text tests set the thread culture to invariant, so number formatting always uses ','
 * and '.'.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BLL.Process;
using BLL.Process.Alert;
using BLL.Process.NotificationMnagaer;
using EDMs;
using Xunit;

namespace BLL.Tests
{
    public class AlertTests
    {
        /// <summary>Answers one request on 127.0.0.1 (url) and hands back its method, headers and body.</summary>
        internal static HttpListener Serve(out string url, out Task<HttpListenerRequest> request, out Task<string> body, int port = 0)
        {
            // Port 0 lets the OS pick a free port, and the probe listener stops at once so
            // HttpListener can bind that port.
            if (port == 0) { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); }
            var server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            // The body task is completed before the reply is written, so it is already done when
            // the request task finishes.
            var read = new TaskCompletionSource<string>();
            body = read.Task;
            request = Task.Run(() =>
            {
                var ctx = server.GetContext();
                read.SetResult(new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd());
                var ok = Encoding.UTF8.GetBytes("OK");
                ctx.Response.ContentLength64 = ok.Length;
                // With KeepAlive off, the connection closes after the single reply.
                ctx.Response.KeepAlive = false;
                ctx.Response.OutputStream.Write(ok, 0, ok.Length);
                ctx.Response.Close();
                return ctx.Request;
            });
            // The url ends in /send, but the SMS test reads its address from App.config and
            // discards this one.
            url = $"http://127.0.0.1:{port}/send";
            return server;
        }

        /// <summary>
        /// One result row: the first series has the ",.2f" format and the second none, and its
        /// "n/a" value is not numeric.
        /// </summary>
        static List<AlertResultRow> Rows() => new List<AlertResultRow> { new AlertResultRow
        {
            Name = new List<string> { "Tehran" },
            Labels = new List<string> { "Sales", "Cost" },
            Data = new List<string> { "1234.5", "n/a" },
            props = new List<SeriesSettings> { new SeriesSettings { formatString = ",.2f" }, new SeriesSettings() }
        } };

        [Fact]
        public void AlertMessageTextIsBuiltFromTheFormatAndTheChart()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                // An empty format gives the name, "::", then label: value pairs joined by ", ";
                // with ",.2f", 1234.5 becomes 1,234.50.
                Assert.Equal("Tehran :: Sales: 1,234.50, Cost: n/a", Rows()[0].ToString(""));
                var thousandsOnly = new AlertResultRow { Name = new List<string> { "Tehran" }, Labels = new List<string> { "Sales" }, Data = new List<string> { "1234.5" }, props = new List<SeriesSettings> { new SeriesSettings { formatString = "," } } };
                // A bare "," groups thousands with no decimals, so 1234.5 rounds to 1,235.
                Assert.Equal("Tehran :: Sales: 1,235", thousandsOnly.ToString(""));
                var format = "[@{k:0:3} -> ][ | ][@{m} = @{n}]";
                // From the expected text: @{k:0:3} takes three characters of the name from index 0
                // ("Teh"), the middle bracket separates series, and @{m} and @{n} are each label
                // and value.
                Assert.Equal("Teh -> Sales = 1,234.50 | Cost = n/a", Rows()[0].ToString(format));
                Assert.Equal("Sales بزرگتر باشد از 100", new AlertIfRow { firstField = "Sales", operand = 3, secondFieldIsText = true, secondFieldInput = "100" }.ToString());

                var chart = new tbl_Charts { Name = "Daily sales" };
                // The SMS text joins the title, the chart name, the alert text and each condition
                // line with "\n".
                var sms = SendSms.prepareContent(new AlertInfo { title = "Alert" }, Rows(), chart, format, new List<string> { "year = 1402" }, null);
                Assert.Equal("Alert\nDaily sales\nTeh -> Sales = 1,234.50 | Cost = n/a\nyear = 1402", sms);
                // With showDatasourceTime, the time line comes after the chart name, and the empty
                // format falls back to the default text.
                sms = SendSms.prepareContent(new AlertInfo { title = "Alert", showDatasourceTime = true }, Rows(), chart, "", null, new List<string> { "updated 10:00" });
                Assert.Equal("Alert\nDaily sales\nupdated 10:00\nTehran :: Sales: 1,234.50, Cost: n/a\n", sms);
                // The mail body fills @{name} with the chart name and @{content} with the
                // formatted alert text.
                var mail = new SendEmail().Act(new AlertInfo { title = "Alert", body = "@{name}: @{content}" }, Rows(), chart, format, null, new List<string>(), true);
                Assert.Contains("Daily sales: Teh -> Sales = 1,234.50 | Cost = n/a", mail.content);
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public void EventNotificationTextNamesTheEventAndTheObject()
        {
            // Init gives the chart message its event type, and the message is then read for SMS;
            // the content names the chart.
            var chart = new NotificationEventManager.GetChartMessage(new tbl_Charts { Name = "Sales" });
            chart.Init(NotificationEventManager.TYPE_CHART_INACTIVE);
            var message = chart.GetMessage(NotificationEventManager.ALERT_TYPE_SMS);
            Assert.Equal("غیر فعال شدن نمودار", message.title);
            Assert.Equal("نمودار Sales غیر فعال شد", message.content);
            Assert.Equal("نقش Admins تغییر کرده است", new NotificationEventManager.GetRoleMessage(new security_Roles { RoleName = "Admins" }).GetMessage(NotificationEventManager.ALERT_TYPE_EMAIL).content);
        }

        [Fact]
        public void SmsGoesToTheConfiguredGatewayWithNonEmptyContactsJoinedByThePattern()
        {
            // App.config: SmsUrl on port 18932, SmsMethod post, SmsData {"to":"@(contacts)","text":"@(body)"}, pattern [|]|;
            using (Serve(out _, out var request, out var body, 18932))
            {
                // The log entry written after sending needs the application database, which is not here.
                Record.Exception(() => SmsUtils.SendSms(new List<string> { "09120000000", "", "09130000000" }, "hi there"));
                Assert.True(request.Wait(10000));
                Assert.Equal("POST", request.Result.HttpMethod);
                Assert.Equal("/sms", request.Result.Url.AbsolutePath);
                // The empty contact is dropped, each other contact is wrapped in brackets and
                // joined by ';', and both placeholders of the JSON template are filled.
                Assert.Equal("{\"to\":\"[09120000000];[09130000000]\",\"text\":\"hi there\"}", body.Result);
            }
            // The first listener has been disposed by now, so the fixed port is free again.
            using (Serve(out _, out var request, out var body, 18932))
            {
                Record.Exception(() => SmsUtils.SendSms(new List<string> { "09120000000" }, "say \"hi\""));
                Assert.True(request.Wait(10000));
                // Quotes in the text are escaped as \" so the JSON body stays valid.
                Assert.Equal("{\"to\":\"[09120000000]\",\"text\":\"say \\\"hi\\\"\"}", body.Result);
            }
        }
    }
}
