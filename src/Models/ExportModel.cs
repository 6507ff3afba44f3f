using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Lorvitor.Datastore.ViewModels;

namespace Lorvitor.Datastore.Models
{
    /// <summary>
    /// Export model to export a signal data to HDF5 or CSV
    /// </summary>
    public class ExportModel : RecordModel
    {
        /// <summary>
        /// Record name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Header ids and names of the record that go along with the export.
        /// </summary>
        public List<int> RecordHeaderIds { get; set; }
        public List<string> RecordHeaderNames { get; set; }

        /// <summary>
        /// Export directory
        /// </summary>
        public string OutputPath { get; set; }

        /// <summary>
        /// Export type
        /// </summary>
        public ExportType Type { get; set; }

        /// <summary>
        /// Selects the report file format; ExportSaveDialog derives the file extension from the
        /// same type.
        /// </summary>
        public ExportReportType ExportReportType { get; set; }


    }

}
