namespace Lorvitor.Datastore.Constants
{
    public interface IDbConstants
    {

        /// <summary>
        /// This table is sores all parameters that are returned from a record (.lorvitor_edf file) in the Noxturnal application.
        /// </summary>
        string ParametersValuesTable { get; }
        /// <summary>
        /// JSON text used as the default preset content.
        /// </summary>
        string PresetDefaultData { get; }

    }
}
