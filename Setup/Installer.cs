/*
 * Installs or updates the relay application on Windows or Linux. Each run keeps the current
 * settings, removes the old install and downloads a product JSON whose platform entry gives a zip
 * URL. It then extracts that archive, restores the settings and starts the service. RunWinUpdater
 * works only when the Windows install folder already exists, reporting through LogInfo and
 * LogError, which append to an update log and echo to the console. RunLinuxInstaller drives shell
 * commands through SharedUtilities, registers a systemd unit and prints browse URLs. Settings must
 * be read before the folder is deleted, because a non-empty read later decides whether they are
 * restored.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using System.IO.Compression;
using Newtonsoft.Json.Linq;
using RelayServices.Utilities;
using System.Reflection;
using RelayServices;

namespace Setup
{
    internal class Installer
    {
        /// <summary>
        /// One static client shared by every instance and call, so repeated downloads reuse
        /// connections instead of opening a new socket per request.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Runs strictly in order: read settings, stop the service, delete and recreate folders,
        /// fetch the URL, download, extract two archives, restore settings, start the service. When
        /// the install folder is absent the method does nothing at all.
        /// </summary>
        public async Task RunWinUpdater(int processId)
        {
            SharedUtilities utils = new SharedUtilities();
            string configFile = string.Empty;
            string error = string.Empty;
            string relayZipFile = string.Empty;

            string version = Assembly.GetAssembly(typeof(Installer)).GetName().Version.ToString();

            if (version != "0.0.0.0")
                await LogInfo("Setup Version: " + version);

            // Only update a relay that is already installed
            if (Directory.Exists("C:/Program Files/LanvoLix/3CX LanvoLix Relay"))
            {

                await LogInfo("Preserving existing Relay Settings");
                // ReadSetting returns the settings text and reports failure through the out error
                // string; an empty error counts as success. The returned text is checked again
                // after extraction to decide whether to restore.
                configFile = Program.ReadSetting(out error);
                if (string.IsNullOrEmpty(error))
                    await LogInfo("Success");
                else
                    await LogError(error);

                // Windows keeps a running service's files open, so the service is stopped before
                // the recursive delete below.
                if (utils.WinServiceIsRunning())
                {
                    await LogInfo("Shutting down Relay service");
                    utils.WinServiceStop();
                }


                string dir = string.Empty;

                await LogInfo("Delete previous Relay and logs");
                dir = "C:/Program Files/LanvoLix/3CX LanvoLix Relay";
                try
                {
                    // A failed delete is only logged and setup goes on, because CreateDirectory
                    // below succeeds on a folder that already exists.
                    Directory.Delete(dir, true);
                }
                catch (Exception ex)
                {
                    await LogError(ex.Message);
                }

                await LogInfo("Creating required folders");
                string myDir = "C:/Program Files/LanvoLix/3CX LanvoLix Relay";
                await LogInfo("Create directory: " + myDir);

                try
                {
                    // Folder creation failures end the update here, with the service left stopped.
                    Directory.CreateDirectory(myDir);
                }
                catch (Exception ex)
                {
                    await LogError(ex.Message);
                    return;
                }

                myDir = "C:/Program Files/LanvoLix/3CX LanvoLix Relay/logs";
                await LogInfo("Create directory: " + myDir);
                try
                {
                    Directory.CreateDirectory(myDir);
                }
                catch (Exception ex)
                {
                    await LogError(ex.Message);
                    return;
                }

                //
                // download, unzip and copy relay file
                // 
                string relayDownloadUrl = string.Empty;
                await LogInfo("Download latest Relay");
                if (string.IsNullOrWhiteSpace(relayZipFile))
                {
                    string updaterPath = Environment.GetEnvironmentVariable("LANVOLIX_UPDATER_URL") ?? "https://installers.example/Downloads/Updater/3CXRelayUpdater.json";

                    utils.WriteInfo("Relay updater text file Path: " + updaterPath);
                    string productJson = await utils.GetContentForFile(updaterPath);
                    // When no JSON comes back, the update stops after the old files were deleted
                    // and before anything new is downloaded.
                    if (string.IsNullOrEmpty(productJson))
                        return;

                    utils.WriteInfo("productJson: " + productJson);
                    var product = JObject.Parse(productJson);

                    // Walks the JSON as {"18.0":{"WINDOWS":{"RELAYZIPURL":"..."}}}. A missing key
                    // yields null at one level, and indexing into it throws out of this method.
                    relayDownloadUrl = product["18.0"]["WINDOWS"]["RELAYZIPURL"].ToString();
                }
                else
                {
                    await LogInfo("Newest Relay zip file: " + relayZipFile);
                }
                utils.WriteInfo("Relay download URL Path: " + relayDownloadUrl);

                // Download errors are only logged inside, so a failed download shows up as an
                // extraction error on the missing relay.zip, which returns.
                await DownloadNewestRelayZipFile(relayDownloadUrl);

                await LogInfo("Unzip relay.zip");
                string zipPath = "C:/Program Files/LanvoLix/3CX LanvoLix Relay/relay.zip";
                string extractPath = "C:/Program Files/LanvoLix/3CX LanvoLix Relay";
                try
                {
                    // The overwrite flag replaces same-named files. The second archive is looked
                    // for in the install folder, so it has to arrive through this extraction.
                    ZipFile.ExtractToDirectory(zipPath, extractPath, true);
                }
                catch (Exception ex)
                {
                    await LogError(ex.Message);
                    return;
                }

                await LogInfo("Unzip additional relay files");
                zipPath = "C:/Program Files/LanvoLix/3CX LanvoLix Relay/3CXLanvoLixRelayFiles.zip";
                extractPath = "C:/Program Files/LanvoLix/3CX LanvoLix Relay";
                try
                {
                    ZipFile.ExtractToDirectory(zipPath, extractPath, true);
                }
                catch (Exception ex)
                {
                    await LogError(ex.Message);
                    return;
                }

                // Only restore the settings if there was some to begin with
                if (!string.IsNullOrEmpty(configFile))
                {
                    await LogInfo("Restoring Relay settings");
                    if (Program.RestoreSetting(out error))
                        await LogInfo("Success");
                    else
                        await LogError(error);
                }

                await LogInfo("Start Relay service");
                utils.WinServiceStart();

                // The zip is removed and completion logged only when the service reports running.
                // Otherwise relay.zip stays and no final message is written.
                if (utils.WinServiceIsRunning())
                {
                    try
                    {
                        await LogInfo($@"Deleting Relay zip file to conserve disk space");
                        if (File.Exists("C:/Program Files/LanvoLix/3CX LanvoLix Relay/relay.zip"))
                            File.Delete("C:/Program Files/LanvoLix/3CX LanvoLix Relay/relay.zip");
                    }
                    catch (Exception ex)
                    {
                        await LogError("Error deleting file C:/Program Files/LanvoLix/3CX LanvoLix Relay/relay.zip" + Environment.NewLine + ex.Message);
                    }

                    await LogInfo("Update Complete");
                }
            }

        }

        /// <summary>
        /// With Install, an existing relay triggers a confirmation prompt and the daemon is started
        /// fresh. Any other action skips the prompt and restarts the daemon instead. processId is
        /// handed to LinuxDaemonStop.
        /// </summary>
        public async Task RunLinuxInstaller(SharedUtilities.Action action, int processId)
        {
            SharedUtilities utils = new SharedUtilities();
            string configFile = string.Empty;
            string error = string.Empty;
            string relayZipFile = string.Empty;

            utils.WriteInit("/opt/lanvolix/updatelog.txt");
            utils.BashCmd("clear");

            string version = Assembly.GetAssembly(typeof(Installer)).GetName().Version.ToString();
            string[] verArray = version.Split('.');
            version = $"{verArray[0].Trim()}.{verArray[1].Trim()}";

            if (version != "0.0.0.0")
                Console.WriteLine("Setup Version: " + version);

            // only ask to reinstall if there is already an old Relay installed
            if (Directory.Exists("/opt/lanvolix/relay"))
            {

                if (action == SharedUtilities.Action.Install)
                {
                    utils.WriteError("+------------------------------------------------+");
                    utils.WriteError("|                     WARNING!                   |");
                    utils.WriteError("+------------------------------------------------+");
                    utils.WriteError("|  This will delete the current Relay and logs.  |");
                    utils.WriteError("+------------------------------------------------+");

                    // Declining the prompt returns before anything is stopped or deleted.
                    if (!utils.PromptConfirmation("Continue?"))
                    {
                        utils.WriteInfo("Setup cancelled.");
                        return;
                    }
                }

                utils.WriteInfo("Preserving existing Relay Settings");
                configFile = Program.ReadSetting(out error);
                if (string.IsNullOrEmpty(error))
                    Console.WriteLine("Success");
                else
                    utils.WriteError(error);
            }

            // The unit file is deleted even if stopping failed; the stop failure is only reported.
            if (File.Exists("/etc/systemd/system/lanvolix_relay.service"))
            {
                if (!utils.LinuxDaemonStop(processId, out error))
                    utils.WriteError("Relay daemon lanvolix_relay.service failed to stop");

                utils.WriteInfo("Delete Relay daemon service file");
                utils.DeleteDaemonServiceFile();
            }


            string dir = string.Empty;
            // Only clear out the directory if it exists.
            if (Directory.Exists("/opt/lanvolix/relay"))
            {
                utils.WriteInfo("Delete previous Relay and logs");
                dir = "/opt/lanvolix/relay";
                // Recursive removal through sudo, so it also clears files owned by root from an
                // earlier run.
                utils.BashCmd($"sudo rm {dir} -r");
            }

            dir = "/opt/lanvolix/setup";
            // Removes /opt/lanvolix/setup only when it is a plain file; File.Exists is false for a
            // directory.
            if (File.Exists(dir))
                utils.BashCmd($"sudo rm {dir}");

            utils.WriteInfo("Creating required folders");

            dir = "/opt/lanvolix";
            Console.WriteLine(dir);
            if (!utils.CreateDirectory(dir, out error))
            {
                utils.WriteError(error);
                return;
            }

            dir = "/opt/lanvolix/relay";
            Console.WriteLine(dir);
            if (!utils.CreateDirectory(dir, out error))
            {
                utils.WriteError(error);
                return;
            }

            dir = "/opt/lanvolix/relay/logs";
            Console.WriteLine(dir);
            if (!utils.CreateDirectory(dir, out error))
            {
                utils.WriteError(error);
                return;
            }

            utils.WriteInfo("Change owership on lanvolix folder");
            // Whatever BashCmd returns is treated as error text, so any output from chown aborts
            // setup before the download.
            error = utils.BashCmd("sudo chown -R $USER /opt/lanvolix");
            if (!string.IsNullOrWhiteSpace(error))
            {
                Console.WriteLine(error);
                return;
            }

            //
            // download, unzip and copy relay file
            // 
            utils.WriteInfo("Download latest Relay");
            if (string.IsNullOrWhiteSpace(relayZipFile))
            {
                // This fixed name is reused as the wget target, the unzip source and the file
                // deleted at the end.
                relayZipFile = "LinuxRelay.zip";
                utils.WriteInfo($@"relayZipFile: {relayZipFile}");

                string updaterPath = Environment.GetEnvironmentVariable("LANVOLIX_UPDATER_URL") ?? "https://installers.example/Downloads/Updater/3CXRelayUpdater.json";

                utils.WriteInfo("Relay updater text file Path: " + updaterPath);
                string productJson = await utils.GetContentForFile(updaterPath);
                if (string.IsNullOrEmpty(productJson))
                    return;

                utils.WriteInfo("productJson: " + productJson);
                var product = JObject.Parse(productJson);

                string relayDownloadUrl = string.Empty;
                relayDownloadUrl = product["18.0"]["LINUX"]["RELAYZIPURL"].ToString();

                utils.WriteInfo("Relay Zip file Path: " + relayDownloadUrl);

                // The URL comes from remote JSON, so ShellQuote makes the shell see it as one
                // literal word.
                utils.BashCmd($"sudo wget -O /opt/lanvolix/relay/{relayZipFile} {ShellQuote(relayDownloadUrl)}");
            }
            else
            {
                utils.WriteInfo("Newest Relay zip file: " + relayZipFile);
            }

            // Test if unzip is installed and install if not
            utils.WriteInfo("Check if unzip utility is installed");
            // unzip is needed for the next step and is installed on demand when absent.
            if (!utils.IsUtilitiyInstalled("unzip", out error))
            {
                utils.WriteInfo("Installing unzip utility");
                utils.InstallUtility("unzip");
            }

            utils.WriteInfo($"Unzip {relayZipFile}");
            utils.BashCmd($"sudo unzip /opt/lanvolix/relay/{relayZipFile} -d /opt/lanvolix/relay");

            utils.WriteInfo("Set execute permissions on relay");
            // Extraction may not keep execute bits, so both programs are marked executable before
            // systemd launches them.
            utils.BashCmd("sudo chmod +x /opt/lanvolix/relay/RelayServicesHost");
            utils.BashCmd("sudo chmod +x /opt/lanvolix/relay/RelayServices.Restart");


            if (!string.IsNullOrEmpty(configFile))
            {
                utils.WriteInfo("Restoring Relay settings");
                if (Program.RestoreSetting(out error))
                    Console.WriteLine("Success");
                else
                    utils.WriteError(error);
            }


            utils.WriteInfo("copy Relay daemon service file");
            if (!utils.CopySystemdServiceFile(out error))
            {
                utils.WriteError(error);
                return;
            }

            // A failure to open the port is reported but does not stop setup.
            utils.OpenFirewallPort(SharedUtilities.DEFAULT_RELAY_PORT, out error);
            if (!string.IsNullOrWhiteSpace(error))
                utils.WriteError(error);

            utils.WriteInfo("Start Relay daemon");
            utils.BashCmd("sudo systemctl daemon-reload");
            utils.BashCmd("sudo systemctl enable lanvolix_relay.service");

            // Stays true for non-install actions, so cleanup and the banner follow a restart
            // without checking it. For Install it reflects LinuxDaemonStart.
            bool success = true;
            if (action == SharedUtilities.Action.Install)
            {
                success = utils.LinuxDaemonStart();
            }
            else
            {
                // Issues the restart through both the service wrapper and systemctl.
                utils.BashCmd("sudo service lanvolix_relay restart");
                utils.BashCmd("sudo systemctl restart lanvolix_relay.service");
            }

            if (success)
            {
                try
                {
                    utils.WriteInfo($@"Deleting Relay zip file to conserve disk space");
                    Console.WriteLine($@"/opt/lanvolix/relay/{relayZipFile}");
                    if (File.Exists($@"/opt/lanvolix/relay/{relayZipFile}"))
                        File.Delete($@"/opt/lanvolix/relay/{relayZipFile}");

                }
                catch (Exception ex)
                {
                    utils.WriteError($@"Error deleting file /opt/lanvolix/relay/{relayZipFile}" + Environment.NewLine + ex.Message);
                }

                utils.WriteInfo($@"Get server IP addresses");
                // Both addresses feed BuildPbxUrl, giving one browse link for the local network
                // and one for the public side.
                string privateIp = utils.GetPrivateIpAddress();
                string pubIp = utils.GetPublicIpAddress();

                string privUrl = utils.BuildPbxUrl(privateIp);
                string pubUrl = utils.BuildPbxUrl(pubIp);

                Console.WriteLine();
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("+--------------------------------------+");
                Console.WriteLine("|             RELAY STARTED!           |");
                Console.WriteLine("+--------------------------------------+");
                Console.WriteLine("|  Ensure firewall port TCP 8800 open  |");
                Console.WriteLine("|  Browse to the IP of the Relay at    |");
                Console.WriteLine($@"|       {privUrl}      |");
                Console.WriteLine($@"|       {pubUrl}      |");
                Console.WriteLine("+--------------------------------------+");
                Console.ResetColor();

            }
        }

        /// <summary>
        /// POSIX single-quote escaping: each ' becomes '\'' (close, escaped quote, reopen). For
        /// example it's becomes 'it'\''s', and null becomes ''.
        /// </summary>
        private static string ShellQuote(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }


        /// <summary>
        /// Prints progress dots on a pool thread while the body streams straight to disk.
        /// ResponseHeadersRead returns before the body is buffered, so large files are not held in
        /// memory. A non-success status writes and logs nothing. Cancel runs on every path after
        /// the try, so the dot loop stops within one two-second sleep.
        /// </summary>
        private async Task DownloadNewestRelayZipFile(string path)
        {

            var tokenSource = new CancellationTokenSource();

            try
            {

                var token = tokenSource.Token;

                _ = Task.Run(() => ShowDownloadProgress(token));

                using (var response = await client.GetAsync(path, HttpCompletionOption.ResponseHeadersRead))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        using (Stream streamToReadFrom = await response.Content.ReadAsStreamAsync())
                        {
                            string fileToWriteTo = "C:/Program Files/LanvoLix/3CX LanvoLix Relay/relay.zip";
                            using (Stream streamToWriteTo = File.Open(fileToWriteTo, FileMode.Create))
                            {
                                await streamToReadFrom.CopyToAsync(streamToWriteTo);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                await LogError(ex.Message);
            }


            tokenSource.Cancel();
        }

        /// <summary>
        /// Queries a version endpoint with the given code and reads FileName from the JSON reply
        /// via dynamic binding. It returns empty on a non-success status or HttpRequestException.
        /// Other exceptions, such as malformed JSON, propagate to the caller.
        /// </summary>
        private async Task<string> GetNewestRelayZipFileName(string code)
        {

            string url = $@"https://products.example/products/latestversion?pc={code}";

            string fileName = string.Empty;

            try
            {
                var response = await client.GetAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    var jsonResult = await response.Content.ReadAsStringAsync();

                    dynamic retVal = JObject.Parse(jsonResult);

                    fileName = retVal.FileName;
                }

            }
            catch (HttpRequestException e)
            {
                Console.WriteLine(e.Message);
            }

            return fileName;
        }

        /// <summary>
        /// Output to file and console
        /// </summary>
        /// <param name="msg">The message to write</param>
        public static async Task LogInfo(string msg)
        {
            await Log("INF", msg);
        }

        /// <summary>
        /// Output to file and console
        /// </summary>
        /// <param name="msg">The message to write</param>
        public static async Task LogError(string msg)
        {
            await Log("ERR", msg);
        }


        /// <summary>
        /// Picks the log folder by platform and appends one line per message as "date:time  TYPE
        /// message". The console gets only the message text. On Linux a missing folder is created
        /// with sudo first; on Windows the folder must already exist, or AppendText throws.
        /// </summary>
        private static async Task Log(string logType, string msg)
        {
            SharedUtilities utils = new SharedUtilities();
            string path = string.Empty;
            if (Program.IsWindows)
            {
                path = "C:/Program Files/LanvoLix";
            }
            else
            {
                // Linux home folder context is the root user in this class . . .so hard coding the path
                path = "/opt/lanvolix";
                // If the folder does not exist already create it
                if (!Directory.Exists(path))
                    utils.BashCmd($"sudo mkdir {path}");
            }

            using (StreamWriter w = File.AppendText(path + "/updatelog.txt"))
            {
                var now = DateTime.Now;
                await w.WriteLineAsync($"{now.ToShortDateString()}:{now.ToShortTimeString()}  {logType}  {msg}");
                Console.WriteLine(msg);
            }

        }

        /// <summary>
        /// The token is checked only between two-second sleeps, so up to one more dot can appear
        /// after cancellation.
        /// </summary>
        void ShowDownloadProgress(CancellationToken token)
        {

            while (!token.IsCancellationRequested)
            {
                Console.Write(".");
                Thread.Sleep(2000);
            }

        }
        /// <summary>
        /// Returns the response body, or an empty string on a non-success status or any exception.
        /// The exception text is written through WriteError instead of being thrown.
        /// </summary>
        public async Task<string> GetContentForFile(string updaterPath)
        {
            SharedUtilities utils = new SharedUtilities();

            string strContent = string.Empty;
            try
            {
                HttpResponseMessage response = await client.GetAsync(updaterPath);

                if (response.IsSuccessStatusCode)
                {
                    strContent = await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex)
            {
                utils.WriteError("GetContentForFile Error " + ex.ToString());
            }

            return strContent;
        }
    }
    
}
