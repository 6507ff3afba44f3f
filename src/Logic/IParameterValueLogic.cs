using Lorvitor.Datastore.Types;
using System;

namespace Lorvitor.Datastore.Logic
{

    public interface IParameterValueLogic
    {

        /// <summary>
        /// Detects the type of a raw value and returns it with its unit.
        /// </summary>
        ParameterTypeModel ConvertToUnitFromRaw(string value);

        /// <summary>
        /// Converts units types in SI format to a readable value for the graphic user interface.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        string ConvertFromUnitToReadableString(string value, UnitType type);

        /// <summary>
        /// Takes a value in UnitType format and converts it to a type
        /// This is primaraly used to convert the value written in the html input field to a type that can be sent
        /// back to "Noxturnal" for doing a recalculation.
        /// </summary>
        /// <param name="unitType"></param>
        /// <returns></returns>
        Type UnitType2Type(UnitType unitType);

        /// <summary>
        /// This method takes sesonal value as an object and transforms the value to a type.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        object ParseValueFromSQLToType(object value, Type type);

        /// <summary>
        /// This method converts tick to a date with dots between
        /// E.g. 2013-6-20 22:57:0.0000
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        string TicksToDateWithDotBetween(string value);


        /// <summary>
        /// Takes whole minutes and returns them as an hours string.
        /// </summary>
        string FromMinutesToHours(int minutes);

        string FromSecondsToColon(string secondsString);

        /// <summary>
        /// Both Try methods follow the usual Try pattern: they return false on no match and report
        /// the detected type through the out value.
        /// </summary>
        bool TryTimeSpanPatterns(string value, out ParameterTypes type);
        bool TryDateTimePatterns(string value, out ParameterTypes type);

        /// <summary>
        /// The record model for a filter only works with text, this method converts 2023-06-02 00:00:00 to right number
        /// </summary>
        /// <param name="timeSpanValue"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        string ConvertTimeSpanToNumber(string timeSpanValue, ParameterTypes type);

        /// <summary>
        /// Takes a timespan as a string and returns it with a custom separator
        /// </summary>
        /// <param name="timespan"></param>
        /// <param name="separator"></param>
        /// <returns></returns>
        string FormatTimeSpan(string timespan, char separator);

        string ConvertFromHMFormat(string duration);

        /// <summary>
        /// Returns the total seconds as a string, for example h 2 and m 15 give 8100.
        /// </summary>
        string CalculateSeconds(int h, int m);

        /// <summary>
        /// Support method for converting a date value to long value, the method tries to detect if the value is a timespan value and then it just runs TimeSpan().Ticks to the value
        /// Else it asumes a posix value which is numbers and runs a convert.ToInt64 on it.
        /// 
        /// It will return -1 if a value couldnt be converted
        /// 
        /// 
        /// </summary>
        /// <param name="dateValue"></param>
        /// <returns></returns>
        string ConvertDateToNumber(string dateValue, ParameterTypes type);

        /// <summary>
        /// Parses a date value according to the given parameter type.
        /// </summary>
        string ParseDateValue(string dataValue, ParameterTypes types);
        /// <summary>
        /// Follows the same Try pattern for plain numbers.
        /// </summary>
        bool TryNumber(string value, out ParameterTypes type);


        /// <summary>
        /// This method test a pattern against the incoming value.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="pattern"></param>
        /// <returns></returns>
        bool RegularExpressionTest(string value, string pattern);
    }

}
