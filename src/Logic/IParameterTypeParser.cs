/*
 * Declares a mapping from a ParameterTypes value to a UnitType.
 */
using Lorvitor.Datastore.Types;

namespace Lorvitor.Datastore.Logic
{
    public interface IParameterTypeParser
    {
        UnitType ParseParameterTypeToUnitType(ParameterTypes type);
    }
}
