/*
 * Maps each Preset entity to a PresetViewModel, giving every one the same full parameter list and
 * keeping the input order.
 */
using Lorvitor.Datastore.Entities;
using Lorvitor.Datastore.ViewModels;
using System.Collections.Generic;

namespace Lorvitor.Datastore.DBHelper
{
    public class PresetHelper
    {

        public List<PresetViewModel> ListOfPresetsToViewListModels(List<Preset> presets, List<Parameter> parameters)
        {
            List<PresetViewModel> result = new List<PresetViewModel>();
            // An empty preset list yields an empty result.
            for (int i = 0; i < presets.Count; i++)
                result.Add(new PresetViewModel(presets[i],parameters));
            return result;
        }
    }
}
