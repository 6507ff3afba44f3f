using Lorvitor.Datastore.Models;

namespace Lorvitor.Datastore.Logic
{
    /// <summary>
    /// Maps the vendor tool's "|"-separated error output to numeric status codes and user messages.
    /// </summary>
    public class ErrorMessage2StatusCode : IErrorMessage2StatusCode
    {

        readonly string Separator = "|";
        /// <summary>
        /// Each entry lists the fragments that must appear, in order, in the first split segments.
        /// Keys are tried in insertion order, so 601 is checked before the looser 6010.
        /// </summary>
        readonly Dictionary<int, List<string>> ErrorSequence = new()
        {
           {600, new List<string>{"Task: Open Recording", "Fail"}},// Directory does not contains recording files
           {601, new List<string>{"Task: Open Recording", "Time Out"}},// Timed Out: It's possible that the Noxturnal study is locked, you need to close the study in Noxturnal if it's already open if not you need to open it in Noxturnal and close again.
           {6010, new List<string>{"Time Out"}},// Timed Out: It's possible that the Noxturnal study is locked, you need to close the study in Noxturnal if it's already open if not you need to open it in Noxturnal and close again.
           {602, new List<string>{"Error: Code=0, Comment=Object reference not set to an instance of an object.,"}},// Noxturnal Cannot open config
        };
        /// <summary>
        /// 603 has no sequence here and is the fallback code for unmatched messages.
        /// </summary>
        readonly Dictionary<int, string> Errors = new()
        {
            {600, "Directory does not contain recording files"}, // Directory does not contains recording files
            {601, "Timed Out: It's possible that the Noxturnal study is locked, you need to close the study in Noxturnal if it's already open if not you need to open it in Noxturnal and close again."},// Timed Out: It's possible that the Noxturnal study is locked, you need to close the study in Noxturnal if it's already open if not you need to open it in Noxturnal and close again.
            {6010, "Timed Out: It's possible that the Noxturnal study is locked, you need to close the study in Noxturnal if it's already open if not you need to open it in Noxturnal and close again."},// Timed Out: It's possible that the Noxturnal study is locked, you need to close the study in Noxturnal if it's already open if not you need to open it in Noxturnal and close again.
            {602, "Noxturnal Cannot open config"}, // Noxturnal Cannot open config
            {603, "No information" }
        };
        public string this[int index]
        {
            // Throws KeyNotFoundException for a code not in this table.
            get => Errors[index];
        }

        public int GetErrorCodeFromMessage(string errorMessage)
        {

            string[] errorMessages = errorMessage.Split(Separator);

            foreach (var errorCode in ErrorSequence.Keys)
            {
                for (int i = 0; i < ErrorSequence[errorCode].Count; i++)
                {
                    // Contains, not equality: "Task: Open Recording (x)|Fail" still matches 600.
                    if (errorMessages.Length <= i || errorMessages[i].Contains(ErrorSequence[errorCode][i]) == false)
                    {
                        break;
                    }
                    if (i == ErrorSequence[errorCode].Count - 1)
                    {
                        return errorCode;
                    }
                }
            }


            return 603; // No Information
        }

        public string ConvertErrorMessage(string errorMessage, string recordId)
        {
            string[] errorMessages = errorMessage.Split(Separator);

            foreach (var errorCode in ErrorSequence.Keys)
            {
                for (int i = 0; i < ErrorSequence[errorCode].Count(); i++)
                {
                    if (errorMessages.Length <= i || errorMessages[i].Contains(ErrorSequence[errorCode][i]) is false)
                    {
                        break;
                    }
                    if (i == ErrorSequence[errorCode].Count() - 1)
                    {
                        return $"Record: {recordId} has Error Status {errorCode}";
                    }
                }
            }
            // Unmatched messages are echoed in full instead of being given a code.
            return "Record: " + recordId + " has error " + errorMessage;
        }

        public string ConvertListOfErrorMessage(List<ErrorMessageModel> model)
        {
            string errors = "";
            for (int i = 0; i < model.Count(); i++)
            {

                // Writes "null" back into the caller's model so the message can be split.
                if (model[i].Message is null)
                {
                    model[i].Message = "null";
                }
                errors += ConvertErrorMessage(model[i].Message, model[i].Id) + "\r\n";
            }
            return errors;
        }
    }
}
