/*
 * Installs or updates the relay service and carries its configuration across the update. Main sets
 * IsWindows, then chooses install or update by whether a process id argument is present, and hands
 * off to the platform's Installer routine. ReadSetting loads appsettings.json and hosting.json
 * from a fixed per-OS directory into the static MySettings values and sets IsFileExists.
 * RestoreSetting later writes those values back key by key through UpdateAppSettings. IsWindows
 * must be set before either helper runs, because it picks the paths, and ReadSetting must run
 * before RestoreSetting, since RestoreSetting does nothing unless IsFileExists was set.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using System.IO.Compression;
using RelayServices.Utilities;
using Newtonsoft.Json;

namespace Setup
{
    class Program
    {
        #region
        /// <summary>
        /// Built only in ReadSetting and only when appsettings.json exists; it stays null
        /// otherwise.
        /// </summary>
        public static IConfigurationRoot configuration;
        /// <summary>
        /// Both paths are empty until ReadSetting fills them for the current platform.
        /// </summary>
        public static string pathToContentRoot = String.Empty;
        public static string LanvoLixRootPath = String.Empty;

        /// <summary>
        /// Set to true only by ReadSetting when appsettings.json is found; RestoreSetting checks it
        /// before writing anything.
        /// </summary>
        public static bool IsFileExists = false;
        /// <summary>
        /// Defaults to false, so any helper called before Main assigns this uses the Linux paths.
        /// </summary>
        public static bool IsWindows { get; set; }

        #endregion


        /// <summary>
        /// With no arguments this is a new install with process id 0. Otherwise the first argument
        /// is parsed as a process id and passed to the updater. Any further arguments are ignored.
        /// </summary>
        static async Task Main(string[] args)
        {
            Installer setup = new Installer();
            SharedUtilities utils = new SharedUtilities();

            OSPlatform platform = utils.GetPlatform();

            IsWindows = platform == OSPlatform.Windows;

            if (args.Length == 0)
            {
                await Installer.LogInfo("Running New Install");

                // Windows goes through RunWinUpdater for a new install as well, with 0 as the
                // process id; only Linux gets an explicit Install action.
                if (IsWindows)
                    await setup.RunWinUpdater(0);
                else
                    await setup.RunLinuxInstaller(SharedUtilities.Action.Install, 0);
            }

            else
            {
                await Installer.LogInfo("Running Update");
                await Installer.LogInfo("Setup Program arguments value : " + args[0]);
                // Convert.ToInt32 throws FormatException on non-numeric text such as "abc". Main
                // has no catch, so that exception ends the program.
                int processId = Convert.ToInt32(args[0]);

                if (IsWindows)
                    await setup.RunWinUpdater(processId);
                else
                    await setup.RunLinuxInstaller(SharedUtilities.Action.Update, processId);

            }


        }

        /// <summary>
        /// Returns the string "True" on success and "false" otherwise, with different casing. A
        /// missing appsettings.json gives "false" with an empty error; an exception gives "false"
        /// with the exception text in error.
        /// </summary>
        public static string ReadSetting(out string error)
        {
            string result = "false";
            error = String.Empty;
            try
            {
                Installer.LogInfo("Start Setup ReadSetting");
                if (IsWindows)
                {
                    LanvoLixRootPath = @"C:/Program Files/LanvoLix";
                    pathToContentRoot = @"C:/Program Files/LanvoLix/3CX LanvoLix Relay";
                }
                else
                {
                    LanvoLixRootPath = @"/opt/lanvolix";
                    pathToContentRoot = @"/opt/lanvolix/relay";
                }


                // Path.Combine on Windows inserts a backslash, giving ".../3CX LanvoLix
                // Relay\appsettings.json". The Replace makes every separator a forward slash.
                string appsettingPath = Path.Combine(pathToContentRoot, "appsettings.json").Replace("\\", "/");
                if (System.IO.File.Exists(appsettingPath))
                {
                    IsFileExists = true;
                    string hostingSettingPath = Path.Combine(pathToContentRoot, "hosting.json").Replace("\\", "/");

                    try
                    {
                        // Keeps a copy of the current settings in the root directory and
                        // overwrites any earlier copy. An exception here is swallowed, so a failed
                        // copy does not stop the read.
                        System.IO.File.Copy(appsettingPath, Path.Combine(LanvoLixRootPath, "appsettings.json"), true);
                    }
                    catch (Exception)
                    {

                    }

                    // Both files are marked required, so a missing hosting.json throws here and
                    // ReadSetting returns "false". Keys present in both files take the value from
                    // hosting.json, because it is added last.
                    configuration = new ConfigurationBuilder()
                       .SetBasePath(pathToContentRoot)
                       .AddJsonFile(appsettingPath, optional: false, reloadOnChange: true)
                       .AddJsonFile(hostingSettingPath, optional: false, reloadOnChange: true)
                       .Build();

                    // GetValue<string> returns null for an absent key, so an older file without a
                    // section leaves those MySettings values null.
                    MySettings.VoicemailBuffer = configuration.GetValue<string>("VoicemailWatcher:VoicemailBufferSize");
                    MySettings.VoicemailFrequencySeconds = configuration.GetValue<string>("VoicemailWatcher:VoicemailFrequencySeconds");
                    MySettings.VoicemailWatcherEnable = configuration.GetValue<string>("VoicemailWatcher:VoicemailWatcherEnable");

                    MySettings.RecordingBuffer = configuration.GetValue<string>("RecordingWatcher:RecordingBufferSize");
                    MySettings.RecordingWatcherEnable = configuration.GetValue<string>("RecordingWatcher:RecordingWatcherEnable");
                    MySettings.CdrBuffer = configuration.GetValue<string>("CdrWatcher:CdrBufferSize");
                    MySettings.CdrWatcherEnable = configuration.GetValue<string>("CdrWatcher:CdrWatcherEnable");
                    MySettings.RelayServicesPort = configuration.GetValue<string>("AppSettings:RelayServicesPort");
                    MySettings.RelayServicesDnsName = configuration.GetValue<string>("AppSettings:RelayServicesDnsName");
                    MySettings.ApplicationName = configuration.GetValue<string>("AppSettings:ApplicationName");
                    MySettings.WebServerBindings = configuration.GetValue<string>("AppSettings:WebServerBindings");
                    // Only this exact two-URL string is replaced with the single binding on port
                    // 8800; any other value is kept as read.
                    if (MySettings.WebServerBindings == "http://0.0.0.0 http://localhost")
                        MySettings.WebServerBindings = "http://0.0.0.0:8800";
                    MySettings.AutoUpdateUrl = configuration.GetValue<string>("AppSettings:AutoUpdateURL");
                    MySettings.AutoUpdateHour = configuration.GetValue<string>("AppSettings:AutoUpdateHour");
                    MySettings.AutoUpdateMinute = configuration.GetValue<string>("AppSettings:AutoUpdateMinute");
                    MySettings.AutoUpdateEnabled = configuration.GetValue<string>("AppSettings:AutoUpdateEnabled");
                    MySettings.ConnectToPostgreSQL = configuration.GetValue<string>("AppSettings:ConnectToPostgreSQL");
                    MySettings.TcxEventsEnable = configuration.GetValue<string>("AppSettings:TcxEventsEnable");
                    MySettings.Key = configuration.GetValue<string>("Licensing:Key");
                    MySettings.AuthKey = configuration.GetValue<string>("Licensing:AuthKey");
                    MySettings.CustomerName = configuration.GetValue<string>("Licensing:CustomerName");
                    MySettings.ContactName = configuration.GetValue<string>("Licensing:ContactName");
                    MySettings.Address1 = configuration.GetValue<string>("Licensing:Address1");
                    MySettings.Address2 = configuration.GetValue<string>("Licensing:Address2");
                    MySettings.Address3 = configuration.GetValue<string>("Licensing:Address3");
                    MySettings.City = configuration.GetValue<string>("Licensing:City");
                    MySettings.State = configuration.GetValue<string>("Licensing:State");
                    MySettings.ZipCode = configuration.GetValue<string>("Licensing:ZipCode");
                    MySettings.Country = configuration.GetValue<string>("Licensing:Country");
                    MySettings.Phone = configuration.GetValue<string>("Licensing:Phone");
                    MySettings.Email = configuration.GetValue<string>("Licensing:Email");
                    MySettings.Reseller = configuration.GetValue<string>("Licensing:Reseller");

                    MySettings.WhiteList = configuration.GetValue<string>("IPRestriction:WhiteList");
                    MySettings.RestrictionEnable = configuration.GetValue<string>("IPRestriction:RestrictionEnable");
                    MySettings.AllowedHosts = configuration.GetValue<string>("IPRestriction:AllowedHosts");

                    // Read from hosting.json, whose "urls" section is written back separately by
                    // RestoreSetting.
                    MySettings.HostingUrl = configuration.GetValue<string>("urls:urls");
                    result = "True";

                }


            }
            catch (Exception ex)
            {
                Installer.LogError("Error Setup ReadSetting :" + ex.ToString());
                error = ex.ToString();
            }

            return result;
        }

        /// <summary>
        /// Returns false with an empty error when ReadSetting did not find appsettings.json;
        /// nothing is written in that case.
        /// </summary>
        public static bool RestoreSetting(out string error)
        {
            bool Result = false;
            error = String.Empty;
            if (IsFileExists)
            {
                try
                {
                    Installer.LogInfo("Start Setup RestoreSetting");
                    // Only an empty string is replaced; a null MinimumLevel stays null. The value
                    // is not written back by this method.
                    if (MySettings.MinimumLevel == "")
                        MySettings.MinimumLevel = "Information";

                    // Calling ?.ToString() on a string passes the value or null through unchanged.
                    // Each UpdateAppSettings call reads, modifies and rewrites the whole file, so
                    // this method makes one full file rewrite per key.
                    UpdateAppSettings("VoicemailWatcher", "VoicemailBufferSize", MySettings.VoicemailBuffer?.ToString(), "appsettings.json");
                    UpdateAppSettings("VoicemailWatcher", "VoicemailFrequencySeconds", MySettings.VoicemailFrequencySeconds?.ToString(), "appsettings.json");
                    UpdateAppSettings("VoicemailWatcher", "VoicemailWatcherEnable", MySettings.VoicemailWatcherEnable?.ToString(), "appsettings.json");



                    UpdateAppSettings("RecordingWatcher", "RecordingBufferSize", MySettings.RecordingBuffer?.ToString(), "appsettings.json");
                    UpdateAppSettings("RecordingWatcher", "RecordingWatcherEnable", MySettings.RecordingWatcherEnable?.ToString(), "appsettings.json");
                    UpdateAppSettings("CdrWatcher", "CdrBufferSize", MySettings.CdrBuffer?.ToString(), "appsettings.json");
                    UpdateAppSettings("CdrWatcher", "CdrWatcherEnable", MySettings.CdrWatcherEnable?.ToString(), "appsettings.json");
                    UpdateAppSettings("AppSettings", "RelayServicesPort", MySettings.RelayServicesPort?.ToString(), "appsettings.json");
                    UpdateAppSettings("AppSettings", "RelayServicesDnsName", MySettings.RelayServicesDnsName?.ToString(), "appsettings.json");
                    UpdateAppSettings("AppSettings", "ApplicationName", MySettings.ApplicationName?.ToString(), "appsettings.json");
                    UpdateAppSettings("AppSettings", "WebServerBindings", MySettings.WebServerBindings?.ToString(), "appsettings.json");
                    UpdateAppSettings("AppSettings", "AutoUpdateHour", MySettings.AutoUpdateHour?.ToString(), "appsettings.json");
                    UpdateAppSettings("AppSettings", "AutoUpdateMinute", MySettings.AutoUpdateMinute?.ToString(), "appsettings.json");
                    UpdateAppSettings("AppSettings", "AutoUpdateEnabled", MySettings.AutoUpdateEnabled?.ToString(), "appsettings.json");
                    UpdateAppSettings("AppSettings", "ConnectToPostgreSQL", MySettings.ConnectToPostgreSQL?.ToString(), "appsettings.json");
                    UpdateAppSettings("AppSettings", "TcxEventsEnable", MySettings.TcxEventsEnable?.ToString(), "appsettings.json");


                    // Licensing values go back exactly as read, including null for keys that were
                    // absent.
                    UpdateAppSettings("Licensing", "Key", MySettings.Key, "appsettings.json");
                    UpdateAppSettings("Licensing", "AuthKey", MySettings.AuthKey, "appsettings.json");
                    UpdateAppSettings("Licensing", "CustomerName", MySettings.CustomerName, "appsettings.json");
                    UpdateAppSettings("Licensing", "ContactName", MySettings.ContactName, "appsettings.json");
                    UpdateAppSettings("Licensing", "Address1", MySettings.Address1, "appsettings.json");
                    UpdateAppSettings("Licensing", "Address2", MySettings.Address2, "appsettings.json");
                    UpdateAppSettings("Licensing", "Address3", MySettings.Address3, "appsettings.json");
                    UpdateAppSettings("Licensing", "City", MySettings.City, "appsettings.json");
                    UpdateAppSettings("Licensing", "State", MySettings.State, "appsettings.json");
                    UpdateAppSettings("Licensing", "ZipCode", MySettings.ZipCode, "appsettings.json");
                    UpdateAppSettings("Licensing", "Country", MySettings.Country, "appsettings.json");
                    UpdateAppSettings("Licensing", "Phone", MySettings.Phone, "appsettings.json");
                    UpdateAppSettings("Licensing", "Email", MySettings.Email, "appsettings.json");
                    UpdateAppSettings("Licensing", "Reseller", MySettings.Reseller, "appsettings.json");


                    // A null WhiteList means the old file had no IPRestriction WhiteList key. In
                    // that case defaults are written: an empty list, restriction disabled and "*"
                    // for allowed hosts.
                    if (MySettings.WhiteList != null)
                    {
                        UpdateAppSettings("IPRestriction", "WhiteList", MySettings.WhiteList, "appsettings.json");
                        UpdateAppSettings("IPRestriction", "RestrictionEnable", MySettings.RestrictionEnable, "appsettings.json");
                        UpdateAppSettings("IPRestriction", "AllowedHosts", MySettings.AllowedHosts, "appsettings.json");
                    }
                    else
                    {
                        UpdateAppSettings("IPRestriction", "WhiteList", "", "appsettings.json");
                        UpdateAppSettings("IPRestriction", "RestrictionEnable", "false", "appsettings.json");
                        UpdateAppSettings("IPRestriction", "AllowedHosts", "*", "appsettings.json");

                    }

                    // The only value restored into hosting.json rather than appsettings.json.
                    UpdateAppSettings("urls", "urls", MySettings.HostingUrl, "hosting.json");

                    // UpdateAppSettings catches its own exceptions, so this is reached even if
                    // individual keys failed to write.
                    Result = true;

                }
                catch (Exception ex)
                {
                    Installer.LogError("Error Setup RestoreSetting :" + ex.ToString());
                    error = ex.ToString();
                }

            }


            return Result;
        }


        /// <summary>
        /// Reads the whole file, parses it into a dynamic JSON object, sets section.settingName to
        /// settingValue, and writes the file back indented. A missing file is skipped silently. A
        /// missing section makes the indexer act on null and throw; that exception is caught and
        /// logged below.
        /// </summary>
        public static void UpdateAppSettings(string section, string settingName, string settingValue,string fileName = "appsettings.json")
        {
            try
            {
                
                string appsettingPath = String.Empty;

                if (IsWindows)
                    appsettingPath = @"C:/Program Files/LanvoLix/3CX LanvoLix Relay";
                else
                    appsettingPath = @"/opt/lanvolix/relay";

                // The directory duplicates the one ReadSetting uses for the same platform, so both
                // methods act on the same files.
                string filePath = Path.Combine(appsettingPath, fileName);

                if (System.IO.File.Exists(filePath))
                {

                    // Read JSON file
                    string str = System.IO.File.ReadAllText(filePath);

                    // Convert JSON data
                    dynamic jsonObj = JsonConvert.DeserializeObject(str);


                    // Get 'SettingName' settings from JSON data
                    string currentValue = jsonObj[section][settingName];

                    // Replace setting value
                    jsonObj[section][settingName] = settingValue;

                    // Re-serialising with indentation rewrites the file's layout, so its original
                    // formatting is replaced on every call.
                    string output = JsonConvert.SerializeObject(jsonObj, Newtonsoft.Json.Formatting.Indented);

                    // WriteAllText replaces the entire file with the serialised object.
                    System.IO.File.WriteAllText(filePath, output);
                }



            }
            catch (Exception ex)
            {
                // The error is logged but not rethrown, so callers such as RestoreSetting cannot
                // tell that a key was not written.
                Installer.LogError("Error Setup UpdateAppSettings :" + ex.ToString());
            }
        }





    }
}
