/*
 * Process-wide configuration for the relay, kept in static properties that any code can read or
 * overwrite at any time. The groups cover voicemail, recording and call-record watchers, event and
 * log-level options, access restriction, hosting and auto-update, file paths, the configuration
 * server and database connection, and licensing with customer contact details. Every value is a
 * string, so flags, ports, hours and minutes are held as text, and no conversion or validation
 * happens in this class.
 */
namespace Setup
{
    /// <summary>
    /// Nothing here is initialised, so every property starts as null until something assigns it.
    /// </summary>
    public static class MySettings
    {
        /// <summary>
        /// Each watcher group pairs a buffer, an enable flag and a location, all as text.
        /// </summary>
        public static string VoicemailBuffer { get; set; }
        public static string VoicemailWatcherEnable { get; set; }
        public static string VoicemailRootPath { get; set; }
        public static string VoicemailFrequencySeconds { get; set; }

        public static string RecordingBuffer { get; set; }
        public static string RecordingWatcherEnable { get; set; }
        public static string RecordingRootPath { get; set; }

        public static string CdrBuffer { get; set; }
        public static string CdrWatcherEnable { get; set; }
        public static string CdrPath { get; set; }

        public static string TcxEventsEnable { get; set; }
        public static string TcxAllEvents { get; set; }
        public static string MinimumLevel { get; set; }

        public static string RestrictionEnable { get; set; }

        public static string AllowedHosts { get; set; }

        public static string Secret { get; set; }
        public static string WhiteList { get; set; }

        public static string RelayServicesPort { get; set; }
        public static string RelayServicesDnsName { get; set; }
        public static string ApplicationName { get; set; }
        public static string WebServerBindings { get; set; }  //ip:port http://localhost:9090/
        public static string HostingUrl { get; set; }
        /// <summary>
        /// Hour and minute are kept as separate strings, so a schedule time needs both parsed.
        /// </summary>
        public static string AutoUpdateHour { get; set; }
        public static string AutoUpdateMinute { get; set; }
        public static string AutoUpdateEnabled { get; set; }
        public static string RelayRootPath { get; set; }
        public static string AppSettingsPath { get; set; }
        public static string UploadPath { get; set; }

        public static string IvrPromptPath { get; set; }

        public static string AutoUpdateUrl { get; set; }

        public static string PbxVersonNumber { get; set; }

        public static string AppPath { get; set; }
        public static string IniFilePath { get; set; }
        public static string IniFilePath2 { get; set; }
        public static string IniFilePath3 { get; set; }

        public static string InstanceBinPath { get; set; }
        public static string ContentRootPath { get; set; }

        /// <summary>
        /// Credentials for the configuration server and the database sit in plain static strings,
        /// visible to any code in the process.
        /// </summary>
        public static string CfgServerHost { get; set; }
        public static string CfgServerPort { get; set; }
        public static string CfgServerUser { get; set; }
        public static string CfgServerPassword { get; set; }
        public static string ConnectToPostgreSQL { get; set; }
        public static string DBHost { get; set; }
        public static string DBPort { get; set; }
        public static string DBName { get; set; }
        public static string MasterDBUser { get; set; }
        public static string MasterDBPassword { get; set; }



        //licensing
        public static string Key { get; set; }
        public static string AuthKey { get; set; }

        /// <summary>
        /// Customer and contact fields are free text, with no format rules for address, phone or
        /// email.
        /// </summary>
        public static string CustomerName { get; set; }
        public static string ContactName { get; set; }
        public static string Address1 { get; set; }
        public static string Address2 { get; set; }
        public static string Address3 { get; set; }
        public static string City { get; set; }
        public static string State { get; set; }
        public static string ZipCode { get; set; }
        public static string Country { get; set; }
        public static string Phone { get; set; }
        public static string Email { get; set; }
        public static string Reseller { get; set; }




    }
}
