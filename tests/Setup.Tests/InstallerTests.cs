/*
 * Integration tests that run the Linux installer and the systemd relay service on the live machine
 * through sudo shell commands, so they need root rights and real paths. Most tests start by wiping
 * any installed relay and reinstalling it, then check the unpacked files, the service state and
 * the settings on disk. Restarts are detected by comparing the service's main process id before
 * and after. The two internal static helpers are shared with SharedUtilitiesTests.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using RelayServices.Utilities;
using Xunit;

// The tests share /opt/lanvolix and the relay daemon: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Setup.Tests
{
    public class InstallerTests
    {
        /// <summary>
        /// Static so the static helpers below can use it as well as the tests.
        /// </summary>
        private static readonly SharedUtilities utils = new SharedUtilities();

        internal static async Task InstallNewRelay()
        {
            // The commands are joined with semicolons, so each one runs even if an earlier one
            // fails, for example when no service is installed yet. This leaves nothing behind
            // before the fresh install.
            utils.BashCmd("sudo systemctl stop lanvolix_relay.service; sudo rm -rf /opt/lanvolix/relay /etc/systemd/system/lanvolix_relay.service");
            await new Installer().RunLinuxInstaller(SharedUtilities.Action.Install, 0);
        }

        internal static int RelayProcessId()
        {
            // systemctl prints a line like "MainPID=1234", and stripping the prefix leaves "1234".
            // int.Parse accepts the trailing newline as whitespace. A stopped service reports 0.
            return int.Parse(utils.BashCmd("sudo systemctl show -p MainPID lanvolix_relay.service").Replace("MainPID=", ""));
        }

        // Runs the Setup program in a terminal, answering its question
        private string RunSetup(string answer)
        {
            // script runs Setup under a pseudo-terminal and throws away its transcript. The
            // three-second sleep holds the answer back until the prompt is showing. The answer
            // goes into the shell unquoted.
            return utils.BashCmd($"(sleep 3; echo {answer}) | script -qec ./Setup /dev/null");
        }

        [Fact]
        public async Task NewInstallUnpacksAndStartsRelay()
        {
            await InstallNewRelay();

            Assert.True(File.Exists("/opt/lanvolix/relay/RelayServicesHost"));
            Assert.True(File.Exists("/opt/lanvolix/relay/appsettings.json"));
            Assert.True(File.Exists("/etc/systemd/system/lanvolix_relay.service"));
            Assert.False(File.Exists("/opt/lanvolix/relay/LinuxRelay.zip"));
            Assert.True(utils.IsDaemonRunning());
        }

        [Fact]
        public async Task ReinstallAsksAndReplacesRelayKeepingSettings()
        {
            await InstallNewRelay();
            // The setting is changed before the reinstall so the check at the end can prove that
            // it was kept.
            Program.UpdateAppSettings("VoicemailWatcher", "VoicemailBufferSize", "77");
            int oldProcessId = RelayProcessId();

            Assert.Contains("Setup cancelled.", RunSetup("n"));
            // An unchanged process id shows that answering "n" left the running relay alone.
            Assert.Equal(oldProcessId, RelayProcessId());

            RunSetup("y");
            Assert.NotEqual(oldProcessId, RelayProcessId());
            Assert.True(utils.IsDaemonRunning());
            Assert.Contains("\"VoicemailBufferSize\": \"77\"", File.ReadAllText("/opt/lanvolix/relay/appsettings.json"));
        }

        [Fact]
        public async Task UpdateKeepsChangedSettingsAndRestartsRelay()
        {
            await InstallNewRelay();
            Program.UpdateAppSettings("VoicemailWatcher", "VoicemailBufferSize", "77");
            Program.UpdateAppSettings("urls", "urls", "http://0.0.0.0:8811", "hosting.json");
            // an older relay's settings, with Debug where TcxEventsEnable is now
            File.WriteAllText("/opt/lanvolix/relay/appsettings.json", File.ReadAllText("/opt/lanvolix/relay/appsettings.json").Replace("\"TcxEventsEnable\"", "\"Debug\""));
            int oldProcessId = RelayProcessId();

            // The running relay's process id is passed in; the new id must differ afterwards.
            await new Installer().RunLinuxInstaller(SharedUtilities.Action.Update, oldProcessId);

            Assert.Contains("\"VoicemailBufferSize\": \"77\"", File.ReadAllText("/opt/lanvolix/relay/appsettings.json"));
            Assert.Contains("http://0.0.0.0:8811", File.ReadAllText("/opt/lanvolix/relay/hosting.json"));
            Assert.NotEqual(oldProcessId, RelayProcessId());
            Assert.True(utils.IsDaemonRunning());
        }

        [Fact]
        public async Task UpdateStopsWithoutUpdaterFile()
        {
            string updaterPath = Environment.GetEnvironmentVariable("LANVOLIX_UPDATER_URL");
            // This assumes the variable is set, because calling Replace on null would throw before
            // the try block starts.
            Environment.SetEnvironmentVariable("LANVOLIX_UPDATER_URL", updaterPath.Replace("3CXRelayUpdater.json", "missing.json"));
            try
            {
                // ExceptionAsync returns null when nothing is thrown, so the updater file being
                // missing must be handled without an exception.
                Assert.Null(await Record.ExceptionAsync(() => new Installer().RunLinuxInstaller(SharedUtilities.Action.Update, 0)));
            }
            finally
            {
                // Restored so that later tests see the real updater address.
                Environment.SetEnvironmentVariable("LANVOLIX_UPDATER_URL", updaterPath);
            }
        }

        [Fact]
        public async Task LinuxDaemonStopStopsRunningRelay()
        {
            await InstallNewRelay();

            Assert.True(utils.LinuxDaemonStop(0, out string error));
            Assert.False(utils.IsDaemonRunning());
        }

        [Fact]
        public void PrivateUrlIsOneAddress()
        {
            // \S+ allows no whitespace, so the URL must hold exactly one host, on port 8800.
            Assert.Matches(@"^http://\S+:8800$", utils.BuildPbxUrl(utils.GetPrivateIpAddress()));
        }
    }
}
