/*
 * Writes a DataTable to the output path given in ExportModel, either as an Excel workbook built
 * with ClosedXML or as a CSV file through a DataTable extension, depending on the requested report
 * type; Dispose releases the injected context.
 */
using System;
using System.Data;
using Lorvitor.Datastore.Extensions;
using Lorvitor.Datastore.Models;

namespace Lorvitor.Datastore.Services
{
    public class ExportService:IExportService, IDisposable
    {
        private readonly Entities.Context _context;
        private readonly IRecordService _recordService;

        public ExportService(Entities.Context context)
        {
            _context = context;
        }

        /// <summary>
        /// Only the Excel and CSV report types are handled; any other value throws before anything
        /// is written.
        /// </summary>
        public void Export(ExportModel model, DataTable table)
        {
            if (model.ExportReportType == Models.ExportReportType.Excel)
            {
                ExportExcel(model, table);
            }
            else if(model.ExportReportType == Models.ExportReportType.CSV)
            {
                ExportToCSV(model, table);
            }else
            {
                throw new Exception("Not supported");
            }
        }

        public void ExportExcel(ExportModel model, DataTable dt)
        {
            ClosedXML.Excel.XLWorkbook oWB = new ClosedXML.Excel.XLWorkbook();
            // The whole table becomes a single worksheet named "BelroNia"; headers and rows come
            // from the DataTable as they are.
            oWB.Worksheets.Add(dt, "BelroNia");
            oWB.SaveAs(model.OutputPath);
        }

        public void ExportToCSV(ExportModel model, DataTable dt)
        {
            // ToCSV is an extension method from the Datastore extensions namespace and receives
            // the target path unchanged.
            dt.ToCSV(model.OutputPath);
        }

        /// <summary>
        /// Disposing this service also disposes the context passed to the constructor, so that
        /// context must not be used afterwards.
        /// </summary>
        public void Dispose()
        {
            _context.Dispose();
        }
    }
}
