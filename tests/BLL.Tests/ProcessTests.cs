/*
 * Checks several helpers of the processing layer against in-memory or hand-built input. Relations
 * between sources are read from a fake table of rows, then grouped into connected sets and turned
 * into join paths. CSV text, workbooks, comment hashes, logo uploads, model-state messages, query
 * variables, source metadata and a basic-auth POST are each checked on their own. No test here
 * needs a database: DbSet tables are replaced by Rows, the Mvc state types are reached by
 * reflection, and the POST goes to the address AlertTests.Serve provides.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using BLL.Process;
using BLL.Security;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using EDMs;
using Xunit;

namespace BLL.Tests
{
    public class ProcessTests
    {
        /// <summary>Rows held in memory in place of a table of the application database.</summary>
        class Rows<T> : DbSet<T>, IQueryable<T> where T : class
        {
            /// <summary>
            /// LINQ over the set goes through these explicit IQueryable members, so queries run
            /// over the array in memory. The other DbSet members are not overridden.
            /// </summary>
            readonly IQueryable<T> rows;
            public Rows(params T[] items) { rows = items.AsQueryable(); }
            Type IQueryable.ElementType => rows.ElementType;
            Expression IQueryable.Expression => rows.Expression;
            IQueryProvider IQueryable.Provider => rows.Provider;
            IEnumerator<T> IEnumerable<T>.GetEnumerator() => rows.GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => rows.GetEnumerator();
        }

        /// <summary>
        /// Every relation built here uses the = operand. l and r are source ids, and lc and rc are
        /// their columns.
        /// </summary>
        static tbl_DatasourceInterRelation Rel(int l, int r, string lc, string rc, string join) =>
            new tbl_DatasourceInterRelation { LeftDatasourceId = l, RightDatasourceId = r, LeftColumnName = lc, RightColumnName = rc, JoinType = join, Operand = "=" };

        [Fact]
        public void RelatedSourcesFormConnectedSetsAndJoinPathsStartAtTheBaseSource()
        {
            var db = new DashboardAppDataEntities();
            // Two chains: 1–2–3, linked through 2, and 4–5 apart from it. Source 9 has no relation
            // at all.
            db.tbl_DatasourceInterRelation = new Rows<tbl_DatasourceInterRelation>(
                Rel(1, 2, "CustomerId", "Id", "LEFT JOIN"), Rel(2, 3, "RegionId", "Id", "INNER JOIN"), Rel(4, 5, "X", "Y", "INNER JOIN"));
            var relations = DatasourceColumnsInterRelation.GetInstance(db);
            // The rules are computed from the rows just placed on db, and the assertions below
            // rely on them.
            relations.CalculateRules(db);

            // A source's set includes itself: 3 gives 1, 2 and 3, 4 gives 4 and 5, and 9 gives
            // only 9. The sets come back in no fixed order, hence OrderBy.
            Assert.Equal(new[] { 1, 2, 3 }, relations.GetRelatedDatasourceNew(3).OrderBy(m => m));
            Assert.Equal(new[] { 4, 5 }, relations.GetRelatedDatasourceNew(4).OrderBy(m => m));
            Assert.Equal(new[] { 9 }, relations.GetRelatedDatasourceNew(9));
            // The path starts at 3 and reverses the stored relations. 2 INNER JOIN 3 ON RegionId =
            // Id becomes 3 INNER JOIN 2 ON Id = RegionId. 1 LEFT JOIN 2 becomes 2 RIGHT JOIN 1,
            // with its columns swapped.
            var path = relations.GetPath(new List<int> { 3, 1 }, null, db);
            Assert.Equal(new[] { "3 INNER JOIN 2 ON Id = RegionId", "2 RIGHT JOIN 1 ON Id = CustomerId" },
                path.Select(m => $"{m.Left} {m.JoinType} {m.Right} ON {m.Conditions[0].LeftFormula} {m.Conditions[0].operand} {m.Conditions[0].RightFormula}"));
        }

        [Fact]
        public void CsvTextBecomesRowsAndBack()
        {
            // This gives three rows, the header and two records. The quoted "Tehran, North" stays
            // one field despite its comma.
            var rows = DataSources.GetListOfCsvString("name,amount\n\"Tehran, North\",12\nQom,7\n");
            Assert.Equal(3, rows.Count);
            Assert.Equal(new[] { "Tehran, North", "12" }, rows[1]);
            // Writing the rows with ConvertListToCsv and reading them again must give equal lists.
            Assert.Equal(rows, DataSources.GetListOfCsvString(DataSources.ConvertListToCsv(rows)));
            // Quotes and a lone line break, with no comma, are quoted too.
            var quoted = new List<List<string>> { new List<string> { "\"North\" branch", "line\nbreak" } };
            Assert.Equal(quoted, DataSources.GetListOfCsvString(DataSources.ConvertListToCsv(quoted)));
            // getCsvLine writes a single row the same way, so reading it back gives a one-row
            // list.
            Assert.Equal(quoted, DataSources.GetListOfCsvString(DataSources.getCsvLine(quoted[0])));
        }

        [Fact]
        public void WorkbookIsRightToLeftWithNumericColumnsAsNumbers()
        {
            // The column flags mark only Amount as numeric, and the last record's amount is empty.
            var bytes = Spreadsheet.CreateSpreadsheetWorkbook(null, new List<List<string>> { new List<string> { "Name", "Amount" }, new List<string> { "a", "12.5" }, new List<string> { "b", "" } }, "Sales", new List<bool> { false, true });
            using (var doc = SpreadsheetDocument.Open(new MemoryStream(bytes), false))
            {
                Assert.Equal("Sales", doc.WorkbookPart.Workbook.Descendants<Sheet>().Single().Name.Value);
                var sheet = doc.WorkbookPart.WorksheetParts.Single().Worksheet;
                Assert.True(sheet.Descendants<SheetView>().Single().RightToLeft.Value);
                var cells = sheet.Descendants<Row>().Select(r => r.Elements<Cell>().ToList()).ToList();
                // Cells are read in row order. The empty amount has a cell but no value, so it
                // reads as null.
                Assert.Equal(new[] { "Name", "Amount", "a", "12.5", "b", null }, cells.SelectMany(r => r.Select(c => c.CellValue?.Text)));
                // Only data cells of a numeric column are typed Number: the Amount header stays
                // String, and the first header cell carries style index 1.
                Assert.Equal(CellValues.Number, cells[1][1].DataType.Value);
                Assert.Equal(CellValues.String, cells[0][1].DataType.Value);
                Assert.Equal(1U, cells[0][0].StyleIndex.Value);
            }
        }

        static UsersProperty Filter(string key, params string[] values) => new UsersProperty { Key = key, Value = values.ToList() };

        [Fact]
        public void CommentThreadHashIgnoresTheOrderOfFiltersAndValues()
        {
            // The city values are given here as b, a.
            var hash = CommentUtils.getHashFromWhere(new List<UsersProperty> { Filter("city", "b", "a"), Filter("year", "1402") });
            // The hash is 64 upper-case hex characters.
            Assert.Matches("^[0-9A-F]{64}$", hash);
            // The hash stays the same with the filters and their values reordered and the year
            // filter repeated, so a duplicate filter adds nothing.
            Assert.Equal(hash, CommentUtils.getHashFromWhere(new List<UsersProperty> { Filter("year", "1402"), Filter("city", "a", "b"), Filter("year", "1402") }));
            // Dropping the value b changes the hash.
            Assert.NotEqual(hash, CommentUtils.getHashFromWhere(new List<UsersProperty> { Filter("city", "a"), Filter("year", "1402") }));
            // Null and an empty list hash alike.
            Assert.Equal(CommentUtils.getHashFromWhere(new List<UsersProperty>()), CommentUtils.getHashFromWhere(null));
        }

        [Theory]
        [InlineData("text/html", "89504E470D0A1A0A0000000D49484452", "لوگو باید حتما در فرمت png یا jpg باشد")]
        [InlineData("image/png", "255044462D312E340A25", "فایل با پسوند غیر مجاز")]
        public void LogoUploadRefusesOtherTypesByNameAndContent(string mime, string hex, string message)
        {
            // Each pair of hex digits becomes one byte of the file content.
            var content = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            // The bytes go into a data URL with the declared MIME type. The exception's Message
            // must equal the case's third value exactly.
            var ex = Assert.Throws<UserErrorException>(() => FileHelper.saveFileFromBase64($"data:{mime};base64,{Convert.ToBase64String(content)}", null, "admin"));
            Assert.Equal(message, ex.Message);
            // In the text/html case the content passes CheckFileExtension for png, jpg and jpeg,
            // so that refusal comes from the declared type alone. The image/png case is refused
            // because its content fails the check.
            Assert.Equal(mime == "text/html", FileHelper.CheckFileExtension(content, new List<string> { "png", "jpg", "jpeg" }));
        }

        [Fact]
        public void ModelStateErrorsBecomeOneHtmlList()
        {
            // The test project has no System.Web.Mvc reference, so the dictionary is built by reflection.
            var method = typeof(ControllerHelper).GetMethod("GetModelSatateErrorString");
            // The parameter's second generic argument is the state type, so the dictionary can be
            // built without naming that type.
            var stateType = method.GetParameters()[0].ParameterType.GetGenericArguments()[1];
            var states = (IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(typeof(string), stateType));
            foreach (var error in new[] { "Name is required", "Age is not a number" })
            {
                var state = Activator.CreateInstance(stateType);
                var errors = stateType.GetProperty("Errors").GetValue(state);
                // Errors.Add(string) records each message. The keys are the messages' first words,
                // Name and Age.
                errors.GetType().GetMethod("Add", new[] { typeof(string) }).Invoke(errors, new object[] { error });
                states.Add(error.Split(' ')[0], state);
            }
            var nl = Environment.NewLine;
            // Each message becomes an li followed by a newline, inside one ul, in the order the
            // messages were added.
            Assert.Equal($"<ul><li>Name is required</li>{nl}<li>Age is not a number</li>{nl}</ul>", method.Invoke(null, new object[] { states }));
        }

        [Fact]
        public void QueryVariablesAreFilledFromTheUserAndSecurityTablesAreRefused()
        {
            var props = new List<UsersProperty> { Filter("City", "Tehran", "O'Hare") };
            // {{city}} takes the values of the property City, though the case differs. Each value
            // is written as N'…' with any quote doubled, so O'Hare becomes N'O''Hare'.
            Assert.Equal("select * from t where city in (N'Tehran', N'O''Hare')",
                DataSources.ValidateQueryGloabalVariablesImp("select * from t where city in ({{city}})", props, new List<UsersProperty>()));
            // A variable with no matching property, here region, must throw exactly Exception.
            Assert.Throws<Exception>(() => DataSources.ValidateQueryGloabalVariablesImp("select {{region}}", props, new List<UsersProperty>()));
            Assert.True(DataSources.HasPermissionToQuery("select * from tbl_Sales", "admin"));
            // A query naming dbo.Security_UsersInRoles is refused even for admin, with a user
            // error, while an ordinary table passes.
            Assert.Throws<UserErrorException>(() => DataSources.HasPermissionToQuery("select * from dbo.Security_UsersInRoles", "admin"));
        }

        [Fact]
        public void DatasourceOriginMetadataRoundTripsAndIsCheckedOnlyUnderTheLicence()
        {
            // Encode and Decoder must keep source and organisation. An empty string decodes to a
            // source of 0 rather than failing.
            var meta = DatasourceMetainfo.Decoder(new DatasourceMetainfo { source = 2, organisation = "Org" }.Encode());
            Assert.Equal(2, meta.source);
            Assert.Equal("Org", meta.organisation);
            Assert.Equal(0, DatasourceMetainfo.Decoder("").source);
            // No licence here, so the feature flag cannot be read and validation refuses.
            Assert.Throws<NullReferenceException>(() => meta.isValide());
        }

        [Fact]
        public void GenericPostSendsBasicAuthAndTheBody()
        {
            using (AlertTests.Serve(out var url, out var request, out var body))
            {
                var response = RestsharpUtils.Post(url, "api", "s3cret", "{\"mobile\":\"0912\"}");
                Assert.Equal("OK", response.Content);
                // The Authorization header must follow HTTP Basic auth: "Basic " and the base64 of
                // api:s3cret in UTF-8. The body must reach the server unchanged, and the response
                // text is expected to be OK.
                Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("api:s3cret")), request.Result.Headers["Authorization"]);
                Assert.Equal("{\"mobile\":\"0912\"}", body.Result);
            }
        }
    }
}
