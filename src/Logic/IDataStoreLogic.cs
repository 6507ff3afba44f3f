using Lorvitor.Datastore.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Lorvitor.Datastore.Logic
{
    public interface IDataStoreLogic
    {

        /// <summary>
        /// Checks current path. If there is no path or not successful ping, it returns false. 
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        Task<Tuple<bool, List<string>, string>> GetAllRecordNamesFromPath(string path);

        /// <summary>
        /// Returns true if there is a connection to the location else the dataset is set to inactive.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        Task<bool> CheckIfDirectoryExistWithPing(string path);

    }
}
