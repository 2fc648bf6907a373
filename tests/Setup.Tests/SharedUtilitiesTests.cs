/*
 * Tests SharedUtilities against real system paths: reading and writing the settings file, creating
 * systemd unit files, restarting the relay daemon and the error texts of CopyFile. The restart
 * test reuses the InstallerTests helpers and swaps the global Serilog logger for a sink that
 * counts errors.
 */
using System.IO;
using System.Threading.Tasks;
using RelayServices.Utilities;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Setup.Tests
{
    public class SharedUtilitiesTests
    {
        private readonly SharedUtilities utils = new SharedUtilities();

        /// <summary>
        /// Counts only Error-level events; Fatal and lower levels are ignored.
        /// </summary>
        private class ErrorCount : ILogEventSink
        {
            public int Errors;

            public void Emit(LogEvent logEvent)
            {
                if (logEvent.Level == LogEventLevel.Error)
                    Errors++;
            }
        }

        [Fact]
        public void AppSettingsReadNothingWhenMissingAndRewriteLegacyDebugFlag()
        {
            // The folder must exist because File.Delete throws when the directory is missing,
            // though not when only the file is.
            utils.CreateDirectory(SharedUtilities.LINUX_RELAY_ROOT_PATH, out string error);
            File.Delete(SharedUtilities.LINUX_CONFIG_PATH);
            Assert.Equal("", utils.ReadAppSettings(out error));
            Assert.Equal("File /opt/lanvolix/relay/appsettings.json not found.", error);

            // The expected read-back shows the legacy "Debug" key replaced by TcxEventsEnable
            // "true" and TcxAllEvents "False", whatever the written value was.
            Assert.True(utils.WriteAppSettings("{\"AppSettings\": {\"Debug\": \"false\"}}", out error));
            Assert.Equal("{\"AppSettings\": {\"TcxEventsEnable\": \"true\",\"TcxAllEvents\": \"False\"}}", utils.ReadAppSettings(out error));
        }

        [Fact]
        public void DaemonServiceFilesStartRelayAndProxy()
        {
            Assert.True(utils.CreateRelayDaemonServiceFile(out string error));
            Assert.Contains("ExecStart=/opt/lanvolix/relay/RelayServicesHost", File.ReadAllText("/etc/systemd/system/lanvolix_relay.service"));

            Assert.True(utils.CreateProxyDaemonServiceFile(out error));
            Assert.Contains(" /opt/lanvolix/relay/3cx-proxy-arg.py 8801 5432", File.ReadAllText("/etc/systemd/system/lanvolix_proxy.service"));
            // Disables and deletes the proxy unit so no extra service stays installed after the
            // test.
            utils.BashCmd("sudo systemctl disable lanvolix_proxy.service; sudo rm /etc/systemd/system/lanvolix_proxy.service");
        }

        [Fact]
        public async Task LinuxDaemonRestartRunsRelayAnew()
        {
            await InstallerTests.InstallNewRelay();
            int oldProcessId = InstallerTests.RelayProcessId();
            ErrorCount log = new ErrorCount();
            // This replaces the process-wide logger, so errors logged during the restart are
            // counted. It stays in place after the test ends.
            Log.Logger = new LoggerConfiguration().WriteTo.Sink(log).CreateLogger();

            Assert.True(utils.LinuxDaemonRestart(0));
            Assert.Equal(0, log.Errors);
            Assert.True(utils.IsDaemonRunning());
            Assert.NotEqual(oldProcessId, InstallerTests.RelayProcessId());
        }

        [Fact]
        public void CopyFileReportsMissingSourceAndFolder()
        {
            Assert.False(utils.CopyFile("/nonexistent/appsettings.json", "/tmp/appsettings.json", out string error));
            Assert.Equal("File /nonexistent/appsettings.json not found.", error);

            // The source exists here, so the error names the destination's missing parent folder.
            Assert.False(utils.CopyFile("/etc/hostname", "/nonexistent/hostname", out error));
            Assert.Equal("Directory /nonexistent not found.", error);
        }
    }
}
