using System;
using ElectronNET.API.Entities;
using Lorvitor.Datastore.ViewModels;

namespace Lorvitor.Datastore.Models
{
    /// <summary>
    /// Export save dialog model
    /// </summary>
    public class ExportSaveDialog
    {
        /// <summary>
        /// Export type
        /// </summary>
        public ExportType Type { get; set; }
    
        public ExportReportType ExportReportType { get; set; }
        /// <summary>
        /// The output path for the export
        /// </summary>
        public string? OutputPath { get; set; }
        /// <summary>
        /// Export file type
        /// </summary>
        public string EXT
        {
            get
            {
                // Only Excel maps to "xlsx"; every other report type, including values added
                // later, falls back to "csv".
                switch (ExportReportType)
                {
                    case ExportReportType.Excel:
                        {
                            return "xlsx";
                        }
                    default:
                        {
                            return "csv";
                        }
                }
            }
        }
    }
}
