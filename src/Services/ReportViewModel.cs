/*
 * Maps between the Report entity and a form sent to the frontend. The constructor copies every
 * stored field, while ToReport leaves Id unset and sets LastUpdated to the current time rather
 * than the view model's value.
 */
using System;
using Newtonsoft.Json.Linq;
using Lorvitor.Datastore.Entities;

namespace Lorvitor.Datastore.Services
{
    public class ReportViewModel
    {
        public ReportViewModel()
        {
        }

        public ReportViewModel(Report report)
        {
            Id = report.Id;
            Name = report.Name;
            Data = report.Data;
            LastUpdated = report.LastUpdated;
            IsActivated = report.IsActivated;
        }

        public int Id { get; set; }

        public string Name { get; set; }

        public string Data { get; set; }

        public bool? IsActivated { get; set; }
        public DateTime? LastUpdated { get; set; }

        /// <summary>
        /// Parse the view model to an entity class
        /// </summary>
        public Report ToReport()
        {
            return new Report
            {
                Name = Name,
                Data = Data,
                LastUpdated = DateTime.Now,
                IsActivated = IsActivated

            };
        }


    }
}
