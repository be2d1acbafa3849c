/*
 * Holds the fixed strings the client uses to talk to the analytics service: regional host roots,
 * endpoint paths, the timestamp pattern, and the JSON key names for payloads, error logs and
 * responses. One shared Newtonsoft serializer setting applies that timestamp pattern.
 */
using Newtonsoft.Json;

namespace JalvaRo
{
    internal static class APIConstants
    {
        /// <summary>
        /// GetHost uses Host_Default when Config.Host is empty and DataCenter is US or unmatched.
        /// It picks Host_EU or Host_US2 for those data centers. A remote proxy value replaces
        /// whichever one was chosen.
        /// </summary>
        internal const string Host_Default = "https://esp-desktop.analytics-service.example";
        internal const string Host_EU = "https://esp-desktop-eu.analytics-service.example";
        internal const string Host_US2 = "https://esp-desktop-us2.analytics-service.example";

        /// <summary>
        /// GetUri appends these paths straight onto the host string. That only works because each
        /// path starts with a slash and no host constant ends with one.
        /// </summary>
        internal const string API_Uri_Path_Config = "/rte/v1/desktop/config";
        internal const string API_Uri_Path_Track = "/rte/v1/desktop/track";
        internal const string API_Uri_Path_Track_Bulk = "/rte/v1/desktop/track/bulk";
        internal const string API_Uri_Fetch_Engagements = "/rte/v1/desktop/engagements/fetch";
        internal const string API_Uri_Server_Log = "/rte/v1/error/log";
        internal const string API_Uri_Admin_Console = "/rte/v1/activity/error";

        /// <summary>
        /// Gives millisecond precision. T and Z are written as literal characters, and the value is
        /// formatted as given, with no time-zone conversion in this pattern.
        /// </summary>
        internal const string DateTimeFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";

        /// <summary>
        /// Several constants here share a wire key: Event_Type and Type are both "type", and the id
        /// keys are reused in the log and response groups. Changing one string does not change its
        /// twins.
        /// </summary>
        internal const string Product_Key = "apiKey";
        internal const string Visitor_Id = "visitorId";
        internal const string Veltefen_Id = "veltefenId";
        internal const string Session_Id = "sessionId";
        internal const string Message_Id = "messageId";
        internal const string Event_Type = "type";
        internal const string Event_Timestamp = "eventTimestamp";
        internal const string Sent_Timestamp = "sentTimestamp";
        internal const string Sent_At = "sentAt";
        internal const string Messages = "messages";
        internal const string Payload = "payload";
        internal const string Window_Info = "windowInfo";
        internal const string App_Info = "appInfo";
        internal const string OS_Info = "osInfo";
        internal const string Lib_Info = "libInfo";
        internal const string Width = "width";
        internal const string Height = "height";
        internal const string Name = "name";
        internal const string Version = "version";
        internal const string Type = "type";
        internal const string Framework = "framework";
        internal const string Configuration = "configuration";
        internal const string Platform = "platform";
        internal const string Service_Pack = "servicePack";
        internal const string Processor_Count = "processorCount";
        internal const string Bit64 = "bit64";
        internal const string Custom_Event_Name = "customEventName";
        internal const string Custom_Event_Properties = "customEventProperties";
        internal const string User = "user";
        internal const string Account = "account";
        internal const string Global_Context = "globalContext";

        /// <summary>
        /// Body keys for the server error log endpoint. The API key travels under the same "apiKey"
        /// name as Product_Key.
        /// </summary>
        internal const string Log_Error_Message = "message";
        internal const string Log_Error_Url = "url";
        internal const string Log_Error_ApiKey = "apiKey";
        internal const string Log_Error_Version = "applicationVersion";

        /// <summary>
        /// Body keys for the activity-error report. Each kind of error data goes under its own key.
        /// </summary>
        internal const string AConsole_Error_Veltefen_Id = "veltefenId";
        internal const string AConsole_Error_Desktop_Context = "desktopContext";
        internal const string AConsole_Error_Flow_Type = "flowType";
        internal const string AConsole_Error_Type = "errorType";
        internal const string AConsole_Error_Configuration_Data = "configurationErrorData";
        internal const string AConsole_Error_Analytic_Data = "analyticsErrorData";
        internal const string AConsole_Error_Engagement_Data = "engagementErrorData";
        internal const string AConsole_Error_Exception_Details = "exceptionDetails";

        internal const string Response_Veltefen_Id = "veltefenId";

        /// <summary>
        /// Shares the timestamp pattern with any serializer call given these settings. Client's
        /// inner helper builds an equal but separate instance.
        /// </summary>
        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            DateFormatString = DateTimeFormat
        };
    }
}
