namespace Lorvitor.Datastore.Models
{
    /// <summary>
    /// The checks of the process check, as bits; see ProcessCheckModel.Error.
    /// </summary>
    [Flags]
    public enum ProcessCheckErrorType
    {
        None = 0,
        ConnectionStringNotFound = 1,
        DatabaseConnectionError = 2,
        HasNotPermissionToDatabase = 4,
        PresetListError = 8,
        UserConfig = 16,
        CouldNotGetDefaultParameters = 32,
        NoParametersFromNoxturnal = 64,
        PresetListMissingDefault = 128,
        NoxturnalCLINotWorking = 256,
        MinimumVersionNotFulfilled = 512,
        UnknownError = 1024,
    }
}
