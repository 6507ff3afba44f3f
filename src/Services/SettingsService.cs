/*
 * Runs the start-up requirement checks and gathers them into one ProcessCheckModel whose Error
 * collects bit flags. ProcessCheck moves in order through the connection string, database
 * connection and permissions, default parameters, the preset list, the Noxturnal application
 * version and the Noxturnal command line, using an injected service for each. Failures of the
 * database, parameter, preset and version calls are logged and turned into flags, so later checks
 * still run. A new or unreachable connection string ends the check early. NoxturnalCMDVersion and
 * CompareVersions are helpers that ProcessCheck calls.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Lorvitor.Datastore.Constants;
using Lorvitor.Datastore.Logic;
using Lorvitor.Datastore.Models;
using Lorvitor.Datastore.ViewModels;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Lorvitor.Datastore.Services
{
    public class SettingsService : ISettingsService
    {
        private INoxturnalCmdLogic _noxturnalLogic;
        private INoxturnalCmdConstants _noxturnalCmdConstants;
        private IDatabaseService _databaseService;
        private IPresetService _presetService;
        private ConfigurationRoot _configuration;
        private IParameterService _parameterService;
        private IApplicationLogic _applicationLogic;

        /// <summary>
        /// Constructor to handle setting an open a config file
        /// </summary>
        /// <param name="noxturnalCmdConstants">Hangle noxturnals commands</param>
        /// <param name="noxturnalLogic">Handle noxturnals process</param>
        public SettingsService(
            IConfiguration configuration,
            IApplicationLogic applicationLogic,
            INoxturnalCmdLogic noxturnalLogic,
            INoxturnalCmdConstants noxturnalCmdConstants,
            IDatabaseService databaseService,
            IPresetService presetService,
            IParameterService parameterService
       )
        {
            _noxturnalLogic = noxturnalLogic;
            _noxturnalCmdConstants = noxturnalCmdConstants;
            _databaseService = databaseService;
            _presetService = presetService;
            // The cast throws InvalidCastException unless the injected configuration is a
            // ConfigurationRoot.
            _configuration = (ConfigurationRoot)configuration;
            _parameterService = parameterService;
            _applicationLogic = applicationLogic;

        }


        /// <summary>
        /// Runs the Help command and retries it once, but only when the first run failed and its
        /// first output line is exactly "Time Out". On Finished, it returns the first output line
        /// as the version, or an empty string if there was no output. Any other progress value
        /// becomes Failed, with all output lines joined by commas, so ["a","b"] becomes "a,b".
        /// </summary>
        public async Task<Tuple<RecordProgress, string>> NoxturnalCMDVersion()
        {
            var result = await _noxturnalLogic.StartProcess(_noxturnalCmdConstants.Help);
            if (result.Item1 == RecordProgress.Failed && result.Item2.Count > 0 && result.Item2[0].Equals("Time Out")) result = await _noxturnalLogic.StartProcess(_noxturnalCmdConstants.Help);


            if (result.Item1 == RecordProgress.Finished)
            {
                var version = "";
                if (result.Item2.Count > 0) version = result.Item2[0];
                return new Tuple<RecordProgress, string>(RecordProgress.Finished, version);
            }
            else
            {
                var data = string.Join(',', result.Item2);
                return new Tuple<RecordProgress, string>(RecordProgress.Failed, data);
            }

        }


        /// <summary>
        /// Process check is for the settings to verify all requirements is met
        /// </summary>
        /// <returns>An object with the requirements</returns>
        public async Task<ProcessCheckModel> ProcessCheck()
        {

            // Error starts with no flags set; each check below ORs in its own flag.
            var model = new ProcessCheckModel();

            // A new connection string returns at once with only ConnectionStringNotFound, so no
            // database, preset or version checks run.
            if (_databaseService.CheckIfConnectionStringIsNew())
            {
                model.Error = ProcessCheckErrorType.ConnectionStringNotFound;
                return model;
            }

            DatabaseViewModel viewModel = new DatabaseViewModel();

            try
            {
                await _databaseService.GetConfigForDatabase(viewModel);
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                // Only this exact message is treated as a missing connection string and returns
                // early. Any other exception adds DatabaseConnectionError and the checks go on.
                if (e.Message.Equals("Failed to Connect to Database"))
                {
                    model.Error = ProcessCheckErrorType.ConnectionStringNotFound;
                    return model;
                }
                else { model.Error |= ProcessCheckErrorType.DatabaseConnectionError; }
            };


            // The status must match this exact text; any other value, including null, counts as a
            // connection error.
            if (viewModel.ConnectionStatus != "Connection Success") model.Error |= ProcessCheckErrorType.DatabaseConnectionError;
            // Sets the permission flag when the user cannot both read and write and is not an admin.
            if (!((viewModel.HasReadPermission ?? false) && (viewModel.HasWritePermission ?? false)) && !(viewModel.IsAdmin ?? false)) model.Error |= ProcessCheckErrorType.HasNotPermissionToDatabase;
            // An empty server name also sets the permission flag, but a null one does not.
            if (viewModel.ServerName != null && viewModel.ServerName.Length == 0) model.Error |= ProcessCheckErrorType.HasNotPermissionToDatabase;
            model.Database = viewModel;





            try
            {
                // If this throws, DefaultParameters stays null, which also skips the
                // empty-parameter check below.
                model.DefaultParameters = _parameterService.GetDefaultParameters(true);
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                model.Error |= ProcessCheckErrorType.CouldNotGetDefaultParameters;

            }

            var firstRun = _applicationLogic.ReadFromAppSettings("FirstRun");
            // Only the exact lowercase string "true" counts as a first run. On a first run, an
            // empty parameter list is not reported as an error.
            model.FirstRun = firstRun == "true";
            if (model.DefaultParameters != null && model.DefaultParameters.Count == 0 && firstRun != "true")
            {
                model.Error |= ProcessCheckErrorType.NoParametersFromNoxturnal;
            }



            /// Verify Preset List
            try
            {
                model.Presets = _presetService.GetPresetList();
                // && binds tighter than ||, so the flag is set when the list is non-null and
                // empty, or when no preset is named exactly "default". A null list makes Any
                // throw, which the catch turns into PresetListError.
                if (model.Presets != null && model.Presets.Count == 0 || !model.Presets.Any(m => m.Name.Equals("default")))
                {
                    model.Error |= ProcessCheckErrorType.PresetListMissingDefault;
                }
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
                model.Error |= ProcessCheckErrorType.PresetListError;
            }



            /// Verify if minimum version is satisfied
            try
            {
                var version = _applicationLogic.GetNoxturnalApplicationVersion();
                // CompareVersions returns true when the installed version is at least the minimum.
                if (CompareVersions(version, _noxturnalCmdConstants.MinimumRequiredVersion))
                {
                    model.NoxturnalVersion = $"({version})";
                }
                else
                {
                    model.NoxturnalVersion = $"(The minimum required version of Noxturnal is not satisfied: {version} < {_noxturnalCmdConstants.MinimumRequiredVersion})";
                    model.Error |= ProcessCheckErrorType.MinimumVersionNotFulfilled;
                }


                // This runs only if reading and comparing the version did not throw. An exception
                // from either step sets NoxturnalCLINotWorking instead.
                model.NoxturnalCMDVersion = await NoxturnalCMDVersion();
                if (model.NoxturnalCMDVersion != null && model.NoxturnalCMDVersion.Item1 != RecordProgress.Finished)
                {
                    model.Error |= ProcessCheckErrorType.NoxturnalCLINotWorking;
                }
            }
            catch (Exception e)
            {
                model.Error |= ProcessCheckErrorType.NoxturnalCLINotWorking;
                Log.Error(e.Message);
            }

            if (model.Error == ProcessCheckErrorType.None)
            {
                model.Error = ProcessCheckErrorType.None;
            }


            return model;
        }


        /// <summary>
        /// Compares dot-separated integer versions from left to right and returns true when
        /// version1 is greater than or equal to version2. For example, "6.1.0" against "6.2"
        /// returns false at the second part. A part that is not an integer throws FormatException.
        /// </summary>
        public static bool CompareVersions(string version1, string version2)
        {
            string[] v1Parts = version1.Split('.');
            string[] v2Parts = version2.Split('.');

            int[] v1Numbers = Array.ConvertAll(v1Parts, int.Parse);
            int[] v2Numbers = Array.ConvertAll(v2Parts, int.Parse);

            for (int i = 0; i < Math.Min(v1Numbers.Length, v2Numbers.Length); i++)
            {
                if (v1Numbers[i] < v2Numbers[i])
                {
                    return false; // version1 is smaller
                }
                else if (v1Numbers[i] > v2Numbers[i])
                {
                    return true; // version1 is larger
                }
            }
            // Parts beyond the shorter length are ignored, so "1.2" against "1.2.5" counts as
            // equal and returns true.
            return true;
        }

    }
}
