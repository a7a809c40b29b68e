/*
 * Writes a DataTable to a new .xlsx file with a single sheet named Hoja1. The workbook part, one
 * worksheet part and the Sheets entry linking them are built first; then a header row of column
 * names and one row per data row fill the sheet data. Every cell goes through createCell, so all
 * values are stored as inline text in column order.
 */
using System.Data;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace UtilsExtensions
{
    public static class OpenXMLUtil
    {
        public class Export
        {
            public void ExportDataTableToXLSX(DataTable table, string fileName)
            {
                using (SpreadsheetDocument document = SpreadsheetDocument.Create(fileName, SpreadsheetDocumentType.Workbook))
                {
                    WorkbookPart workbookPart = document.AddWorkbookPart();
                    workbookPart.Workbook = new Workbook();
                    WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                    SheetData sheetData = new SheetData();
                    worksheetPart.Worksheet = new Worksheet(sheetData);

                    // The Sheet entry links the worksheet part by its relationship id; without it
                    // the workbook lists no sheet to show.
                    Sheets sheets = workbookPart.Workbook.AppendChild(new Sheets());
                    sheets.Append(new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = 1, Name = "Hoja1" });

                    Row header = new Row();
                    foreach (DataColumn column in table.Columns)
                    {
                        header.Append(createCell(column.ColumnName));
                    }
                    sheetData.Append(header);

                    foreach (DataRow dataRow in table.Rows)
                    {
                        Row row = new Row();
                        foreach (DataColumn column in table.Columns)
                        {
                            // Every value becomes text through ToString, so numbers and dates are
                            // stored as strings and DBNull becomes an empty cell.
                            row.Append(createCell(dataRow[column].ToString()));
                        }
                        sheetData.Append(row);
                    }

                    workbookPart.Workbook.Save();
                }
            }

            private Cell createCell(string text)
            {
                // Inline strings keep the text inside the cell itself, so no shared string table
                // part is needed.
                return new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(text)) };
            }
        }
    }
}
