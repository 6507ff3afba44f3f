namespace Lorvitor.Datastore.Constants
{
    public static class ErrorConstants
    {

        /// <summary>
        /// A status update message was received but the message content was null. 
        /// Go over the code Noxturnal.Cmd.StatusOperation.cs and make sure that the Console write line method will not receive a null value.
        /// </summary>
        public static readonly string StatusUpdateNull = "E.1.0";

    }
}
