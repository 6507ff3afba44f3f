/*
 * Writes a DataTable out as an ExportModel describes.
 */
using System.Data;
using Lorvitor.Datastore.Models;

namespace Lorvitor.Datastore.Services
{
    public interface IExportService
    {
        void Export(ExportModel model, DataTable table);
    }
}
