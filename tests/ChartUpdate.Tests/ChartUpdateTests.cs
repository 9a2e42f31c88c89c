/*
 * Tests ChartUpdate against fresh copies of a sample Word document whose bar chart takes its data
 * from an embedded workbook. Each test copies the document with Copy and changes it, either
 * through the program's entry point or through Update. It then reopens the file with Read and
 * checks the workbook cells and the chart's cached series text. In the sample, a value in row r of
 * column B or C is expected at point r - 2 of that column's series, and a column A label at the
 * same category point.
 */
using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Charts;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Xunit;
using Values = DocumentFormat.OpenXml.Drawing.Charts.Values;

namespace chartUpdate
{
    public class ChartUpdateTests
    {
        [Fact]
        public void ProgramWritesTheNewFigureAndLabelIntoTest1()
        {
            // The entry point gets no arguments and is expected to leave test1.docx beside the
            // copied test.docx in the working directory, so it runs inside the folder Copy made.
            string dir = Path.GetDirectoryName(Copy());
            string before = Environment.CurrentDirectory;
            try
            {
                Environment.CurrentDirectory = dir;
                typeof(ChartUpdate).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                // Restored even if the entry point throws, so later tests in the same process do
                // not resolve relative paths against the temporary folder.
                Environment.CurrentDirectory = before;
            }

            var (sheet, chart) = Read(Path.Combine(dir, "test1.docx"));
            Assert.Equal("20", Cell(sheet, "B2"));
            Assert.Equal("test", Cell(sheet, "A2"));
            // Series 0, point 0 is column B, row 2 (2 - 2 = 0).
            Assert.Equal("20", Point<Values>(chart, 0, 0));
            Assert.Equal("test", Point<CategoryAxisData>(chart, 0, 0));
            // The series name comes from the chart's name cache and must survive the update.
            Assert.Equal("Series 1", Point<SeriesText>(chart, 0, 0));
        }

        [Fact]
        public void CategoryLabelGoesToTheCategoryPointOfItsRow()
        {
            string path = Copy();
            var before = Read(path);
            Update(path, ("A", 3, "x", true));

            var (sheet, chart) = Read(path);
            Assert.Equal("x", Cell(sheet, "A3"));
            // Every other cell is compared by its full XML, so only A3 may differ.
            Assert.Equal(before.sheet.Descendants<Cell>().Where(c => c.CellReference != "A3").Select(c => c.OuterXml),
                sheet.Descendants<Cell>().Where(c => c.CellReference != "A3").Select(c => c.OuterXml));
            // Row 3 maps to category index 1, and the labels on either side stay as they were.
            Assert.Equal(new[] { "Category 1", "x", "Category 3" }, Enumerable.Range(0, 3).Select(i => Point<CategoryAxisData>(chart, 0, i)));
            Assert.Equal("Series 1", Point<SeriesText>(chart, 0, 0));
        }

        [Fact]
        public void TwoValuesInOneOpenDocumentLandInTheirCellsAndSeries()
        {
            string path = Copy();
            Update(path, ("B", 4, "7", false), ("C", 3, "9", false));

            var (sheet, chart) = Read(path);
            Assert.Equal("7", Cell(sheet, "B4"));
            Assert.Equal("9", Cell(sheet, "C3"));
            Assert.Equal("7", Point<Values>(chart, 0, 2));
            Assert.Equal("9", Point<Values>(chart, 1, 1));
            // B3 was not named in the update, so its cached 2.5 must be kept.
            Assert.Equal("2.5", Point<Values>(chart, 0, 1));
        }

        [Fact]
        public void ValueAndLabelGoToThePointOfTheirRowInTheSeriesOfTheirColumn()
        {
            string path = Copy();
            using (var doc = WordprocessingDocument.Open(path, true))
            {
                // Series C before series B, and no cached point for B2 and A2, as when those cells are blank.
                BarChartSeries[] series = doc.MainDocumentPart.ChartParts.First().ChartSpace.Descendants<BarChartSeries>().ToArray();
                // Removing and then reinserting after the second series puts column B's series
                // after column C's.
                series[0].Remove();
                series[1].InsertAfterSelf(series[0]);
                // Each entry in the array still points to the same element after the move, so
                // series[0] is still column B.
                series[0].GetFirstChild<Values>().Descendants<NumericPoint>().First().Remove();
                series[1].GetFirstChild<CategoryAxisData>().Descendants<StringPoint>().First().Remove();
            }
            Update(path, ("B", 3, "7", false), ("A", 3, "x", true));

            var (_, chart) = Read(path);
            // B's cache now starts at row 3, so "7" is at position 0. The update has to find a
            // point by its row and a series by its column, not by position.
            Assert.Equal(new[] { "7", "3.5" }, Enumerable.Range(0, 2).Select(i => Point<Values>(chart, 1, i)));
            Assert.Equal(new[] { "2.4", "4.4", "1.8" }, Enumerable.Range(0, 3).Select(i => Point<Values>(chart, 0, i)));
            Assert.Equal(new[] { "x", "Category 3" }, Enumerable.Range(0, 2).Select(i => Point<CategoryAxisData>(chart, 0, i)));
        }

