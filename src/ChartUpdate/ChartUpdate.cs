using System;
using System.Linq;
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Charts;

namespace chartUpdate
{
    /// <summary>
    /// Holds one open Word document between OpenTheDocuemnt and CloseTheDocument; UpdateChart needs
    /// the document open.
    /// </summary>
    public class ChartUpdate
    {
        WordprocessingDocument wordProcessingDocument;
        MainDocumentPart mainDocPart;

        /// <summary>
        /// Opens the file for editing, so edits are made to this file itself.
        /// </summary>
        public void OpenTheDocuemnt(String docname)
        {
            //Opens the document to access.
            wordProcessingDocument = WordprocessingDocument.Open(docname, true);
            //Gets the main document part (document.xml)
            mainDocPart = wordProcessingDocument.MainDocumentPart;
        }

        public void CloseTheDocument()
        {
            // Closing writes the edits made through the parts back to the file.
            wordProcessingDocument.Close();
        }

        /// <summary>
        /// Edits only the first chart part and its embedded workbook's "Sheet1". Worksheet row 2
        /// maps to chart point index 0. For example, ("B", 2, "20", false) sets B2 to 20 and point
        /// 0 of the series titled by Sheet1!$B$1. With axisValue true, the category label of that
        /// row is changed instead.
        /// </summary>
        public void UpdateChart(String cellColumn, uint intRow, String newValue, bool axisValue)
        {
            // open embedded workbook using OpenXmlPackage version of Open
            using (Stream workbookStream = wordProcessingDocument.MainDocumentPart.ChartParts.First().EmbeddedPackagePart.GetStream())

            //create the excel workbook to handle cells from word chart
            using (SpreadsheetDocument excelDoc = SpreadsheetDocument.Open(workbookStream, true))
            {
                WorkbookPart workbookPart = excelDoc.WorkbookPart;

                //Get sheet1 from workbook part
                Sheet sheet = workbookPart.Workbook.Descendants<Sheet>()
                    .Where(s => s.Name == "Sheet1").FirstOrDefault();

                // Without a sheet named "Sheet1", neither the workbook nor the chart cache is
                // changed, and no error is raised.
                if (sheet != null)
                {
                    //Get worksheet from sheet
                    Worksheet worksheet = ((WorksheetPart)workbookPart.GetPartById(sheet.Id)).Worksheet;

                    //gets cell for chart item with correct cell ref (row number and column name i.e. B2, A2, etc)
                    Cell cell = InsertCellInWorksheet(cellColumn, intRow, worksheet);

                    //insert new cell value into position of gotten cell
                    cell.CellValue = new CellValue(newValue);

                    //if chart value is axis value set cell datatype to string, otherwise set it to a number
                    if (axisValue == true)
                    {
                        // Category labels are stored as a string-typed value in the cell itself.
                        cell.DataType = new EnumValue<CellValues>(CellValues.String);
                    }
                    else
                    {
                        // newValue is stored exactly as given; nothing checks that it is numeric.
                        cell.DataType = new EnumValue<CellValues>(CellValues.Number);
                    }

                    //call modify chart function to modify chart aspects
                    ModifyChartSimplified(cellColumn, intRow, newValue, axisValue);

                    //save worksheet
                    worksheet.Save();
                }

            }

        }

        /// <summary>
        /// Returns the existing cell at columnName and rowIndex, or creates the row and the cell. A
        /// missing row is appended after all existing rows.
        /// </summary>
        private static Cell InsertCellInWorksheet(String columnName, uint rowIndex, Worksheet worksheet)
        {
            SheetData sheetData = worksheet.GetFirstChild<SheetData>();

            // If the worksheet does not contain a row with the specified row index, insert one.
            if (sheetData.Elements<Row>().Where(r => r.RowIndex == rowIndex).Count() == 0)
            {
                Row row = new Row() { RowIndex = rowIndex };
                sheetData.Append(row);
            }

            // For example, "B" and 2 give "B2".
            string cellReference = columnName + rowIndex;

            // If there is not a cell with the specified column name, insert one.  
            if (sheetData.Elements<Row>().Where(r => r.RowIndex == rowIndex).First().Elements<Cell>().Where(c => c.CellReference.Value == columnName + rowIndex).Count() > 0)
            {
                return sheetData.Elements<Row>().Where(r => r.RowIndex == rowIndex).First().Elements<Cell>().Where(c => c.CellReference.Value == cellReference).First();
            }
            else
            {
                // Cells must be in sequential order according to CellReference. Determine where to insert the new cell.
                Cell atCell = null;

                {
                    // Finds the first cell whose reference sorts after the new one in a
                    // case-insensitive string comparison.
                    foreach (Cell cell in sheetData.Elements<Row>().Where(r => r.RowIndex == rowIndex).First().Elements<Cell>())
                        if (string.Compare(cell.CellReference.Value, cellReference, true) > 0)
                        {
                            atCell = cell;
                            break;
                        }
                }
                // If no later cell was found, atCell is null and the new cell goes at the end of
                // the row.
                Cell newCell = new Cell() { CellReference = cellReference };
                sheetData.Elements<Row>().Where(r => r.RowIndex == rowIndex).First().InsertBefore(newCell, atCell);
                // The worksheet is saved here already, before the caller sets the value.
                worksheet.Save();
                return newCell;
            }
        }

