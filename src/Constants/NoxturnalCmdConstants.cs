/*
 * Supplies the noxturnalcmd help command text and a minimum version string through
 * INoxturnalCmdConstants; the constructor does nothing.
 */
using Lorvitor.Datastore.Services;

namespace Lorvitor.Datastore.Constants
{
    public class NoxturnalCmdConstants : INoxturnalCmdConstants
    {
        public NoxturnalCmdConstants()
        {
        }

        public string Help => "help";
        public string MinimumRequiredVersion => "6.3.1.34323";
        
    }
}