        [Fact]
        public void MissingCellsAreWrittenInReferenceOrderAndTheChartIsLeftAsItWas()
        {
            string path = Copy();
            string chartBefore = Read(path).chart.OuterXml;
            ChartUpdate update = new ChartUpdate();
            update.OpenTheDocuemnt(path);
            // The sample has no chart points for these cells, so each call is expected to throw
            // after its cell has been written.
            foreach (var (column, row, value) in new[] { ("A", 1u, "1"), ("D", 2u, "2"), ("B", 5u, "5") })
                Assert.Throws<InvalidOperationException>(() => update.UpdateChart(column, row, value, false));
            update.CloseTheDocument();

            var (sheet, chart) = Read(path);
            // A1 goes before the existing B1, D2 after C2, and a new row 5 follows row 4.
            Assert.Equal(new[] { "A1", "B1", "C1" }, References(sheet, 1));
            Assert.Equal(new[] { "A2", "B2", "C2", "D2" }, References(sheet, 2));
            Assert.Equal(new[] { "B5" }, References(sheet, 5));
            Assert.Equal(new uint[] { 1, 2, 3, 4, 5 }, sheet.Elements<Row>().Select(r => r.RowIndex.Value));
            Assert.Equal("2", Cell(sheet, "D2"));
            Assert.Equal(chartBefore, chart.OuterXml);
        }

        [Fact]
        public void WorkbookWithoutSheet1IsLeftUnchanged()
        {
            string path = Copy();
            using (var doc = WordprocessingDocument.Open(path, true))
            using (var stream = doc.MainDocumentPart.ChartParts.First().EmbeddedPackagePart.GetStream())
            using (var book = SpreadsheetDocument.Open(stream, true))
                book.WorkbookPart.Workbook.Descendants<Sheet>().Single().Name = "Data";
            var before = Read(path);

            Update(path, ("B", 2, "20", false));

            var after = Read(path);
            Assert.Equal(before.sheet.OuterXml, after.sheet.OuterXml);
            Assert.Equal(before.chart.OuterXml, after.chart.OuterXml);
        }

        // A fresh copy of src/test.docx in a folder of its own.
        static string Copy()
        {
            // A folder named by a new GUID keeps parallel tests from writing to the same file.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            string path = Path.Combine(dir, "test.docx");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "test.docx"), path);
            return path;
        }

        static void Update(string path, params (string column, uint row, string value, bool axis)[] changes)
        {
            ChartUpdate update = new ChartUpdate();
            update.OpenTheDocuemnt(path);
            foreach (var c in changes)
                update.UpdateChart(c.column, c.row, c.value, c.axis);
            update.CloseTheDocument();
        }

        // The embedded workbook's sheet data and the chart, as saved in the document.
        static (SheetData sheet, ChartSpace chart) Read(string path)
        {
            // The file is opened read-only, so checking it cannot change the saved result.
            using var doc = WordprocessingDocument.Open(path, false);
            ChartPart chartPart = doc.MainDocumentPart.ChartParts.First();
            using var stream = chartPart.EmbeddedPackagePart.GetStream();
            using var book = SpreadsheetDocument.Open(stream, false);
            SheetData sheet = book.WorkbookPart.WorksheetParts.Single().Worksheet.GetFirstChild<SheetData>();
            // Deep clones stay usable after the package and its streams are disposed at the end of
            // this method.
            return ((SheetData)sheet.CloneNode(true), (ChartSpace)chartPart.ChartSpace.CloneNode(true));
        }

        static string Cell(SheetData sheet, string reference) =>
            sheet.Descendants<Cell>().Single(c => c.CellReference == reference).CellValue.Text;

        static string[] References(SheetData sheet, uint row) =>
            sheet.Elements<Row>().Single(r => r.RowIndex == row).Elements<Cell>().Select(c => c.CellReference.Value).ToArray();

        // The cached text of point `point` in the T part (name, categories or values) of series `series`.
        static string Point<T>(ChartSpace chart, int series, int point) where T : OpenXmlElement =>
            chart.Descendants<BarChartSeries>().ElementAt(series).GetFirstChild<T>().Descendants<NumericValue>().ElementAt(point).Text;
    }
}
