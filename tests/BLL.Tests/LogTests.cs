/*
 * Tests log-settings decoding with defaults and limits, and client IP selection from server
 * variables.
 */
using System.Collections.Specialized;
using BLL.Log;
using Xunit;

namespace BLL.Tests
{
    public class LogTests
    {
        /// <summary>
        /// Null JSON gives action 3 and alertPeriod 15. A given action is kept, while alertPeriod
        /// is raised to 15 from 5 and lowered to 4320 from 5000.
        /// </summary>
        [Theory]
        [InlineData(null, 3, 15)]
        [InlineData("{\"action\":1,\"alertPeriod\":5}", 1, 15)]
        [InlineData("{\"alertPeriod\":5000}", 3, 4320)]
        public void LogSettingsDecodeWithDefaultsAndClampedAlertPeriod(string json, int action, int alertPeriod)
        {
            var model = BLL.Log.Log.Model.Decode(json);
            Assert.Equal(action, model.action);
            Assert.Equal(alertPeriod, model.alertPeriod);
        }

        [Fact]
        public void ClientIpPrefersRemoteAddressOverForwardedHeaders()
        {
            // X-Forwarded-For is used only while REMOTE_ADDR is absent, and a null collection
            // yields null.
            var vars = new NameValueCollection { { "HTTP_X_FORWARDED_FOR", "127.0.0.3" } };
            Assert.Equal("127.0.0.3", LogManager.getIp(vars));
            vars.Add("REMOTE_ADDR", "127.0.0.2");
            Assert.Equal("127.0.0.2", LogManager.getIp(vars));
            Assert.Null(LogManager.getIp(null));
        }
    }
}
