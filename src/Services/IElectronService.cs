/*
 * Contract for the desktop shell: starting it, wiring events, closing the check window and
 * reporting errors.
 */
using Lorvitor.Datastore.Models;

namespace Lorvitor.Datastore.Services
{
    public interface IElectronService
    {
        void CloseProcessCheckWindow();
        void Events();
        ReleasedModel GetDateAndVersion();
        bool GetWindowOpen { get; }
        void HandlingError(Exception ex);
        Task RunElectron();
    }
}
