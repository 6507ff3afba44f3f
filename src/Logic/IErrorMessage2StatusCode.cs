using Lorvitor.Datastore.Models;
using System.Collections.Generic;

namespace Lorvitor.Datastore.Logic
{
    public interface IErrorMessage2StatusCode
    {
        /// <summary>
        /// Returns a list of status codes that can be returned from the ExtractEDFCommand method in Noxturnal
        /// </summary>
        string this[int index] { get; }


        /// <summary>
        /// This method searches for a parameter that starts with "error =" and returns the value after
        /// </summary>
        /// <param name="errorMessage">E.g. a message containing error=14
        /// Would've been 14</param>
        int GetErrorCodeFromMessage(string errorMessage);


        /// <summary>
        /// This method returns error message based on the error recived in parameters.
        /// </summary>
        /// <param name="errorMessage">the error in string that was received from the cmd process</param>
        /// <param name="recordId"></param>
        string ConvertErrorMessage(string errorMessage, string recordId);
        
        
        /// <summary>
        /// This method converts the message from the single records to a readable message in the LorvitorDBs UI.
        /// </summary>
        /// <param name="model">A list of ErrorMessagModels, each ErrorMessageModel is the errore/errors from several records</param>
        string ConvertListOfErrorMessage(List<ErrorMessageModel> model);
    }
}
