/*
 * Contract for the tool version query and the startup process check.
 */
using Lorvitor.Datastore.Models;

namespace Lorvitor.Datastore.Services
{
    public interface ISettingsService
    {
        Task<Tuple<RecordProgress, string>> NoxturnalCMDVersion();
        Task<ProcessCheckModel> ProcessCheck();
    }
}
