/*
 * Exception for preset failures; the message constructor prefixes its text with "Preset Error: ".
 */
namespace Lorvitor.Datastore.Exceptions
{
    public class PresetException : Exception
    {
        public PresetException()
        {
        }

        public PresetException(string message) : base(String.Format("Preset Error: {0}", message))
        {
        }
    }
}
