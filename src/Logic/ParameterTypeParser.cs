/*
 * Reduces the detailed ParameterTypes form detected in a raw value to the coarser UnitType. The
 * four time-span forms become TIMESPAN and the six date forms become DATETIME. NONE, STRING and
 * NUMBER map to the UnitType of the same name.
 */
using Lorvitor.Datastore.Models;
using Lorvitor.Datastore.Types;
using System.Timers;
using static System.Net.Mime.MediaTypeNames;

namespace Lorvitor.Datastore.Logic
{
    public class ParameterTypeParser : IParameterTypeParser
    {
        public UnitType ParseParameterTypeToUnitType(ParameterTypes type)
        {

            switch (type)
            {
                case ParameterTypes.NONE:
                    return UnitType.NONE;
                case ParameterTypes.STRING:
                    return UnitType.STRING;

                case ParameterTypes.NUMBER:
                    return UnitType.NUMBER;

                case ParameterTypes.TIMESPAN_WITH_H:
                case ParameterTypes.TIMESPAN_WITH_M:
                case ParameterTypes.TIMESPAN_WITH_H_AND_M:
                case ParameterTypes.TIMESPAN_WITH_COLON_FORMATTING:
                    return UnitType.TIMESPAN;

                case ParameterTypes.Date_WITH_DOT_BETWEEN:
                case ParameterTypes.Date_WITH_DOT_BETWEEN_AND_TIME:
                case ParameterTypes.DATE_WITH_SLASH_BETWEEN:
                case ParameterTypes.DATE_WITH_SLASH_BETWEEN_AND_TIME:
                case ParameterTypes.DATE_WITH_DASH_BETWEEN:
                case ParameterTypes.DATE_WITH_DASH_BETWEEN_AND_TIME:
                    return UnitType.DATETIME;
                // Any ParameterTypes value not listed above is treated as STRING.
                default:
                    return UnitType.STRING; // defulat type.
            }
        }
    }
}
