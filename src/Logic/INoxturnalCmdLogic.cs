/*
 * Declares starting a command as a process and returning its progress status together with a list
 * of strings.
 */
using Lorvitor.Datastore.Services;
using Lorvitor.Datastore.ViewModels;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;

namespace Lorvitor.Datastore.Logic
{
    public interface INoxturnalCmdLogic
    {
        Task<Tuple<RecordProgress, List<string>>> StartProcess(string command);

    }
}
