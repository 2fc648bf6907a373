/*
 * Provides console and file logging, config file access, shell command execution and service
 * control for installing and running a relay on Linux (systemd) or Windows (Service Control
 * Manager). Almost every Linux action becomes a shell command sent through BashCmd, which echoes
 * the command and hands it to ShellHelper.Bash; its captured standard output is then searched by
 * substring to decide results such as whether the daemon runs or a port rule exists. Platform
 * choice is made at run time by GetPlatform and picks between the paired LINUX_ and WIN_ path
 * constants. Most public methods catch their own exceptions and report failure through a bool
 * return and an out error string instead of throwing. WriteInit should be called first so that
 * WriteInfo and WriteError also append to a log file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace RelayServices.Utilities
{
    /// <summary>
    /// Instance methods share only the static LogFullPath, the error field used by
    /// LinuxDaemonRestart and one HttpClient per instance.
    /// </summary>
    public class SharedUtilities
    {
        /// <summary>
        /// Static, so every instance, including those created inside GetContentForFile, writes to
        /// the same log file.
        /// </summary>
        public static string LogFullPath { get; set; } = "";

        public const string LINUX_LANVOLIX_ROOT_PATH = "/opt/lanvolix";
        public const string LINUX_SETUP_ROOT_PATH = "/opt/lanvolix";
        public const string LINUX_RELAY_ROOT_PATH = "/opt/lanvolix/relay";
        public const string LINUX_LOGS_ROOT_PATH = "/opt/lanvolix/relay/logs";
        public const string LINUX_CONFIG_PATH = "/opt/lanvolix/relay/appsettings.json";
        public const string LINUX_DAEMON_SERVICE_PATH = "/etc/systemd/system";
        public const string LINUX_DAEMON_SERVICE_FILE = "lanvolix_relay.service";

        public const string WIN_LANVOLIX_ROOT_PATH = "C:/Program Files/LanvoLix";
        public const string WIN_SETUP_ROOT_PATH = "C:/Program Files/LanvoLix";
        public const string WIN_RELAY_ROOT_PATH = "C:/Program Files/LanvoLix/3CX LanvoLix Relay";
        public const string WIN_LOGS_ROOT_PATH = "C:/Program Files/LanvoLix/3CX LanvoLix Relay/logs";
        public const string WIN_CONFIG_PATH = "C:/Program Files/LanvoLix/3CX LanvoLix Relay/appsettings.json";

        public const string WIN_SERVICE_NAME = "3CX LanvoLix Relay Services";
        
        public const string DEFAULT_RELAY_PORT = "8800";

        /// <summary>
        /// Used as the out target of LinuxDaemonStop inside LinuxDaemonRestart, so it keeps the
        /// last stop error between calls.
        /// </summary>
        private string error = string.Empty;

        // Utilities
        public void WriteInit(string logFullPath)
        {
            LogFullPath = logFullPath;
        }

        /// <summary>
        /// Appends only when the directory of LogFullPath exists, so nothing reaches the file until
        /// WriteInit sets a path in an existing directory; the date and time text follows the
        /// current culture.
        /// </summary>
        private static async Task LogToFile(string logType, string msg)
        {
            if (Directory.Exists(Path.GetDirectoryName(LogFullPath)))
            {
                using StreamWriter w = File.AppendText(LogFullPath);
                var now = DateTime.Now;
                await w.WriteLineAsync(now.ToShortDateString() + ":" + now.ToShortTimeString() + "  " + logType + "  " + msg);
            }
        }

        public enum Action
        {
            Install,
            Update
        }

        /// <summary>
        /// async void: callers can't await it, so the console line is written before return while
        /// the file append may finish later.
        /// </summary>
        public async void WriteError(string error)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(error);
            Console.ResetColor();
            await LogToFile("ERR", error);
        }

        public async void WriteInfo(string info)
        {
            Console.WriteLine(Environment.NewLine);
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine(info);
            Console.ResetColor();
            await LogToFile("INF", info);
        }

        /// <summary>
        /// ReadKey(false) echoes the key; ConsoleKey.Y matches both y and Y, and every other key,
        /// Enter included, counts as no.
        /// </summary>
        public bool PromptConfirmation(string confirmText)
        {
            Console.Write(confirmText + " [y/n] : ");
            ConsoleKey response = Console.ReadKey(false).Key;
            Console.WriteLine();
            return (response == ConsoleKey.Y);
        }

        public string BuildPbxUrl(string ip)
        {
            string webUrl = "http://" + ip + ":" + DEFAULT_RELAY_PORT;

            try
            {
                int maxLength = "http://999.999.999.999:8800".Length; //max length
                int curLength = webUrl.Length;
                int numSpaces = maxLength - curLength;
                // PadRight takes a total width, not a count of spaces to add, and throws when that
                // width is negative, which the catch below absorbs.
                string padded = webUrl.PadRight(numSpaces, ' ');
                webUrl = padded.Replace(Environment.NewLine, string.Empty);
            }
            catch (Exception)
            {
                // ignored
            }

            return webUrl;
        }

        /// <summary>
        /// Blocks the calling thread for 1 s plus count × 0.5 s and prints count + 1 dots; with
        /// count 5 that is 3.5 s and six dots.
        /// </summary>
        public void ShowRestartingMsg(int count)
        {
            try
            {
                Thread.Sleep(1000);
                Console.Write("Restarting service");
                for (int i = 0; i < count; i++)
                {
                    Console.Write(".");
                    Thread.Sleep(500);
                }

                Console.WriteLine(".");
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Returns the file text, or an empty string with error set when the file is missing or
        /// reading fails; callers must check error to tell an empty file from a failure.
        /// </summary>
        public string ReadAppSettings(out string error)
        {
            string filepath = string.Empty;
            string content = string.Empty;
            error = string.Empty;
            try
            {
                OSPlatform os = GetPlatform();
                if (os == OSPlatform.Windows)
                    filepath = WIN_CONFIG_PATH;
                else
                    filepath = LINUX_CONFIG_PATH;

                if (File.Exists(filepath))
                {
                    using (var sr = new StreamReader(filepath))
                    {
                        content = sr.ReadToEnd();
                    }
                }
                else
                    error = $"File {filepath} not found.";
            }
            catch (Exception e)
            {
                error = e.Message;
            }

            return content;
        }

        /// <summary>
        /// Overwrites the platform's config file with config; returns false with error set on any
        /// exception.
        /// </summary>
        public bool WriteAppSettings(string config, out string error)
        {
            bool result = false;

            string filepath = string.Empty;
            error = string.Empty;
            try
            {
                OSPlatform os = GetPlatform();
                if (os == OSPlatform.Windows)
                    filepath = WIN_CONFIG_PATH;
                else
                    filepath = LINUX_CONFIG_PATH;
                
                // The writer truncates the file when it opens, before the replacement below runs.
                using (var sw = new StreamWriter(filepath))
                {
                    //enable debug, verbose and 3cx nml all events
                    if (config.Contains("\"Debug\":"))
                    {
                        // Matches only the exact text with one space after the colon; other
                        // spacings are written unchanged.
                        config = config.Replace("\"Debug\": \"false\"", "\"TcxEventsEnable\": \"true\",\"TcxAllEvents\": \"False\"");
                    }
                    
                    sw.Write(config);
                }

                result = true;
            }
            catch (Exception e)
            {
                error = e.Message;
            }

            return result;
        }

        /// <summary>
        /// Asks dig for this host's public address and accepts the output only if it splits on dots
        /// into exactly four parts; otherwise, and on any exception, the fixed placeholder string
        /// is returned.
        /// </summary>
        public string GetPublicIpAddress()
        {
            string ip = "My3cxPublicIp";
            try
            {
                var publicIp = BashCmd("dig +short myip.opendns.com @resolver1.opendns.com");
                if (!string.IsNullOrWhiteSpace(publicIp))
                {
                    var digits = publicIp.Split(".").ToList();
                    if (digits.Count() == 4)
                        ip = publicIp;
                }
            }
            catch (Exception)
            {
                // ignored
            }

            return ip;
        }
        
        
        /// <summary>
        /// hostname -I lists addresses separated by spaces; the first one is returned, and empty
        /// output gives an empty string.
        /// </summary>
        public string GetPrivateIpAddress()
        {
            var result = BashCmd("hostname -I");

            return result.Trim().Split(' ')[0];
        }

        // Daemon service
        // Note: $RELAY_DAEMON_SERVICE_FILE must exist in directory $RELAY_DAEMON_SERVICE_PATH
        public bool CopySystemdServiceFile(out string error)
        {
            bool result = false;
            error = string.Empty;
            try
            {
                string sourcePath = LINUX_RELAY_ROOT_PATH + "/Services";
                string destPath = LINUX_DAEMON_SERVICE_PATH;
                
                if (!Directory.Exists(sourcePath))
                {
                    Console.WriteLine("Error:  Source path not found: " + sourcePath);
                    return result;
                }
                if (!Directory.Exists(destPath))
                {
                    Console.WriteLine("Error:  Destination path not found: " + destPath);
                    return result;
                }
                if (!File.Exists(sourcePath + "/" + LINUX_DAEMON_SERVICE_FILE))
                {
                    Console.WriteLine("Error:Source file does not exist:  " + sourcePath + "/" + LINUX_DAEMON_SERVICE_FILE);
                    return result;
                }
                
                File.Copy(sourcePath + "/" + LINUX_DAEMON_SERVICE_FILE, destPath + "/" + LINUX_DAEMON_SERVICE_FILE, true);
                Console.WriteLine("Copied file from " + sourcePath + "/" + LINUX_DAEMON_SERVICE_FILE + " to " + destPath + "/" + LINUX_DAEMON_SERVICE_FILE);

                result = true;
            }
            catch (Exception e)
            {
                error = e.Message;
            }

            return result;
        }

        /// <summary>
        /// Writes the relay unit file and runs systemctl enable on it; the result reflects only the
        /// write, because BashCmd swallows command failures.
        /// </summary>
        public bool CreateRelayDaemonServiceFile(out string error)
        {
            bool result = false;
            error = string.Empty;
            try
            {
                string lf = Environment.NewLine;
                const string relayDaemonServicePath = LINUX_DAEMON_SERVICE_PATH + "/" + LINUX_DAEMON_SERVICE_FILE;
                StringBuilder sb = new StringBuilder();

                sb.Append("[Unit]" + lf);
                sb.Append("Description=LanvoLix Relay Service" + lf);
                sb.Append(lf);
                sb.Append("[Service]" + lf);
                sb.Append("WorkingDirectory=" + LINUX_RELAY_ROOT_PATH + lf);
                // The daemon runs RelayServicesHost from the relay root as root, and systemd
                // restarts it 10 seconds after any exit.
                sb.Append("ExecStart=" + LINUX_RELAY_ROOT_PATH + "/RelayServicesHost" + lf);
                sb.Append("Restart=always" + lf);
                sb.Append("# Restart service after 10 seconds if the Relay service crashes:" + lf);
                sb.Append("RestartSec=10" + lf);
                sb.Append("SyslogIdentifier=lanvolix_relay" + lf);
                sb.Append("User=root" + lf);
                sb.Append("Environment=ASPNETCORE_ENVIRONMENT=Production" + lf);
                sb.Append("Environment=DOTNET_PRINT_TELEMETRY_MESSAGE=false" + lf);
                sb.Append(lf);
                sb.Append("[Install]" + lf);
                sb.Append("WantedBy=multi-user.target" + lf);

                File.WriteAllText(relayDaemonServicePath, sb.ToString());
                BashCmd("sudo systemctl enable " + LINUX_DAEMON_SERVICE_FILE);
                
                result = true;

            }
            catch (Exception e)
            {
                error = e.Message;
            }

            return result;
        }

        /// <summary>
        /// Builds a second unit that runs a Python script from the relay directory, passing ports
        /// 8801 and 5432 as its arguments.
        /// </summary>
        public bool CreateProxyDaemonServiceFile(out string error)
        {
            bool result = false;
            error = string.Empty;
            try
            {
                string lf = Environment.NewLine;
                const string proxyDaemonServicePath = "/etc/systemd/system/lanvolix_proxy.service";
                const string pyPort = "8801";
                const string pg_port = "5432";
                var pyPath =  BashCmd("which python");
                // Falls back to /usr/bin/python when the `which python` output is not a
                // well-formed relative URI string.
                if (!Uri.IsWellFormedUriString(pyPath, UriKind.Relative))
                    pyPath = "/usr/bin/python";
                StringBuilder sb = new StringBuilder();

                sb.Append("[Unit]" + lf);
                sb.Append("Description=LanvoLix Proxy Service" + lf);
                sb.Append(lf);
                sb.Append("[Service]" + lf);
                sb.Append("WorkingDirectory=/opt/lanvolix/relay" + lf);
                sb.Append("ExecStart=" + pyPath + " /opt/lanvolix/relay/3cx-proxy-arg.py " + pyPort + " " + pg_port + lf);
                sb.Append("Restart=always" + lf);
                sb.Append("# Restart service after 10 seconds if the Relay service crashes:" + lf);
                sb.Append("RestartSec=10" + lf);
                sb.Append("SyslogIdentifier=lanvolix_proxy" + lf);
                sb.Append("User=root" + lf);
                sb.Append("Environment=ASPNETCORE_ENVIRONMENT=Production" + lf);
                sb.Append("Environment=DOTNET_PRINT_TELEMETRY_MESSAGE=false" + lf);
                sb.Append(lf);
                sb.Append("[Install]" + lf);
                sb.Append("WantedBy=multi-user.target" + lf);
                
                File.WriteAllText(proxyDaemonServicePath, sb.ToString());
                BashCmd("sudo systemctl enable lanvolix_proxy.service");

                result = true;
            }
            catch (Exception e)
            {
                error = e.Message;
            }

            return result;
        }

        public void DeleteDaemonServiceFile()
        {
            BashCmd("sudo rm /etc/systemd/system/lanvolix_relay.service");
        }
        
        
        /// <summary>
        /// Decided by substring: any status output containing "running" counts as running, and
        /// empty output, such as after a failed command, counts as stopped.
        /// </summary>
        public bool IsDaemonRunning()
        {
            string output = BashCmd("sudo systemctl status lanvolix_relay.service --no-pager");

            bool result = output.Contains("running");

            return result;
        }
        
        // SystemDaemon

        
        /// <summary>
        /// Stop Relay daemon service
        /// </summary>
        /// <param name="processId">Process id of Relay</param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool LinuxDaemonStop(int processId, out string error)
        {
            bool result = false;

            error = string.Empty;
            try
            {
                if (File.Exists("/etc/systemd/system/" + LINUX_DAEMON_SERVICE_FILE))
                {
                    WriteInfo("Check if relay is running");
                    if (IsDaemonRunning())
                    {
                        // systemd daemon
                        WriteInfo("Shutting down relay...");
                        BashCmd("systemctl stop " + LINUX_DAEMON_SERVICE_FILE);
                        // Re-queries status right after systemctl stop to decide success; the
                        // process wait below runs only when that check passes and a nonzero id was
                        // given.
                        result = !IsDaemonRunning();

                        if (result && processId != 0)
                            KillProcess(processId);

                        if (result)
                            WriteInfo("Daemon has shut down.");

                        return result;
                    }
                }
            }
            catch (Exception e)
            {
                error += e.Message + Environment.NewLine;
            }

            return result;
        }

        /// <summary>
        /// Returns true at once if the daemon already runs; otherwise it starts it and polls up to
        /// 10 times at 3-second intervals, about 30 s at most. A missing unit file or any exception
        /// gives false.
        /// </summary>
        public bool LinuxDaemonStart()
        {
            bool result = false;

            try
            {
                if (File.Exists("/etc/systemd/system/"+ LINUX_DAEMON_SERVICE_FILE))
                {
                    // systemd daemon
                    WriteInfo("Check if Relay is running");
                    if (!IsDaemonRunning())
                    {
                        WriteInfo("Starting Relay...");
                        BashCmd("systemctl start " + LINUX_DAEMON_SERVICE_FILE);

                        var retry = 0;
                        while (!result && retry < 10)
                        {
                            retry++;
                            Console.WriteLine("waiting for Relay to start...");
                            Thread.Sleep(3000);
                            result = IsDaemonRunning();
                        }
                        
                        if (!result)
                            WriteError("Relay failed to start");
                        else
                            Console.WriteLine("Relay has started");
                    }
                    else
                    {
                        WriteInfo("Relay is running");
                        return true;
                    }

                    return result;
                }
            }
            catch (Exception e)
            {
            }

            return result;
        }


        // SystemDaemon
        public bool LinuxDaemonRestart(int processId)
        {
            bool result = false;
            try
            {
                ShowRestartingMsg(5);

                Log.Warning("Shutting down Relay daemon " + LINUX_DAEMON_SERVICE_FILE);
                if (!LinuxDaemonStop(processId, out error))
                    Log.Error("Relay daemon {serviceName} failed to stop", LINUX_DAEMON_SERVICE_FILE);

                Log.Information("Starting Relay daemon {serviceName}", LINUX_DAEMON_SERVICE_FILE);
               
                if (LinuxDaemonStart())
                {
                    result =  true;
                    Log.Information("Relay daemon {serviceName} has started", LINUX_DAEMON_SERVICE_FILE);
                }
                else
                    Log.Error("Relay daemon failed to start.  Error: {error}", error);
              
            }
            catch (Exception e)
            {
                Log.Error("Relay daemon failed to restart.  Error: {error}", error);
            }

            return result;
        }

        // Windows Service 
        public bool WinServiceIsRunning()
        {
            bool isRunning = false;

            try
            {
                // get status
                using (ServiceController sc = new ServiceController(WIN_SERVICE_NAME))
                {
                    if (sc.Status.Equals(ServiceControllerStatus.Running))
                        isRunning = true;
                }
            }
            catch (Exception e)
            {
                Log.Error("Error checking Relay status: " + e.Message);
            }

            return isRunning;
        }
        
        /// <summary>
        /// WaitForStatus throws when Running is not reached within 30 s; the catch then logs it and
        /// the method returns false.
        /// </summary>
        public bool WinServiceStart()
        {
            bool started = false;

            try
            {
                Log.Warning("Starting Windows Service " + WIN_SERVICE_NAME);
                
                TimeSpan timeout = TimeSpan.FromSeconds(30);

                using (ServiceController sc = new ServiceController(WIN_SERVICE_NAME))
                {
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, timeout);

                    if (sc.Status.Equals(ServiceControllerStatus.Running))
                        started = true;
                }
            }
            catch (Exception e)
            {
                Log.Error("Error starting Relay: {error}", e.Message);
            }

            return started;
        }

        /// <summary>
        /// Errors, including a stop timeout after 30 s, are only logged; callers get no result.
        /// </summary>
        public void WinServiceStop()
        {
            try
            {
                Log.Warning("Shutting down Windows Service " + WIN_SERVICE_NAME);

                const int timeoutMilliseconds = 30000;

                using (ServiceController sc = new ServiceController(WIN_SERVICE_NAME))
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
            }
            catch (Exception e)
            {
                Log.Error("Error stopping Relay: {error}", e.Message);
            }
        }

        /// <summary>
        /// Stop and start share one 30 s budget: if stopping takes 12000 ms, the start wait gets
        /// 18000 ms.
        /// </summary>
        public void WinServiceRestart()
        {
            try
            {
                using (ServiceController sc = new ServiceController(WIN_SERVICE_NAME))
                {
                    const int timeoutMilliseconds = 30000;
                    var tickCount1 = Environment.TickCount;
                    TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                    Log.Information("Stopping Windows Service {serviceName}", WIN_SERVICE_NAME);
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                
                    var tickCount2 = Environment.TickCount;

                    timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (tickCount2 - tickCount1));

                    Log.Information("Starting Windows Service {serviceName}", WIN_SERVICE_NAME);
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
            }
            catch (Exception e)
            {
                Log.Error("Error restarting Relay: {error}", e.Message);
            }
        }
        
        // Utilities
        public bool IsUtilitiyInstalled(string utilityName, out string error)
        {
            bool result = false;
            error = string.Empty;
            try
            {
                string output = BashCmd("sudo which " + ShellQuote(utilityName));
                if (!string.IsNullOrWhiteSpace(output))
                    result = true;
            }
            catch (Exception e)
            {
                error = e.Message;
            }

            return result;
        }

        /// <summary>
        /// Downloads a fixed archive into the relay root and unpacks it into /usr/bin, whatever
        /// utilityName is.
        /// </summary>
        public void InstallUtility(string utilityName)
        {
            BashCmd($"sudo wget -O {LINUX_RELAY_ROOT_PATH}/unzip.tar https://www.installers.lanvolix.com/Downloads/Utilities/unzip.tar");
            BashCmd($"sudo tar -xvf {LINUX_RELAY_ROOT_PATH}/unzip.tar -C /usr/bin");
        }

        /// <summary>
        /// Doesn't signal the process itself: it waits for it to exit, with ScheduleKill forcing a
        /// kill after 60 s. Returns false if no process has that id or waiting throws.
        /// </summary>
        public bool KillProcess(int processId)
        {
            var result = false;
            try
            {
                Process process = Process.GetProcessById(processId);
                var cancelTokenSource = new CancellationTokenSource();
                var cancelToken = cancelTokenSource.Token;
                Task.Run(() => ScheduleKill(process, cancelToken));
                process.WaitForExit();
                result = true;
                // Cancelling ends the pending delay early, so ScheduleKill never reaches Kill for
                // a process that exited on its own.
                cancelTokenSource.Cancel();
            }
            catch(Exception e)
            {

            }
            
            return result;
        }

        /// <summary>
        /// Runs on a pool thread and blocks it for up to a minute; errors from Kill, such as a
        /// process that already exited, are ignored.
        /// </summary>
        public void ScheduleKill(Process process, CancellationToken token)
        {
            // wait one minute
            Task.Delay(60000, token).Wait();

        // if not instructed to cancel
            if (token.IsCancellationRequested)
                return;

        // kill forcefully
            try
            {
                process.Kill();
            }
            catch (Exception e)
            { }
        }
        
        /// <summary>
        /// File.Copy is called without overwrite, so an existing destination throws and its message
        /// lands in error; a destination with no directory part also fails the directory check.
        /// </summary>
        public bool CopyFile(string source, string destination, out string error)
        {
            bool result = false;
            error = string.Empty;
            try
            {
                if (!File.Exists(source))
                {
                    error = $"File {source} not found.";
                    return false;
                }

                string destDir = Path.GetDirectoryName(destination);

                if (!Directory.Exists(destDir))
                {
                    error = $"Directory {destDir} not found.";
                    return false;
                }

                File.Copy(source, destination);

                result = true;
            }
            catch (Exception e)
            {
                error = e.Message;
            }

            return result;
        }
        
        /// <summary>
        /// Returns true both when the directory already exists and when it is created, including
        /// missing parent directories.
        /// </summary>
        public bool CreateDirectory(string dir, out string error)
        {
            bool result = false;
            error = string.Empty;
            try
            {
                if(!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
            
                result = true;
            }
            catch (Exception e)
            {
                error = e.Message;
            }

            return result;
        }
        
        /// <summary>
        /// Echoes the command, then returns captured standard output; any exception yields an empty
        /// string, so callers can't tell a failed command from one that prints nothing.
        /// </summary>
        public string BashCmd(string cmd)
        {
            string result = string.Empty;
            try
            {
                Console.Write("Bash command: " + cmd + Environment.NewLine);
                result = ShellHelper.Bash(cmd);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Wraps the value in single quotes and turns each embedded quote into '\'' so the shell
        /// sees one literal argument; for example it's becomes 'it'\''s', and null becomes ''.
        /// </summary>
        private static string ShellQuote(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Returns true whenever no exception escapes; failed shell commands show only in console
        /// output, because BashCmd swallows their errors.
        /// </summary>
        public bool OpenFirewallPort(string port, out string error)
        {
            bool result = false;

            error = string.Empty;
            
            try
            {
                WriteInfo("Check if iptables port " + port + " is open");

                string quotedPort = ShellQuote(port);
                // grep matches the port text anywhere in the rule listing, so any line containing
                // those digits counts as open and skips the append below.
                string output = BashCmd("sudo iptables -nL | grep " + quotedPort);

                if (string.IsNullOrWhiteSpace(output))
                {
                    WriteInfo("Update iptables");
                    BashCmd("sudo iptables -A INPUT -p tcp --dport " + quotedPort + " --jump ACCEPT");
                    BashCmd("sudo iptables-save");
                }

                // The nftables rule is added on every call, whether or not the iptables rule
                // already existed.
                BashCmd("sudo nft add rule inet filter input tcp dport " + quotedPort + " ACCEPT");
                
                result = true;
            }
            catch(Exception e)
            {
                error = e.Message;
            }
            return result;
        }

        // common
        public OSPlatform GetPlatform()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return OSPlatform.Windows;
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return OSPlatform.Linux;
            return OSPlatform.OSX;
        }

        public enum ServiceState
        {
            start,
            stop
        };
        
        /// <summary>
        /// One HttpClient per instance, reused by every GetContentForFile call on that instance.
        /// </summary>
        private readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Returns the response body on a success status and an empty string otherwise, logging the
        /// status code or exception through a separate instance that shares the static log path.
        /// </summary>
        public async Task<string> GetContentForFile(string updaterPath)
        {
            SharedUtilities utils = new SharedUtilities();
            var strContent = string.Empty;
            try
            {
                HttpResponseMessage response = await client.GetAsync(updaterPath);
                if (response.IsSuccessStatusCode)
                {
                    strContent = await response.Content.ReadAsStringAsync();
                }
                else
                {
                    utils.WriteError($"GetContentForFile Msg:{response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                utils.WriteError($"GetContentForFile Error " + ex.ToString());
            }

            return strContent;

        }
    }

    public static class ShellHelper
    {
        /// <summary>
        /// Extension method: runs cmd through bash -c and returns its standard output; standard
        /// error is not captured, and the exit code is not checked.
        /// </summary>
        public static string Bash(this string cmd)
        {
            // Escaping double quotes lets the command sit inside the double-quoted -c argument
            // built below.
            var escapedArgs = cmd.Replace("\"", "\\\"");
            var process = new Process()
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "/bin/bash",
                    Arguments = $"-c \"{escapedArgs}\"",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            process.Start();
            // Standard output is read to the end before WaitForExit, so a child that fills the
            // pipe can't block while the parent waits for it to exit.
            string result = process.StandardOutput.ReadToEnd();
            Console.Write(result);
            process.WaitForExit();

            return result;
        }
    }
}
