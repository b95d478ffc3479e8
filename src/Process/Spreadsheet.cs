/*
 * Builds an in-memory .xlsx workbook holding one right-to-left sheet made from rows of strings,
 * and returns its bytes. GenerateStyleSheet supplies the style part; the first row uses cell
 * format 1 as a header and the remaining rows use format 0. Columns flagged in ColumnIsNumeric are
 * typed as numbers below the header. The printed page gets a header with the title,
 * Persian-calendar date and time, and a footer with page numbering.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using EDMs;
using System;
using System.Collections.Generic;
using System.Linq;
using Output = DocumentFormat.OpenXml.Spreadsheet;
using System.IO;
using System.Globalization;

namespace BLL.Process {
    public class Spreadsheet {
        /// <summary>
        /// Fonts, borders and cell formats are referenced by position, so their order matters: cell
        /// format 1 joins bold font 1, border 1 with its thin bottom edge, and centered alignment.
        /// </summary>
        private static Stylesheet GenerateStyleSheet() {
            return new Stylesheet(
                    new Fonts(
                    new Font( // Index 0 - default
                        new FontSize() { Val = 13},
                        new Color() { Rgb = "000000" },
                        new FontCharSet() { Val = 178 },
                        new FontName() { Val = "B Mitra"}
                        ),
                    new Font( // Index 1 - header
                        new FontSize() { Val = 13 },
                        new Color() { Rgb = "000000" },
                        new FontCharSet() { Val = 178 },
                        new FontName() { Val = "B Mitra"},
                        new Bold()
                        )
                ),
                new Fills(  // Needs at least two fills
                    new Fill(
                        new PatternFill()
                        {
                            PatternType = PatternValues.None
                        }),
                    new Fill(
                        new PatternFill()
                        {
                            PatternType = PatternValues.None
                        })
                ),
                new Borders(
                    new Border( // index 0 default
                        new LeftBorder(),
                        new RightBorder(),
                        new TopBorder(),
                        new BottomBorder(),
                        new DiagonalBorder()
                        ),
                    new Border(
                        new LeftBorder(),
                        new RightBorder(),
                        new TopBorder(),
                        new Output.BottomBorder(new Output.Color() { Auto = true }) { Style = DocumentFormat.OpenXml.Spreadsheet.BorderStyleValues.Thin},
                        new DiagonalBorder()
                        )
                ),
                new CellFormats(
                    new CellFormat() {  // index 0 - default
                        FontId = 0,
                        FillId = 0,
                        BorderId = 0,
                    },
                    new CellFormat(
                        new Alignment() { Horizontal = HorizontalAlignmentValues.Center, Vertical = VerticalAlignmentValues.Center }
                        )
                    {    // index 1 - header
                            FillId = 0,
                            FontId = 1,
                            BorderId = 1,
                        }
                )
            );
        }
        public static byte[] CreateSpreadsheetWorkbook(string filepath, List<List<string>> list, string title, List<bool> ColumnIsNumeric) {
            // The package is written into this stream; Close has to run before ToArray so every
            // part is flushed into it.
            using(MemoryStream mem = new MemoryStream()) {
                // By default, AutoSave = true, Editable = true, and Type = xlsx.
                SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Create(mem, SpreadsheetDocumentType.Workbook);

                // Add a WorkbookPart to the document.
                WorkbookPart workbookpart = spreadsheetDocument.AddWorkbookPart();
                workbookpart.Workbook = new Output.Workbook();
                // Add a WorksheetPart to the WorkbookPart.
                WorksheetPart worksheetPart = spreadsheetDocument.WorkbookPart.AddNewPart<WorksheetPart>();
                worksheetPart.Worksheet = new Output.Worksheet();

                var stylesheet = spreadsheetDocument.WorkbookPart.AddNewPart<WorkbookStylesPart>();
                stylesheet.Stylesheet = GenerateStyleSheet();
                stylesheet.Stylesheet.Save();

                SheetData sheetData = new SheetData();

                // i counts rows so that row 0 can be styled and typed as the header.
                int i = 0;
                if(list != null) {
                    foreach(List<string> Row in list) {
                        Output.Row row = new Output.Row();
                        int j = 0;
                        foreach(string item in Row) {
                            // A cell is numeric only below the header and when ColumnIsNumeric has
                            // a true entry at its position. An empty item in a flagged column gets
                            // no value, even in the header. With flags [false, true] and row 1
                            // ["a", ""], the row holds string a and a valueless number cell.
                            // ColumnIsNumeric must not be null once any cell exists.
                            row.AppendChild(new Cell() { DataType = (ColumnIsNumeric.Count > j && ColumnIsNumeric[j] && i != 0) ? CellValues.Number : CellValues.String, CellValue = (ColumnIsNumeric.Count > j && ColumnIsNumeric[j] && string.IsNullOrEmpty(item)? null : new CellValue(item)), StyleIndex = (i == 0 ? (UInt32Value)1U: (UInt32Value)0U) });
                            j++;
                        }
                        ++i;
                        sheetData.AppendChild(row);
                    }
                }
                var sheetViews = new SheetViews();
                var sheetView = new SheetView() { RightToLeft = true, TabSelected = false, WorkbookViewId = 0 };

                sheetViews.Append(sheetView);

                // The worksheet schema fixes child order: sheet views before sheet data, and
                // header/footer after it, so the appends follow this sequence.
                worksheetPart.Worksheet.Append(sheetViews);
                var sheets = spreadsheetDocument.WorkbookPart.Workbook.
                    AppendChild(new Sheets());
                // The sheet links to the worksheet part by its relationship id and takes the title
                // as its tab name.
                var sheet = new Sheet() { Id = spreadsheetDocument.WorkbookPart.
                        GetIdOfPart(worksheetPart), SheetId = 1, Name = title};


                sheets.Append(sheet);

                worksheetPart.Worksheet.Append(sheetData);
                var Now = new PersianCalendar();
                var today = DateTime.Now;
                var OddHeader = new OddHeader();
                // &C centers the title in bold at size 16. &L puts the Persian date on the left as
                // year/month/day from format slots 3, 2 and 1, with month and day padded to two
                // digits, and &T adds the print time.
                OddHeader.Text = string.Format("&C&\"B Mitra,Bold\"&16 {0} &L{3}/{2:00}/{1:00} &T", title, Now.GetDayOfMonth(today), 
                                                                                            Now.GetMonth(today),
                                                                                            Now.GetYear(today));
                var OddFooter = new OddFooter();
                // &P and &N go in through the format slots, so the right side prints the current
                // page and page count. Fixed text goes on the left.
                OddFooter.Text = string.Format("&R&\"B Mitra\"صفحه {0} از {1}&L&\"B Mitra\"داشبورد مدیریتی صدف", "&P", "&N");
                var signature = new HeaderFooter(OddHeader, OddFooter);
                worksheetPart.Worksheet.Append(signature);
                // Save the worksheet.
                workbookpart.Workbook.Save();

                // Close the document.
                spreadsheetDocument.Close();
                return mem.ToArray();
            }
        }


    }
}
