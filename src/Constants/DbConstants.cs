/*
 * Supplies database-related text through IDbConstants as read-only properties: the name of the
 * ParametersValues table, and a JSON array of default preset entries. Each entry gives a parameter
 * name, a numeric filter type, IsIdentifier set to false and an empty FilterModels list.
 */
using System;

namespace Lorvitor.Datastore.Constants
{
    public class DbConstants : IDbConstants
    {


        public string ParametersValuesTable => "ParametersValues";
        /// <summary>
        /// The carriage returns and indentation inside the literal fall between array elements,
        /// where JSON allows whitespace, so the text parses as one array of 18 objects. Names such
        /// as "Total Sleep Time (m)" contain spaces and symbols and must stay spelled exactly. A
        /// new entry needs a comma before it, and the closing bracket must stay last.
        /// </summary>
        public string PresetDefaultData
            => "[{\"ParameterName\":\"SubjectNameUS\",\"FilterType\":2,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n" +
            "            {\"ParameterName\":\"SubjectID\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"ODI\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n" +
            "            {\"ParameterName\":\"AHI\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectHeight\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n" +
            "            {\"ParameterName\":\"SubjectWeight\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectBMI\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]}," +
            "{\"ParameterName\":\"SubjectDOB\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n" +
            "            {\"ParameterName\":\"SubjectAge\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"SubjectGender\",\"FilterType\":2,\"IsIdentifier\":false,\"FilterModels\":[]}," +
            "{\"ParameterName\":\"RecordingStartDate\",\"FilterType\":4,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n" +
            "            {\"ParameterName\":\"RecordingTags\",\"FilterType\":1,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"DeviceType\",\"FilterType\":2,\"IsIdentifier\":false,\"FilterModels\":[]}," +
            "{\"ParameterName\":\"PLMS Index\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},\r\n" +
            "            {\"ParameterName\":\"Total Sleep Time (m)\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"Wake after Sleep Onset\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]}," +
            "\r\n" +
            "            {\"ParameterName\":\"StageRLatency\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]},{\"ParameterName\":\"Snore Train duration (%)\",\"FilterType\":3,\"IsIdentifier\":false,\"FilterModels\":[]}]";

    }
}
