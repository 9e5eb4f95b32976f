using System;
using System.Data;
using System.Globalization;
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace DaltaRen.Shared.Infrastructure.Utilities
{
    /// <summary>
    /// Writes a table as an Excel workbook with one sheet: a row of header texts, then the given columns of every row.
    /// </summary>
    public class ExcelGenerator
    {
        private readonly DataTable table;
        private readonly string sheetName;
        private readonly string[] headerTexts;
        private readonly string[] columnNames;

        public ExcelGenerator(DataTable table, string sheetName, string[] headerTexts, string[] columnNames)
        {
            this.table = table;
            this.sheetName = sheetName;
            this.headerTexts = headerTexts;
            this.columnNames = columnNames;
        }

        public void CreateDocument(Stream stream)
        {
            using (var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
            {
                var workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();
                var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                var sheetData = new SheetData();
                worksheetPart.Worksheet = new Worksheet(sheetData);
                workbookPart.Workbook.AppendChild(new Sheets()).Append(new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = 1, Name = sheetName });

                var headerRow = sheetData.AppendChild(new Row());
                foreach (var headerText in headerTexts)
                {
                    headerRow.Append(CreateCell(headerText));
                }

                foreach (DataRow dataRow in table.Rows)
                {
                    var row = sheetData.AppendChild(new Row());
                    foreach (var columnName in columnNames)
                    {
                        row.Append(CreateCell(dataRow[columnName]));
                    }
                }
            }
        }

        private static Cell CreateCell(object value)
        {
            if (value is int || value is long || value is short || value is double || value is decimal)
            {
                return new Cell { DataType = CellValues.Number, CellValue = new CellValue(((IConvertible)value).ToString(CultureInfo.InvariantCulture)) };
            }

            return new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(value?.ToString() ?? string.Empty)) };
        }
    }
}
