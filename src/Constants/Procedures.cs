/*
 * Holds two stored procedure names as static read-only strings for database calls to refer to.
 */
namespace Lorvitor.Datastore.Constants
{
    public static class Procedures
    {
        public static readonly string GET_RECORDS_WITH_FILTERS = "get_records_with_filter_and_selected_params";
        public static readonly string GET_MIN_AND_MAX_VALUES_FOR_PARAMETER = "get_min_max_values_for_parameter";

    }
}
