namespace Lorvitor.Datastore.Constants
{
    public interface INoxturnalCmdConstants
    {
        /// <summary>
        /// This command display the noxturnalcmd Help menu
        /// </summary>
        string Help { get; }
         
        /// <summary>
        /// The minimum required version of the noxturnalcmd. Returned from the help menu window.
        /// </summary>
        string MinimumRequiredVersion { get; }


    }
}
