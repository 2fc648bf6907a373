/*
 * Runs each relay utility operation once, in order, and logs its result, as a manual exercise of
 * SharedUtilities. It sets up console logging and a log file, reads the settings and writes them
 * back, copies the config twice, writes two daemon service files and logs their contents, fetches
 * remote content and restarts the daemon. Each call with an out parameter overwrites the one
 * shared error string, so each log line shows only that call's error.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using RelayServices.Utilities;
using Serilog;

namespace RelayHost
{
    // What the relay host does with RelayServices.Utilities, on a relay that Setup installed
    class Program
    {
        static async Task Main(string[] args)
        {
            Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

            SharedUtilities utils = new SharedUtilities();
            string error = string.Empty;

            utils.WriteInit(SharedUtilities.LINUX_LOGS_ROOT_PATH + "/relayhost.txt");
            utils.WriteInfo("Log file: " + SharedUtilities.LogFullPath);

            string config = utils.ReadAppSettings(out error);
            utils.WriteInfo("ReadAppSettings: " + config + error);
            utils.WriteInfo("WriteAppSettings: " + utils.WriteAppSettings(config, out error) + " " + error);

            string backup = SharedUtilities.LINUX_CONFIG_PATH + ".bak";
            // Deleting the backup first means the first copy has no target file and the second has
            // one, so the two log lines show how CopyFile handles an existing destination.
            File.Delete(backup);
            utils.WriteInfo("CopyFile: " + utils.CopyFile(SharedUtilities.LINUX_CONFIG_PATH, backup, out error) + " " + error);
            utils.WriteInfo("CopyFile again: " + utils.CopyFile(SharedUtilities.LINUX_CONFIG_PATH, backup, out error) + " " + error);

            utils.WriteInfo("CreateRelayDaemonServiceFile: " + utils.CreateRelayDaemonServiceFile(out error) + " " + error);
            // Reads the written unit file back from disk so the log shows its exact text; this
            // throws if the file is missing.
            utils.WriteInfo(File.ReadAllText(SharedUtilities.LINUX_DAEMON_SERVICE_PATH + "/" + SharedUtilities.LINUX_DAEMON_SERVICE_FILE));
            utils.WriteInfo("CreateProxyDaemonServiceFile: " + utils.CreateProxyDaemonServiceFile(out error) + " " + error);
            utils.WriteInfo(File.ReadAllText(SharedUtilities.LINUX_DAEMON_SERVICE_PATH + "/lanvolix_proxy.service"));

            // The environment variable overrides the built-in default location.
            string updaterPath = Environment.GetEnvironmentVariable("LANVOLIX_UPDATER_URL") ?? "https://installers.example/Downloads/Updater/3CXRelayUpdater.json";
            utils.WriteInfo("GetContentForFile: " + await utils.GetContentForFile(updaterPath));

            utils.WriteInfo("LinuxDaemonRestart: " + utils.LinuxDaemonRestart(0));
        }
    }
}
