using Lorvitor.Datastore.Constants;
using Lorvitor.Datastore.ViewModels;
using System.Collections.Generic;
using System.Text;

namespace Lorvitor.Datastore.DBHelper
{
    public interface IDBParameterHelper
    {

        /// <summary>
        /// Adds the procedure parameter for the min/max query of the parameter with the given id.
        /// </summary>
        void MINMAXProcedureParameter(BuildSqlProcedureHelper helper, int id);

        /// <summary>
        /// Appending the name of the input parameters for the get_records_with_filter_and_selected_params stored procedure.
        /// Based on the SelectedParameter in the UI view.
        /// 
        /// </summary>
        /// <returns></returns>
        void AddProcedureParameter(BuildSqlProcedureHelper helper, RecordModel model, List<ParameterViewModel> paramViewModel);

        /// <summary>
        /// This method build the filter for the procedure, based on RecordsFilterModel
        /// </summary>
        /// <param name="builder"></param>
        /// <param name="Filters"></param>
        /// <param name="paramViewModels"></param>
        void FilterBuilder(StringBuilder builder, List<Models.FilterModel> Filters, List<ParameterViewModel> paramViewModels);
    }

}
