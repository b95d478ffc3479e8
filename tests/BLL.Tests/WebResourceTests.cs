/*
 * Tests for the web-resource layer: a JSON result is run through a post-process script, then it
 * and XML and CSV text are turned into DataTables, the data-source form is validated, and date
 * macros in URLs are filled in. Each test is independent and reads fixture files under data/
 * relative to the working directory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using BLL.Process.DataSource;
using BLL.WebResource;
using BLL.WebResource.Parser;
using Xunit;

namespace BLL.Tests
{
    public class WebResourceTests
    {
        [Fact]
        public void JsonResultIsPostProcessedAndFlattenedIntoTypedRows()
        {
            // The jsonPostProcess body is run against the raw file text, and its returned value is
            // what the parser receives.
            var json = WebAccessibleResource.execJavascript(new WebResourceDetail { jsonPostProcess = "return data.items;" }, File.ReadAllText("data/orders.json"));
            // An empty type map leaves every column type to be inferred, so whole numbers come
            // back as long and fractional ones as double.
            var dt = jsonParser.ParseArray(json, "root", new Dictionary<string, Type>());
            Assert.Equal(new[] { typeof(long), typeof(string), typeof(double), typeof(bool), typeof(string), typeof(long) },
                new[] { dt.Columns["id"].DataType, dt.Columns["customer"].DataType, dt.Columns["total"].DataType, dt.Columns["paid"].DataType, dt.Columns["sku"].DataType, dt.Columns["qty"].DataType });
            Assert.Equal(3, dt.Rows.Count);
            // Row 1 holds order-level values next to a nested line's sku and qty, so parent fields
            // are repeated on each flattened row.
            Assert.Equal(new object[] { 1L, "Sara", 12.5, true, "B-7", 1L }, dt.Rows[1].ItemArray);
            // An object with more than one property.
            var single = jsonParser.Parse("{\"id\":7,\"customer\":\"Sara\"}");
            Assert.Equal("Sara", single.Rows[0]["customer"]);
        }

        [Fact]
        public void XmlResultIsFlattenedWithParentValuesOnEveryRow()
        {
            var dt = xmlParser.Parse(File.ReadAllText("data/orders.xml"));
            Assert.Equal(3, dt.Rows.Count);
            // XML cells stay strings, even numeric ones such as "1".
            Assert.Equal(new object[] { "Sara", "1", "B-7", "1" }, dt.Rows[1].ItemArray);
            Assert.Equal(new object[] { "Reza", "2", "A-1", "5" }, dt.Rows[2].ItemArray);
        }

        [Fact]
        public void CsvResultTakesColumnsFromTheFirstRecord()
        {
            var dt = csvParser.Parse(File.ReadAllText("data/sales.csv"));
            Assert.Equal("region,product,amount", string.Join(",", dt.Columns[0], dt.Columns[1], dt.Columns[2]));
            Assert.Equal(new object[] { "North", "Tea, green", "12" }, dt.Rows[0].ItemArray);
            // The test expects this record's amount cell as DBNull rather than as a string.
            Assert.Equal(DBNull.Value, dt.Rows[1]["amount"]);
        }

        [Fact]
        public void CsvSampleLeavesEveryLaterRecordInTheReader()
        {
            using (var stream = new StreamReader("data/sales.csv"))
            {
                // A sample size of 1 loads only the first record into the table and hands back the
                // reader positioned at the next one.
                var info = csvParser.ParseReader(stream, 1);
                Assert.Equal("North", info.dataTable.Rows[0][0]);
                Assert.Equal(1, info.dataTable.Rows.Count);
                Assert.True(info.reader.Read());
                Assert.Equal("South", info.reader.GetString(0));
                Assert.False(info.reader.Read());
            }
        }

        [Fact]
        public void DataSourceFormWithoutAUrlIsRefused()
        {
            var form = new WebResourceModel { name = "orders" };
            var errors = new List<ValidationResult>();
            // Passing true validates every property attribute, not only Required ones.
            Assert.False(Validator.TryValidateObject(form, new ValidationContext(form), errors, true));
            Assert.Equal("آدرس URL را وارد کنید", Assert.Single(errors).ErrorMessage);
        }

        [Theory]
        [InlineData("d=@miladiDate(yyyy-MM-dd,1440)", "d=2024-03-06")]
        [InlineData("d=@shamsiDate(yyyy/MM/dd HH:mm)&x=1", "d=1402/12/15 08:30&x=1")]
        [InlineData("d=@shamsiFirstDayOfMonth(yyyyMMdd)", "d=14021201")]
        [InlineData("d=@shamsiLastDayOfMonth(yyyy-MM-dd,0,1403/12/01)", "d=1403-12-30")]
        public void DateMacrosInUrlsAreFilledIn(string url, string expected)
        {
            // A fixed clock keeps the expected strings stable; in the first case the result is one
            // day after this date.
            Assert.Equal(expected, WebAccessibleResource.DataMatchFunction.setInput(url, new DateTime(2024, 3, 5, 8, 30, 0)));
        }
    }
}
