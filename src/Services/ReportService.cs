using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Lorvitor.Datastore.Entities;

namespace Lorvitor.Datastore.Services
{
    /// <summary>
    /// A service to manage all reports
    /// </summary>
    public class ReportService : IReportService, IDisposable
    {
        /// <summary>
        /// Database connection
        /// </summary>
        private readonly Context _context;

        /// <summary>
        /// A constructor for the report service
        /// </summary>
        /// <param name="context">Database connection</param>
        public ReportService(Context context)
        {
            _context = context;
        }

        /// <summary>
        /// Save or Updates a report
        /// </summary>
        /// <param name="model">The current report</param>
        /// <returns>The saved report</returns>
        public async Task<ReportViewModel> SaveOrUpdateReport(ReportViewModel model)
        {
            // Looks the report up by Id; a new report arrives with an Id that matches no row, so
            // it falls through to the insert branch.
            var rep = _context.Reports.SingleOrDefault(m => m.Id == model.Id);
            if (rep == null)
            {
                // ToReport does not copy Id, so the database assigns a fresh one and LastUpdated
                // is set to now.
                rep = model.ToReport();
                _context.Reports.Add(rep);
                // This save assigns the new Id before the view model is built from the entity
                // below.
                await _context.SaveChangesAsync();
            }
            else
            {
                // Only Name, Data and LastUpdated change on update; IsActivated on the stored row
                // is left as it was.
                rep.Name = model.Name;
                rep.Data = model.Data;
                rep.LastUpdated = DateTime.Now;
            }

            // Persists the update branch; on the insert branch nothing is pending, so this second
            // save writes nothing.
            await _context.SaveChangesAsync();
            return new ReportViewModel(rep);
        }

        /// <summary>
        /// Adds every report from the JSON whose Id is not already stored; reports whose Id already
        /// exists are skipped rather than overwritten.
        /// </summary>
        public async Task Import(string reportsJson)
        {
            var reports = JsonSerializer.Deserialize<List<Report>>(reportsJson);
            for (var i = 0; i < reports.Count; i++)
            {
                // Each check runs its own query against the database, so duplicate Ids inside the
                // same JSON are not detected before SaveChangesAsync.
                if (!_context.Reports.Any(m => m.Id == reports[i].Id))
                {
                    _context.Reports.Add(reports[i]);
                }
            }

            await _context.SaveChangesAsync();
            return;
        }


        /// <summary>
        /// Get all reports from the database
        /// </summary>
        /// <returns>All saved reports</returns>
        public List<ReportViewModel> GetAllReports()
        {
            List<Report> query = _context.Reports.ToList();
            List<ReportViewModel> result = new List<ReportViewModel>();
            foreach (var rep in query)
            {
                result.Add(new ReportViewModel(rep));
            }

            return result;
        }

        /// <summary>
        /// Delete reports
        /// </summary>
        /// <param name="ids">Comma separated report ids</param>
        /// <returns>Was successfull</returns>
        public async Task<bool> DeleteReport(string ids)
        {
            // Ids are parsed with int.Parse, so a blank entry or one with spaces, such as "1, 2",
            // makes the loop throw partway, after earlier reports are already deleted.
            var idsString = ids.Split(',');
            for (var i = 0; i < idsString.Length; i++)
            {
                var idInt = int.Parse(idsString[i]);
                var report = _context.Reports.SingleOrDefault(m => m.Id == idInt);
                if (report != null)
                {
                    _context.Remove(report);
                    // Saves after each removal, so every deletion up to a failing id stays
                    // committed.
                    await _context.SaveChangesAsync();
                }
            }


            // Returns true whenever no exception is thrown, even if none of the ids matched a
            // report.
            return true;
        }



        /// <summary>
        /// Export reports to json data
        /// </summary>
        /// <param name="ids">Comma separated report ids</param>
        /// <returns>report json data</returns>
        public string ExportReport(string ids)
        {
            // Unknown ids are skipped, so "3,99" with only 3 stored exports a one-element array; a
            // non-numeric id throws.
            var idsString = ids.Split(',');
            var reports = new List<Report>();
            for (var i = 0; i < idsString.Count(); i++)
            {
                var idInt = int.Parse(idsString[i]);
                var report = _context.Reports.SingleOrDefault(m => m.Id == idInt);
                if (report != null)
                {
                    reports.Add(report);
                }
            }

            // Produces the same List<Report> JSON shape that Import reads back.
            return JsonSerializer.Serialize(reports);
        }

        /// <summary>
        /// Removes context
        /// </summary>
        public void Dispose()
        {
            _context.Dispose();
        }
    }
}
