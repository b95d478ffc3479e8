/*
 * Checks how data sources become SQL Server tables and when they are due for refresh. One test
 * shapes a saved JSON file with a script and derives a create-table script from its schema.
 * Another reads the schema of a live MariaDB table and compares the generated script. The others
 * check SQL-to-model type names, the refresh rule, how an interval window fills a query, where
 * debug lines are written, the refusal of a calculated table and the script of an integrated
 * source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using BLL.Process;
using BLL.Process.DataSource;
using BLL.Process.OLAP;
using BLL.Security;
using BLL.WebResource;
using BLL.WebResource.Parser;
using EDMs;
using MySql.Data.MySqlClient;
using Xunit;

namespace BLL.Tests
{
    /// <summary>
    /// xUnit serialises only the classes that share this collection name, so any other class that
    /// sets StaticSettings.ServerRootPath must join it as well.
    /// </summary>
    [Collection("ServerRootPath")] // tests that set StaticSettings.ServerRootPath run one at a time
    public class DataSourceTests
    {
        [Fact]
        public void WebResultTypesGiveTheCreateTableScript()
        {
            // jsonPostProcess picks data.items out of the file before the rows are parsed under
            // the name root, with no column types given in advance.
            var json = WebAccessibleResource.execJavascript(new WebResourceDetail { jsonPostProcess = "return data.items;" }, File.ReadAllText("data/orders.json"));
            var schema = WebSchemaV2.getSchema_impl(jsonParser.ParseArray(json, "root", new Dictionary<string, Type>()));
            // Unlike the MySQL script below, this one creates the table only when OBJECT_ID finds
            // none and lists every column on one line. Every column is nullable, and text becomes
            // nvarchar(4000) with the Arabic_CI_AS collation.
            Assert.Equal("BEGIN TRANSACTION; IF OBJECT_ID('[dsc_o]', 'U') IS NULL \r\nCREATE TABLE [dbo].[dsc_o] \r\n(\r\n"
                + "[id] bigint   NULL, [customer] nvarchar(4000)  COLLATE Arabic_CI_AS   NULL, [total] float   NULL, [paid] bit   NULL, "
                + "[sku] nvarchar(4000)  COLLATE Arabic_CI_AS   NULL, [qty] bigint   NULL\r\n) COMMIT; ", Helper.GetCreateTableScriptV2(schema, "[dsc_o]"));
        }

        [Theory]
        [InlineData("nvarchar(50)", "String")]
        [InlineData("decimal(18,2)", "Double")]
        [InlineData("bigint", "Int64")]
        [InlineData("char", "String")]
        [InlineData("money", "Decimal")]
        [InlineData("bool", "Unknown")]
        public void SqlTypesMapToModelTypes(string sqlType, string daxType)
        {
            // The enum name is compared. decimal(18,2) gives Double while money gives Decimal, and
            // bool, which is not a SQL Server type name, falls to Unknown.
            Assert.Equal(daxType, OlapHelper.TypeMap(sqlType).ToString());
        }

        [Fact]
        public async Task MySqlSourceSchemaGivesTheSqlServerTable()
        {
            // .ci/run starts MariaDB and grants user bll (password bll) the database bll_test
            using (var con = new MySqlConnection("server=127.0.0.1;port=3306;database=bll_test;UID=bll;password=bll"))
            {
                con.Open();
                // The table is dropped and made again on each run, so it always has the five
                // columns below, whatever an earlier run left.
                new MySqlCommand("drop table if exists orders_src; create table orders_src (id int not null, customer varchar(40), total decimal(20,10), note text, created datetime)", con).ExecuteNonQuery();
            }
            var detail = new DataSourceDetailNew { Host = "127.0.0.1", Port = 3306, Database = "bll_test", Username = "bll", Password = Obfuscator.Obfuscate("bll", null), Query = "select * from orders_src" };
            var ds = new tbl_DataSources { Type = DataSources.Types.MySQL, Detail = DataSourceDetailNew.Encode(detail) };
            var schema = await Helper.GetProvider(null, ds, "tester", false, null).GetSchema();
            // Column by column: int not null keeps NOT NULL, varchar(40) becomes nvarchar(40),
            // decimal(20,10) becomes decimal(20,8), text becomes nvarchar(MAX) and datetime stays.
            // This script drops an existing table first.
            Assert.Equal("BEGIN TRANSACTION; IF OBJECT_ID('[dsc_o]', 'U') IS NOT NULL DROP TABLE [dsc_o];\r\nCREATE TABLE [dbo].[dsc_o] \r\n(\r\n"
                + "\t[id] int   NOT NULL,\r\n\t[customer] nvarchar(40)  COLLATE Arabic_CI_AS   NULL,\r\n\t[total] decimal(20,8)   NULL,\r\n"
                + "\t[note] nvarchar(MAX)  COLLATE Arabic_CI_AS   NULL,\r\n\t[created] datetime   NULL\r\n) COMMIT; ", Helper.GetCreateTableScript(schema, "[dsc_o]"));
        }

        /// <summary>
        /// With the values read as minutes, a 30-minute interval last refreshed 60 minutes ago is
        /// due and one refreshed 10 minutes ago is not. An interval of -1 is not due even after 60
        /// minutes, and 0 with no previous refresh is due.
        /// </summary>
        [Theory]
        [InlineData(30, -60, true)]
        [InlineData(30, -10, false)]
        [InlineData(-1, -60, false)]
        [InlineData(0, null, true)]
        public async Task SourceIsDueWhenItsRefreshIntervalHasPassed(int autoRefresh, int? minutesAgo, bool due)
        {
            var ds = new tbl_DataSources { Type = DataSources.Types.MSSQL, AutoReresh = autoRefresh, LastRefresh = minutesAgo.HasValue ? DateTime.Now.AddMinutes(minutesAgo.Value) : (DateTime?)null };
            var result = await RefreshManager.NeedRefresh(ds, null);
            // Every case expects the first entry to have Index -1, whatever Update is.
            Assert.Equal(-1, result[0].Index);
            Assert.Equal(due, result[0].Update);
        }

        [Fact]
        public void IntervalWindowFillsTheQuery()
        {
            var model = new IntervalFetchModel { dateType = "jalali-date", format = "yyyy/MM/dd HH:mm" };
            // 2024-03-05 08:30 is written as Jalali text in the model's format, and stringToDate
            // must read it back to the same moment.
            var to = IntervalFetchHelper.getDate(new DateTime(2024, 3, 5, 8, 30, 0), model);
            Assert.Equal(new DateTime(2024, 3, 5, 8, 30, 0), IntervalFetchHelper.stringToDate(to, model));
            // The JSON gives hasId and the id field names. The history row gives the window, with
            // From as stored text and To as just made, and Id 7.
            var p = IntervalFetchParameter.getFormDataSource("{\"intervalFetch\":{\"hasId\":true,\"fieldId\":[\"code\"]}}",
                new tbl_IntervalFetchHistory { Id = 7, From = "1402/12/01 00:00", To = to });
            // Both @{from} and the upper-case @{TO} are filled. 2024-03-05 08:30 appears as
            // 1402/12/15 08:30.
            Assert.Equal("where d >= '1402/12/01 00:00' and d < '1402/12/15 08:30'", p.replacePatterns("where d >= '@{from}' and d < '@{TO}'"));
            // A history row that has a From is expected not to count as the first fetch.
            Assert.True(p.hasId && !p.isFirstTime && p.Id == 7 && p.FieldId[0] == "code");
        }

        [Fact]
        public void DebugLogWritesToTheFileOfTheJalaliDay()
        {
            // A fresh folder under the temp path, with a log subfolder, becomes the server root,
            // so the file read below can only come from this call.
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "log"));
            StaticSettings.ServerRootPath = root;
            Debugger.LogString("refresh", 42);
            var pc = new PersianCalendar();
            // The file is named by the Persian year, month and day of now, with month and day
            // padded to two digits, for example 1402-12-15.txt on 2024-03-05.
            var file = Path.Combine(root, "log", $"{pc.GetYear(DateTime.Now)}-{pc.GetMonth(DateTime.Now):00}-{pc.GetDayOfMonth(DateTime.Now):00}.txt");
            Assert.Contains(File.ReadAllLines(file), line => line.EndsWith(" refresh 42 "));
        }

        [Fact]
        public void CalculatedTablesNeedTheDaxModule()
        {
            // Assert.Throws checks the exact type, so a derived or different exception fails the
            // test. An empty AddColumnModel is enough to be refused.
            Assert.Throws<UserErrorException>(() => OlapHelper.addCalculatedTableImpl(new OlapHelper.AddColumnModel(), "tester", null));
        }

        [Theory]
        [InlineData("JOIN", " /*Custom Query*/\r\n")]
        [InlineData("UNION", " /*Custom Query*/\r\n")]
        public void IntegratedSourceWithoutSelectionIsACustomQuery(string relationType, string script)
        {
            // With nothing selected, JOIN and UNION give the same script: a custom-query marker
            // line.
            Assert.Equal(script, new JoinDatasourseModel { relationType = relationType }.GetScript());
        }
    }
}
