/*
 * Tests the login-prevention rules (date window, time window, IP block and port) by calling their
 * internal checkAll through reflection. It also covers SMS gateway settings read from config and
 * theme JSON round trips. Date windows are built as Persian-calendar strings relative to today.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Threading;
using BLL.Log;
using BLL.Process;
using Xunit;
using Rules = BLL.Process.GeneralSetting.PreventLoginRules;

namespace BLL.Tests
{
    public class SettingsTests
    {
        // checkAll is internal; Users.checkRules calls it after reading the rules from the app DB.
        static bool CheckAll(Rules rule, string ip = "127.0.0.1", int port = 8080) =>
            (bool)typeof(Rules).GetMethod("checkAll", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(rule, new object[] { null, 1, "u1", new LogManager.RouteInfo { ip = ip, port = port } });

        /// <summary>
        /// Formats a date as Persian year/month/day without zero padding.
        /// </summary>
        static string Persian(DateTime d)
        {
            var pc = new PersianCalendar();
            return $"{pc.GetYear(d)}/{pc.GetMonth(d)}/{pc.GetDayOfMonth(d)}";
        }

        /// <summary>
        /// A window that starts today includes today; windows wholly in the future or the past
        /// refuse. ToString contains the checked text exactly when login is refused.
        /// </summary>
        [Theory]
        [InlineData(0, 1, true)]
        [InlineData(1, 2, false)]
        [InlineData(-2, -1, false)]
        public void DateWindowAllowsLoginOnlyBetweenItsPersianDates(int fromDays, int toDays, bool allowed)
        {
            var rule = new Rules { date = new Rules.Range { from = Persian(DateTime.Today.AddDays(fromDays)), to = Persian(DateTime.Today.AddDays(toDays)) } };
            Assert.Equal(allowed, CheckAll(rule));
            Assert.Equal(allowed, !rule.ToString().Contains("تاریخ"));
        }

        /// <summary>
        /// The wait before the first check keeps the current time inside 00:00..23:59. The reversed
        /// window 23:59..00:00 refuses instead of wrapping past midnight, and ToString shows the
        /// start time with seconds.
        /// </summary>
        [Fact]
        public void TimeWindowAllowsLoginOnlyInsideItsHours()
        {
            while (DateTime.Now.TimeOfDay >= new TimeSpan(23, 59, 0)) Thread.Sleep(1000);
            Assert.True(CheckAll(new Rules { time = new Rules.Range { from = "00:00", to = "23:59" } }));
            var rule = new Rules { time = new Rules.Range { from = "23:59", to = "00:00" } };
            Assert.False(CheckAll(rule));
            Assert.Contains("ساعت 23:59:00", rule.ToString());
        }

        [Theory]
        [InlineData("127.0.0.5/32", "127.0.0.5", true)]
        [InlineData("127.0.0.5/32", "127.0.0.6", false)]
        [InlineData("127.0.0.5", "127.0.0.5", false)]
        [InlineData("127.0.0.0/24", "127.0.0.200", true)]
        [InlineData("127.0.0.0/24", "127.0.1.1", false)]
        [InlineData("127.0.0.0/24", "::1", false)]
        public void IpRuleAllowsOnlyAddressesInsideItsCidrBlock(string ruleIp, string clientIp, bool allowed)
        {
            Assert.Equal(allowed, CheckAll(new Rules { ip = ruleIp }, clientIp));
        }

        /// <summary>
        /// Port 0 allows any client port; otherwise the client port must equal the rule's port.
        /// </summary>
        [Theory]
        [InlineData(0, 80, true)]
        [InlineData(8443, 8443, true)]
        [InlineData(8443, 80, false)]
        public void PortRuleAllowsOnlyItsClientPort(int rulePort, int clientPort, bool allowed)
        {
            Assert.Equal(allowed, CheckAll(new Rules { port = rulePort }, port: clientPort));
        }

        [Fact]
        public void SmsGatewaySettingsComeFromAppConfigWithDefaults()
        {
            // These values are read from the test run's app config.
            var info = GeneralSetting.SmsInfo.GetFormWebConfig();
            Assert.Equal("http://127.0.0.1:18932/sms", info.url);
            Assert.Equal(0, info.method);
            Assert.Equal(new[] { "[", "]", ";" }, new[] { info.contactJoinBefore, info.contactJoinAfter, info.contactJoinSeparator });
            Assert.Equal("json", info.dataType);
            Assert.Contains(info.headers, h => h.key == "Content-Type" && h.value == "application/x-www-form-urlencoded");
        }

        [Fact]
        public void ThemeRoundTripsThroughJson()
        {
            // Encode writes null members explicitly, as permissions shows. Decode restores the set
            // fields and leaves extraCss null.
            var json = new ThemeModel { name = "t1", logoId = 4, menuColor = "#fff" }.Encode();
            Assert.Contains("\"permissions\":null", json);
            var theme = ThemeModel.Decode(json);
            Assert.Equal(new object[] { "t1", 4, "#fff", null }, new object[] { theme.name, theme.logoId, theme.menuColor, theme.extraCss });
        }
    }
}