        /// <summary>
        /// Walks Chart, PlotArea, Bar3DChart and then the series, so it finds series only inside a
        /// 3D bar chart. Any missing element surfaces as an InvalidOperationException.
        /// </summary>
        private void ModifyChartDetailed(String cellColumn, uint intRow, String cellValue, bool axisValue)
        {
            //try statement to use try/catch if exception is thrown. Incase data contained in chart has changed from what has been expected
            try
            {

                ChartPart chartPart = mainDocPart.ChartParts.FirstOrDefault();

                Chart chart = chartPart.ChartSpace.Descendants<Chart>().FirstOrDefault();

                PlotArea plotArea = chart.PlotArea;

                Bar3DChart barChart3D = plotArea.Descendants<Bar3DChart>().FirstOrDefault();

                //Navigates through the chart data to find the series containing the column name passed to the function then returns it
                BarChartSeries series = barChart3D.Descendants<BarChartSeries>().Where(s => axisValue || String.Compare(s.SeriesText?.StringReference?.Formula?.Text, "Sheet1!$" + cellColumn + "$1", true) == 0).First();

                //Check if value to be changed is a title or value within worksheet
                if (axisValue == true)
                {
                    //First(), FirstOrDefault and single are all the statments used to find confirmed unique indexes elements within each chart element structure
                    CategoryAxisData axisData = series.Descendants<CategoryAxisData>().FirstOrDefault();

                    //First(), FirstOrDefault and single are all the statments used to find confirmed unique indexes elements within each chart element structure
                    StringReference reference = axisData.Descendants<StringReference>().First();

                    //First(), FirstOrDefault and single are all the statments used to find confirmed unique indexes elements within each chart element structure
                    StringCache stringCache = reference.Descendants<StringCache>().First();

                    //First(), FirstOrDefault and single are all the statments used to find confirmed unique indexes elements within each chart element structure
                    StringPoint stringPoint = stringCache.Descendants<StringPoint>().Where(p => p.Index == intRow - 2).First();

                    //First(), FirstOrDefault and single are all the statments used to find confirmed unique indexes elements within each chart element structure
                    NumericValue val = stringPoint.Descendants<NumericValue>().First();

                    //Change the text witin the elment to correct value
                    val.Text = cellValue;
                }
                else
                {
                    //Get values elemnt within Bar Series element to find unqiue structure and change chart values to str
                    //First(), FirstOrDefault and single are all the statments used to fimd confirmed unique indexes elements within each chart element structure
                    DocumentFormat.OpenXml.Drawing.Charts.Values values = series.Descendants<DocumentFormat.OpenXml.Drawing.Charts.Values>().FirstOrDefault();

                    //First(), FirstOrDefault and single are all the statments used to fimd confirmed unique indexes elements within each chart element structure
                    NumberReference nReference = values.Descendants<NumberReference>().First();

                    //First(), FirstOrDefault and single are all the statments used to fimd confirmed unique indexes elements within each chart element structure
                    NumberingCache nCache = nReference.Descendants<NumberingCache>().First();

                    //find element containing value to be changed (row minus 2 as cache uses base of 0, but cells in worksheet start at row 2).
                    NumericPoint nPoint = nCache.Descendants<NumericPoint>().Where(p => p.Index == intRow - 2).First();

                    //First(), FirstOrDefault and single are all the statments used to fimd confirmed unique indexes elements within each chart element structure
                    NumericValue nValue = nPoint.Descendants<NumericValue>().First();

                    //Change the text witin the elment to correct value
                    nValue.Text = cellValue;
                }

            }
            catch (Exception e)
            {
                //the chart has no series or point for this cell, so tell the caller that the chart was not updated
                throw new InvalidOperationException("Chart has no point for cell " + cellColumn + intRow, e);
            }
        }

        /// <summary>
        /// Searches for bar series anywhere in the first chart part. A row below 2 wraps the
        /// unsigned index and matches no point, so the call throws.
        /// </summary>
        private void ModifyChartSimplified(String cellColumn, uint intRow, String cellValue, bool axisValue)
        {
            // A missing element shows up as a null dereference or an empty First(); both are
            // rethrown as InvalidOperationException.
            try
            {
                ChartPart chartPart = mainDocPart.ChartParts.FirstOrDefault();
                // A series matches when its title formula equals, for example, "Sheet1!$B$1",
                // ignoring case. When axisValue is true every series passes, so the first series'
                // categories are edited.
                BarChartSeries series = chartPart.ChartSpace.Descendants<BarChartSeries>().Where(s => axisValue || String.Compare(s.SeriesText?.StringReference?.Formula?.Text, "Sheet1!$" + cellColumn + "$1", true) == 0).First();

                if (axisValue == true)
                {
                    //get the Numeric Value of the row's category point within the series
                    NumericValue nValue = series.Descendants<CategoryAxisData>().First().Descendants<StringPoint>().Where(p => p.Index == intRow - 2).First().Descendants<NumericValue>().First();

                    //Change the text witin the elment to correct value
                    nValue.Text = cellValue;
                }
                else
                {
                    //Get numeric Point within Value element to find unqiue structure and change chart value
                    DocumentFormat.OpenXml.Drawing.Charts.Values values = series.Descendants<DocumentFormat.OpenXml.Drawing.Charts.Values>().FirstOrDefault();

                    //find element containing value to be changed (row minus 2 as cache uses base of 0, but cells in worksheet start at row 2).
                    NumericPoint nPoint = values.Descendants<NumericPoint>().Where(p => p.Index == intRow - 2).First();

                    //First(), FirstOrDefault and single are all the statments used to fimd confirmed unique indexes elements within each chart element structure
                    NumericValue nValue = nPoint.Descendants<NumericValue>().First();

                    //Change the text witin the elment to correct value
                    nValue.Text = cellValue;
                }
            }
            catch (Exception e)
            {
                //the chart has no series or point for this cell, so tell the caller that the chart was not updated
                throw new InvalidOperationException("Chart has no point for cell " + cellColumn + intRow, e);
            }
        }
    }
}
