/*
 * Plain data classes for a paged, filtered and sorted record table, with no logic of their own;
 * RecordModel and RecordViewModel both carry Rows, Offset, SortColumn and TotalRows alongside
 * their filters.
 */
using System.Collections.Generic;
using Lorvitor.Datastore.Models;
using Lorvitor.Datastore.Services;
using Lorvitor.Datastore.Types;

namespace Lorvitor.Datastore.ViewModels
{
    public class RecordViewModel
    {
        public RecordViewModel()
        {

        }

        public List<RecordHeaderViewModel> Header { get; set; }

        public List<string> Items { get; set; }
        public int Rows { get; set; }
        public int Offset { get; set; }
        public SortColumn SortColumn { get; set; }

        /// <summary>
        /// Nullable, so a response can leave the total unset.
        /// </summary>
        public int? TotalRows { get; set; }
        public List<FilterModel> Filters { get; set; }

    }

    public class RecordModel
    {
        public List<FilterModel> Filters { get; set; }
        public int Rows { get; set; }
        public int Offset { get; set; }
        public SortColumn SortColumn { get; set; }
        public List<string> Active { get; set; }

        public int? TotalRows { get; set; }
        public List<RecordHeaderModel> RecordHeaders { get; set; }
        /// <summary>
        /// Nullable, so a request may leave this unset as well as true or false.
        /// </summary>
        public bool? IsAllRecords { get; set; }
    }

    public class ParameterValueViewModel
    {
            public string  Values { get; set; }
            public string Name { get; set; }
    }

    public class RecordHeaderModel
    {
        public string Name { get; set; }
        public bool IsIdentifier { get; set; }
    }

    public class RecordHeaderViewModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsIdentifier { get; set; }
        /// <summary>
        /// Typed as the UnitType enum here, whereas PresetsHeader stores FilterType as a plain int.
        /// </summary>
        public UnitType FilterType { get; set; }
        public List<FilterModel> Filters { get; set; }
        public int Rows { get; set; }
        public int Offset { get; set; }
        /// <summary>
        /// Holds a column id, nullable where no sort column is given; SortColumn uses a
        /// non-nullable Id.
        /// </summary>
        public int? SortColumnId { get; set; }
        public int? TotalRows { get; set; }
    }

    public class RecordItemViewModel
    {
        public string Id { get; set; }
        public string Value { get; set; }

    }

    public class SortColumn
    {
        public int Id { get; set; }
        public bool Desc { get; set; }
    }
}
