/*
 * Converts raw parameter text into a normalized stored value and converts stored values back into
 * display text. ConvertToUnitFromRaw tries time-span patterns, then date patterns, then a number,
 * then plain text. It stores time spans as a count of seconds and dates as DateTime ticks, both as
 * strings, and ParameterTypeParser reduces the detected form to a UnitType.
 * ConvertFromUnitToReadableString reverses this for display: seconds become hh:mm and ticks become
 * a short date in the culture from IApplicationLogic. In the raw-to-stored converters, parse
 * errors are logged and give an empty string instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic;
using Lorvitor.Datastore.Models;
using Lorvitor.Datastore.Types;


namespace Lorvitor.Datastore.Logic
{
    public class ParameterValueLogic : IParameterValueLogic
    {
        private readonly IApplicationLogic _applicationLogic;
        private readonly IParameterTypeParser _parameterTypeParser;

        public ParameterValueLogic(IApplicationLogic applicationLogic,IParameterTypeParser parameterTypeParser)
        {
            _applicationLogic = applicationLogic;
            _parameterTypeParser = parameterTypeParser;

        }
        /// <summary>
        /// Order matters here: "12:30" matches the colon time-span pattern before any date or
        /// number test. Null or empty input leaves Value null and Type NONE. Text that matches a
        /// pattern but fails to convert keeps that pattern's type with Value "".
        /// </summary>
        public ParameterTypeModel ConvertToUnitFromRaw(string value)
        {
            ParameterTypeModel model = new();

            model.Value = null;

            ParameterTypes type = ParameterTypes.NONE;

            if (string.IsNullOrEmpty(value) is false)
            {
                if (TryTimeSpanPatterns(value, out type))
                {
                    model.Value = ConvertTimeSpanToNumber(value, type);
                }
                else if (TryDateTimePatterns(value, out type))
                {
                    model.Value = ConvertDateToNumber(value, type);
                }
                else if (TryNumber(value, out type))
                {
                    // The stored number is the input with a decimal comma turned into a point and
                    // outer whitespace trimmed, e.g. " 3,5 " becomes "3.5".
                    model.Value = value.Replace(',', '.').TrimEnd().TrimStart();

                }
                else if (string.IsNullOrEmpty(value) is false)
                {
                    // Any other non-empty text is stored unchanged as a string.
                    type = ParameterTypes.STRING;
                    model.Value = value;
                }

            }

            model.Type = _parameterTypeParser.ParseParameterTypeToUnitType(type);

            return model;
        }

        /// <summary>
        /// Null, empty or whitespace input gives null whatever the type.
        /// </summary>
        public string ConvertFromUnitToReadableString(string value, UnitType type)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            switch (type)
            {
                case UnitType.NONE:
                    return value;
                case UnitType.STRING:
                    return value;
                case UnitType.NUMBER:
                    if (string.IsNullOrEmpty(value))
                    {
                        value = null;
                    }

                    // "N/A" and text that does not parse as a double both give null. A parseable
                    // value is returned exactly as given.
                    if (value.Equals("N/A"))
                    {
                        return null;
                    }

                    string ValString = value.ToString(_applicationLogic.GetCultureInfo());
                    double result = 0;
                    if (double.TryParse(ValString, out result))
                    {
                        return ValString;
                    }
                    else
                    {
                        return null;
                    }
                case UnitType.TIMESPAN:
                    if (string.IsNullOrEmpty(value))
                    {
                        value = "0";
                    }

                    // Seconds become hh:mm, e.g. "45000" gives "12:30".
                    return FromSecondsToColon(value);

                case UnitType.DATETIME:
                    if (string.IsNullOrEmpty(value))
                    {
                        return "#NaN";
                    }
                    // Ticks become a date-only text in the application culture.
                    return TicksToDateWithDotBetween(value);
                default:
                    return value;
            }
        }
        /// <summary>
        /// Gives the CLR type that holds a unit's values. NUMBER maps to double and TIMESPAN to
        /// TimeSpan, while DATETIME, NONE and every other unit map to string.
        /// </summary>
        public Type UnitType2Type(UnitType unitType)
        {
            switch (unitType)
            {
                case UnitType.NONE:
                    return typeof(string);
                case UnitType.STRING:
                    return typeof(string);
                case UnitType.NUMBER:
                    return typeof(double);
                case UnitType.TIMESPAN:
                    return typeof(TimeSpan);
                case UnitType.DATETIME:
                    return typeof(string);
                default:
                    return typeof(string);
            }
        }

        // What need to be converted to number from database (all units are concidered numbers)
        public object ParseValueFromSQLToType(object value , Type type)
        {
            // The casts below unbox, so the boxed value must be exactly a long for DateTime, an
            // int for TimeSpan and a double for Double, or an InvalidCastException follows. A null
            // value throws on every branch.
            if (type == typeof(string))
            {
                return value.ToString();
            }
            if (type == typeof(DateTime))
            {
                return new DateTime((long)value);
            }
            if (type == typeof(TimeSpan))
            {
                // The int is read as seconds, e.g. 45000 gives 12:30:00.
                return TimeSpan.FromSeconds((int)value);
            }
            if (type == typeof(Double))
            {
                return (double)value;
            }
            
            return value.ToString();
        }

        public string TicksToDateWithDotBetween(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            // The text must be a whole tick count; otherwise long.Parse throws and the exception
            // reaches the caller.
            long ticks = long.Parse(value);

            DateTime date = new(ticks);

            // The "d" format drops the time of day.
            return date.ToString("d", _applicationLogic.GetCultureInfo());
        }
        /// <summary>
        /// A value of -1 marks no value. Because minutes / 60 is already integer division, 135
        /// gives hours 2 and remainingMinutes 15, i.e. "2h 15m".
        /// </summary>
        public string FromMinutesToHours(int minutes)
        {
            if (minutes == -1)
            {
                return "Undefined";
            }

            var hours = Math.Floor((float) (minutes / 60));

            var remainingMinutes = Math.Floor(minutes - (hours * 60));

            return $"{hours}h {remainingMinutes}m";
        }
        /// <summary>
        /// A value of -1 marks no value and gives an empty string. Hours are not capped at 24 and
        /// leftover seconds are dropped, so 91800 gives "25:30" and 59 gives "00:00". Non-integer
        /// text makes int.Parse throw.
        /// </summary>
        public string FromSecondsToColon(string secondsString)
        {

            int seconds = int.Parse(secondsString);

            if (seconds == -1)
            {
                return "";
            }



            var h = (seconds / 3600);
            var m = ((seconds % 3600) / 60);

            return String.Format("{0:D2}:{1:D2}", h, m);
        }

        /// <summary>
        /// Tests the forms "7h", "45m", "7h 45m" (exactly one whitespace character between the
        /// parts) and "hh:mm" with at least two hour digits, and reports the first match. "7:30"
        /// matches none of them and, failing the date and number tests too, ends up as a string.
        /// </summary>
        public bool TryTimeSpanPatterns(string value , out ParameterTypes type)
        {
            type = ParameterTypes.NONE;

            List<Tuple<ParameterTypes, string>> patterns = new List<Tuple<ParameterTypes, string>>
            {
                new Tuple<ParameterTypes, string>(ParameterTypes.TIMESPAN_WITH_H,"^(\\d+h)$"),
                new Tuple<ParameterTypes, string>(ParameterTypes.TIMESPAN_WITH_M,"^(\\d+m)$"),
                new Tuple<ParameterTypes, string>(ParameterTypes.TIMESPAN_WITH_H_AND_M,"^(\\d+h\\s\\d+m)$"),
                new Tuple<ParameterTypes, string>(ParameterTypes.TIMESPAN_WITH_COLON_FORMATTING,"^([0-9][0-9]+:[0-9][0-9])$")
            };

            foreach (var p in patterns)
            {
                if (RegularExpressionTest(value, p.Item2))
                {
                    type = p.Item1;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Accepts dot, slash or dash dates with one- or two-digit parts and a four-digit year,
        /// optionally followed by a 12-hour time with seconds and AM or PM. The pattern does not
        /// decide whether day or month comes first; ConvertDateToNumber fixes that for each
        /// separator.
        /// </summary>
        public bool TryDateTimePatterns(string value, out ParameterTypes type)
        {
            type = ParameterTypes.NONE;

            List<Tuple<ParameterTypes, string>> patterns = new List<Tuple<ParameterTypes, string>>
            {
                new Tuple<ParameterTypes, string>(ParameterTypes.Date_WITH_DOT_BETWEEN,"^([0-9]{1,2}\\.[0-9]{1,2}\\.[0-9]{4})$"),
                new Tuple<ParameterTypes, string>(ParameterTypes.Date_WITH_DOT_BETWEEN_AND_TIME,"^([0-9]{1,2}\\.[0-9]{1,2}\\.[0-9]{4})\\s[0-9]{1,2}:[0-9]{1,2}:[0-9]{2}\\s(PM|AM)$"),
                new Tuple<ParameterTypes, string>(ParameterTypes.DATE_WITH_SLASH_BETWEEN,"^([0-9]{1,2}/[0-9]{1,2}/[0-9]{4})$"),
                new Tuple<ParameterTypes, string>(ParameterTypes.DATE_WITH_SLASH_BETWEEN_AND_TIME,"^([0-9]{1,2}/[0-9]{1,2}/[0-9]{4})\\s[0-9]{1,2}:[0-9]{1,2}:[0-9]{2}\\s(PM|AM)$"),
                new Tuple<ParameterTypes, string>(ParameterTypes.DATE_WITH_DASH_BETWEEN,"^([0-9]{1,2}-[0-9]{1,2}-[0-9]{4})$"),
                new Tuple<ParameterTypes, string>(ParameterTypes.DATE_WITH_DASH_BETWEEN_AND_TIME,"^([0-9]{1,2}-[0-9]{1,2}-[0-9]{4})\\s[0-9]{1,2}:[0-9]{1,2}:[0-9]{2}\\s(PM|AM)$")
            };

            foreach (var p in patterns)
            {
                if (RegularExpressionTest(value, p.Item2))
                {
                    type = p.Item1;
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// The three h/m forms share one parser. A parse error is logged and gives "", while an
        /// unlisted type gives null.
        /// </summary>
        public string ConvertTimeSpanToNumber(string timeSpanValue, ParameterTypes type)
        {
            try
            {
                switch (type)
                {
                    case ParameterTypes.TIMESPAN_WITH_H:
                        return ConvertFromHMFormat(timeSpanValue);

                    case ParameterTypes.TIMESPAN_WITH_M:
                    case ParameterTypes.TIMESPAN_WITH_H_AND_M:
                        return ConvertFromHMFormat(timeSpanValue);

                    case ParameterTypes.TIMESPAN_WITH_COLON_FORMATTING:
                        return FormatTimeSpan(timeSpanValue, ':');

                    default:
                        return null;
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e.Message);
                return "";
            }
        }

        public string FormatTimeSpan(string timespan, char separator)
        {
            string[] format = timespan.Split(separator);
            string parsetimeSpan = "";
            // Minutes and seconds must each be 0 to 59 for the mm:ss parse below. "12:75"
            // therefore throws a FormatException, which ConvertTimeSpanToNumber turns into "".
            if (format.Length == 2)
            {
                // "12:30" is read as hours:minutes and padded to "12:30:00", giving 45000.
                parsetimeSpan = $"{int.Parse(format[0]):00}" + separator + $"{int.Parse(format[1]):00}" + separator + "00";
            }
            else if (format.Length == 3)
            {
                // "1:2:3" is padded to "01:02:03". The part after the first separator parses as 02
                // minutes 03 seconds, and adding 1 hour gives 3723.
                parsetimeSpan = $"{int.Parse(format[0]):00}" + separator + $"{int.Parse(format[1]):00}" + separator + $"{int.Parse(format[2]):00}";
            }
            else
            {
                return timespan;
            }

            // The hours are added apart, as "hh" stops at 23: "25:30" gives 91800.
            return (TimeSpan.FromHours(int.Parse(format[0])) + TimeSpan.ParseExact(parsetimeSpan.Substring(parsetimeSpan.IndexOf(separator) + 1), $"mm\\{separator}ss", System.Globalization.CultureInfo.InvariantCulture)).TotalSeconds.ToString();
        }
        /// <summary>
        /// Reads the digits before 'h' as hours, then skips the 'h' and the one character after it
        /// and reads the digits before 'm' as minutes. "7h 45m" gives hour 7, remainder "45m" and
        /// minute 45, so 27900 seconds. "7h" alone leaves an empty remainder and minute 0.
        /// </summary>
        public string ConvertFromHMFormat(string duration)
        {
            int hIndex = duration.IndexOf('h');

            int hour = 0, minute = 0;

            if (hIndex != -1)
            {
                hour = int.Parse(duration.Substring(0, hIndex));
                duration = duration.Length >= hIndex + 2 ? duration.Substring(hIndex + 2, duration.Length - (hIndex + 2)) : "";
            }

            int mIndex = duration.IndexOf('m');

            if (mIndex != -1)
            {
                minute = int.Parse(duration.Substring(0, mIndex));
            }

            return CalculateSeconds(hour, minute);
        }

        /// <summary>
        /// Both parts being -1 is the no-value marker and gives "". Otherwise the result is (h*60 +
        /// m)*60, e.g. 7 and 45 give 27900.
        /// </summary>
        public string CalculateSeconds(int h, int m)
        {
            if (h == -1 && m == -1)
            {
                return "";

            }

            return TimeSpan.FromMinutes(h * 60 + m).TotalSeconds.ToString();
        }

        /// <summary>
        /// Zero-pads the date parts, adds a midnight time to a date-only value so each form parses
        /// with one exact pattern, and returns the DateTime ticks as text. Dot and dash forms are
        /// read day first and slash forms month first, so "5.3.2024" becomes "05.03.2024 00:00",
        /// the fifth of March. Any parse error is logged and gives "".
        /// </summary>
        public string ConvertDateToNumber(string dateValue , ParameterTypes type)
        {
            try
            {

                dateValue = ParseDateValue(dateValue,type);
                DateTime? dateTime = null;

                string[] dateValueString = dateValue.Split(" ");
                // A date-only value has no space, so it gets " 00:00". The time forms already
                // carry "h:m:ss tt" after the space.
                if (dateValue.Split(" ").Length == 1 || string.IsNullOrWhiteSpace(dateValueString[1]))
                {
                    dateValue+= " 00:00";
                }

                switch (type)
                {
                    case ParameterTypes.Date_WITH_DOT_BETWEEN:
                        dateTime = DateTime.ParseExact(dateValue, "dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case ParameterTypes.DATE_WITH_SLASH_BETWEEN:
                        dateTime = DateTime.ParseExact(dateValue, "MM/dd/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case ParameterTypes.DATE_WITH_DASH_BETWEEN:
                        dateTime = DateTime.ParseExact(dateValue,"dd-MM-yyyy HH:mm",System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case ParameterTypes.Date_WITH_DOT_BETWEEN_AND_TIME:
                        // With InvariantCulture, "h:m:ss tt" accepts one- or two-digit 12-hour
                        // times, so "05.03.2024 1:5:09 PM" is read as 13:05:09.
                        dateTime = DateTime.ParseExact(dateValue, "dd.MM.yyyy h:m:ss tt", System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case ParameterTypes.DATE_WITH_SLASH_BETWEEN_AND_TIME:
                        dateTime = DateTime.ParseExact(dateValue, "MM/dd/yyyy h:m:ss tt", System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case ParameterTypes.DATE_WITH_DASH_BETWEEN_AND_TIME:
                        dateTime = DateTime.ParseExact(dateValue, "dd-MM-yyyy h:m:ss tt", System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    default:
                        return "";
                }

                return ((DateTime)dateTime).Ticks.ToString();
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e.Message);
                return "";
            }
        }

        /// <summary>
        /// Pads day, month and year to at least two digits each and keeps the separator. For the
        /// time forms, the year segment is split on spaces and the time and AM/PM parts are copied
        /// unchanged. On any failure the error is logged and the input comes back as given, leaving
        /// ParseExact to accept or reject it.
        /// </summary>
        public string ParseDateValue(string dataValue , ParameterTypes types)
        {
            try
            {
                switch (types)
                {
                    case ParameterTypes.Date_WITH_DOT_BETWEEN:
                        {
                            string[] format = dataValue.Split('.');
                            return $"{int.Parse(format[0]):00}.{int.Parse(format[1]):00}.{int.Parse(format[2]):00}";
                        }

                    case ParameterTypes.Date_WITH_DOT_BETWEEN_AND_TIME:
                        {
                            string[] format = dataValue.Split('.');
                            string[] yearJoinedWithTime = format[2].Split(' ');
                            // For example, "1.2.2024 3:04:05 PM" becomes "01.02.2024 3:04:05 PM".
                            return $"{int.Parse(format[0]):00}.{int.Parse(format[1]):00}.{int.Parse(yearJoinedWithTime[0]):00} {yearJoinedWithTime[1]} {yearJoinedWithTime[2]}";
                        }
                    case ParameterTypes.DATE_WITH_SLASH_BETWEEN:
                        {
                            string[] format = dataValue.Split('/');
                            return $"{int.Parse(format[0]):00}/{int.Parse(format[1]):00}/{int.Parse(format[2]):00}";
                        }
                    case ParameterTypes.DATE_WITH_SLASH_BETWEEN_AND_TIME:
                        {
                            string[] format = dataValue.Split('/');
                            string[] yearJoinedWithTime = format[2].Split(' ');
                            return $"{int.Parse(format[0]):00}/{int.Parse(format[1]):00}/{int.Parse(yearJoinedWithTime[0]):00} {yearJoinedWithTime[1]} {yearJoinedWithTime[2]}";
                        }
                    case ParameterTypes.DATE_WITH_DASH_BETWEEN:
                        {
                            string[] format = dataValue.Split('-');
                            return $"{int.Parse(format[0]):00}-{int.Parse(format[1]):00}-{int.Parse(format[2]):00}";
                        }
                    case ParameterTypes.DATE_WITH_DASH_BETWEEN_AND_TIME:
                        {
                            string[] format = dataValue.Split('-');
                            string[] yearJoinedWithTime = format[2].Split(' ');
                            return $"{int.Parse(format[0]):00}-{int.Parse(format[1]):00}-{int.Parse(yearJoinedWithTime[0]):00} {yearJoinedWithTime[1]} {yearJoinedWithTime[2]}";
                        }
                    default:
                        return dataValue;
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e.Message);
                return dataValue;
            }
        }

        /// <summary>
        /// Applies the same comma-to-point replacement and trimming as the stored number, then lets
        /// double.TryParse with the current culture decide. For example, "3,5" is tested as "3.5".
        /// </summary>
        public bool TryNumber(string value, out ParameterTypes type)
        {
            type = ParameterTypes.NONE;

            string replace = value.Replace(',', '.').TrimEnd().TrimStart();

            double res = 0;
            if (double.TryParse(replace, out res))
            {
                type = ParameterTypes.NUMBER;
                return true;
            }
            else
            {
                return false;
            }
        } 
        /// <summary>
        /// Every pattern passed in from this class is anchored with ^ and $, so the whole value
        /// must match, not just part of it.
        /// </summary>
        public bool RegularExpressionTest(string value, string pattern)
        {
            return Regex.Match(value, pattern).Success;
        }

    }

    /// <summary>
    /// Holds the result of ConvertToUnitFromRaw. Value is seconds for time spans, ticks for dates,
    /// normalized text for numbers and strings, or null for empty input; Type is the matching
    /// UnitType.
    /// </summary>
    public class ParameterTypeModel
    {
        public string Value { get; set; }
        public UnitType Type { get; set; }
    }
}
