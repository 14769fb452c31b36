/*
 * Writes any list of objects to an .xlsx file through NPOI, with one column per public property of
 * T minus the ignored names and one row per item. Rows are split into sheets of at most 50,000
 * data rows, and each sheet gets its own localized header row. The workbook is built fully in
 * memory and written to the file once at the end. ExportListToExcel computes the sheet split and
 * calls CreateHeaderRow and CreateDataRows for each sheet; CreateDataRows hands each row to
 * CreateDataCells, which turns every value into text.
 */
using System;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Immutable;

using Microsoft.Extensions.Localization;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

using Mediator;
using Volo.Abp.Application.Services;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;

using FluentResults;


using Melteria.Shared.Domain.Shared;
using Melteria.Masterdata.PagedResultToSelectTwo;
using Volo.Abp;
using Volo.Abp.Threading;

namespace Melteria.Pacs
{
    public static class ExportHelper
    {
        public static void ExportListToExcel<T>(this IReadOnlyList<T> data,
                                               IStringLocalizer localizer,
                                               string filePath,
                                               IEnumerable<string> ignoredColumns = null)
        {
            // A null ignore list means every public property becomes a column; ignored names must
            // match property names exactly.
            ignoredColumns ??= Enumerable.Empty<string>();
            PropertyInfo[] properties = typeof(T)
                .GetProperties()
                .Where(p => !ignoredColumns.Contains(p.Name))
                .ToArray();

            int chunkSize = 50000;

            // Ceiling division: 120,000 items gives 2 + 1 = 3 sheets holding 50,000, 50,000 and
            // 20,000 rows, and an empty list gives 0.
            int numChunks = data.Count / chunkSize + (data.Count % chunkSize > 0 ? 1 : 0);
            if (numChunks == 0 && data.Count > 0)
            {
                numChunks = 1;
                chunkSize = data.Count;
            }

            // FileMode.Create replaces any existing file at the path.
            using (FileStream fs = new FileStream(filePath, FileMode.Create))
            using (XSSFWorkbook workbook = new XSSFWorkbook())
            {

                // With no data, one header-only sheet is still created so the workbook has a
                // sheet.
                if (numChunks == 0)
                {
                    ISheet sheet = workbook.CreateSheet("Sheet 1");
                    CreateHeaderRow(properties, localizer, sheet);

                }

                for (int chunkIndex = 0; chunkIndex < numChunks; chunkIndex++)
                {
                    ISheet sheet = workbook.CreateSheet($"Sheet {chunkIndex + 1}");
                    CreateHeaderRow(properties, localizer, sheet);

                    int startIndex = chunkIndex * chunkSize;
                    int endIndex = Math.Min(startIndex + chunkSize, data.Count);
                    CreateDataRows(data, properties, startIndex, endIndex, sheet, chunkSize);
                }

                workbook.Write(fs, false);
            }
        }

        private static void CreateHeaderRow(PropertyInfo[] properties,
                                            IStringLocalizer localizer,
                                            ISheet sheet)
        {
            IRow headerRow = sheet.CreateRow(0);
            for (int colIndex = 0; colIndex < properties.Length; colIndex++)
            {
                ICell cell = headerRow.CreateCell(colIndex);
                // Header text is the localizer entry for the camel-cased property name, e.g.
                // PhoneNumber looks up phoneNumber.
                string s = properties[colIndex].Name.ToCamelCase();

                cell.SetCellValue(localizer[s]);
            }
        }

        private static void CreateDataRows<T>(IReadOnlyList<T> data,
                                                     PropertyInfo[] properties,
                                                     int start,
                                                     int end,
                                                     ISheet sheet,
                                                     int chunkSize)
        {
            for (int rowIndex = start; rowIndex < end; rowIndex++)
            {
                // Row 0 holds the header, so the item index modulo the sheet size, plus one,
                // places the item on its sheet: index 50,001 gives 1 + 1, row 2 of sheet 2.
                IRow row = sheet.CreateRow(rowIndex % chunkSize + 1);
                CreateDataCells(data, properties, rowIndex, row);
            }
        }

        private static void CreateDataCells<T>(IReadOnlyList<T> data,
                                                      PropertyInfo[] properties,
                                                      int rowIndex,
                                                      IRow row)
        {
            for (int colIndex = 0; colIndex < properties.Length; colIndex++)
            {
                ICell cell = row.CreateCell(colIndex);

                object value = properties[colIndex].GetValue(data[rowIndex]);


                // Collections of reference types are joined with ", ". A string is not matched
                // here, so it goes through ToString, and null becomes an empty cell. Every cell is
                // written as text.
                string formattedValue = value is IEnumerable<object> enumerable
                    ? string.Join(", ", enumerable)
                    : value?.ToString() ?? "";

                cell.SetCellValue(formattedValue);

            }
        }
    }
}
