/*
 * Holds user-facing text for the export question dialog and for record-processing messages as
 * static read-only strings. The empty public constructor adds nothing, since every member is
 * static and reached through the type.
 */
using Microsoft.AspNetCore.Http;

namespace Lorvitor.Datastore.Constants
{
    public class TextConstants
    {
        public TextConstants() 
        {
            
        }
        public static readonly string Export_Question_Title = "Export";
        public static readonly string Export_Question_Message = "Select \"Yes\" if you want to export all existing fields. Select \"No\" if you want to export the current worklayout.";

        public static readonly string ProcessRecords_Record_Opening = "Task: Open Recording";

        public static readonly string ProcessRecords_Another_Instance = "Another instance is already running.";

    }
}
