using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Lorvitor.Datastore.Services;
using Lorvitor.Datastore.ViewModels;

namespace Lorvitor.Datastore.Models
{
    /// <summary>
    /// Whem Noxturnal starts the settings view is opened to check that the minimum requirements is met
    /// </summary>
    public class ProcessCheckModel
    {
        /// <summary>
        /// The connection string is used to open a link to a sql server
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// Database credentials that is mapped to view
        /// </summary>
        public DatabaseViewModel Database { get; set; }

        /// <summary>
        /// Sets the default parameters that have been sent from Noxturnal Server
        /// </summary>
        public List<ParameterViewModel> DefaultParameters { get; set; }

        /// <summary>
        /// Sets the database Presets
        /// </summary>
        public List<PresetViewModel> Presets { get; set; }

        /// <summary>
        /// Error as bits
        /// <para>0 None : </para>
        /// <para>1 Connection String Not Found :  No Config created when Noxturnal are starting for the first time </para>
        /// <para>2 Database Connection Error : Cannot connect to database </para>
        /// <para>4 Has Not Permission To Databasee : Insufficient credentials </para>
        /// <para>8 Preset List Error : Issue with database preset 'Default' </para>
        /// <para>16 User Config : Sets the computer name to identify the database to connect to</para>
        /// <para>32 Could Not Get Default Parameters : An error occured when trying to get the default parameters </para>
        /// <para>64 No Parameters From Noxturnal : No parameters are connected with the Noxturnal application</para>
        /// </summary>
        public ProcessCheckErrorType Error { get; set; }

        /// <summary>
        /// Gets the error message as a string to indicate an issue
        /// </summary>
        public string ErrorMessageString { get; set; }

        /// <summary>
        /// Is it first run
        /// </summary>
        public bool FirstRun { get; set; }

        /// <summary>
        /// Noxturnal CMD version
        /// </summary>
        public Tuple<RecordProgress, string> NoxturnalCMDVersion { get; set; }

        /// <summary>
        /// The version of Noxturnal
        /// </summary>
        public string NoxturnalVersion { get; set; }

        /// <summary>
        /// Gets a class for the HTML view
        /// </summary>
        /// <param name="type">Error type</param>
        /// <returns>Css class</returns>
        public string GetListItemClass(ProcessCheckErrorType type)
        {

            // Because Error is a bit set, several types can report "error" at once. HasFlag on
            // None (0) is always true, so None always returns "success".
            if (!Error.HasFlag(type))
                return "success";
            return "error";
        }

        /// <summary>
        /// Gets the error message as a string to indicate an issue
        /// </summary>
        /// <param name="type">Error type</param>
        /// <returns>Error description</returns>
        public string ErrorMessage(ProcessCheckErrorType type)
        {
            // Each case must be a single flag value; a combined value matches no case and returns
            // an empty string.
            switch (type)
            {
                case ProcessCheckErrorType.ConnectionStringNotFound:
                    {
                        return "Please verify that your connection string is correct";
                    }
                case ProcessCheckErrorType.DatabaseConnectionError:
                    {
                        return "Cannot connect to Database verify your database connection";
                    }
                case ProcessCheckErrorType.HasNotPermissionToDatabase:
                    {
                        return "User has not permission to the database";
                    }
                case ProcessCheckErrorType.PresetListError:
                    {
                        return "Preset does not exist in the database";
                    }
                case ProcessCheckErrorType.UserConfig:
                    {
                        return "User config not found";
                    }
                case ProcessCheckErrorType.CouldNotGetDefaultParameters:
                    {
                        return "No Default parameters";
                    }
                case ProcessCheckErrorType.NoParametersFromNoxturnal:
                    {
                        return "Could not get parameters from Noxturnal";
                    }
                case ProcessCheckErrorType.PresetListMissingDefault:
                    {
                        return "The default preset is missing in the database";
                    }
                case ProcessCheckErrorType.NoxturnalCLINotWorking:
                    {
                        return "Noxturnal CLI not working";
                    }
                case ProcessCheckErrorType.UnknownError:
                    {
                        return "Error is unknown";
                    }
            }


            // None and any value not listed above give an empty message, which the view can use to
            // show no error text.
            return String.Empty;
        }
    }
}
