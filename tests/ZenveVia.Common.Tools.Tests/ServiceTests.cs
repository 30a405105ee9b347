/*
 * Drives WinServiceService's install, configure and uninstall methods against a stub sc.exe. The
 * constructor puts a stubs folder first on PATH and sets SC_STUB_DIR to a fresh temporary folder,
 * where each installed service is kept as a file named after it, holding the settings it was
 * given. Commands run through ProcessService, which calls ProcessUtils.ExecuteHiddenApp. Further
 * tests check bin path quoting and failure-action parsing. They also check that queries needing
 * the Windows service manager return failures.
 */
using System;
using System.IO;
using System.ServiceProcess;
using Windows.Win32.System.Services;
using Xunit;

namespace ZenveVia.Common.Tools.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own empty stub
        /// folder.
        /// </summary>
        private readonly string _scDir = Directory.CreateTempSubdirectory("sc-stub").FullName;
        private readonly WinServiceService _services = new(new ProcessService());

        public ServiceTests()
        {
            // The stubs folder is resolved five levels above the build output directory.
            var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
            var path = Environment.GetEnvironmentVariable("PATH");
            // PATH is process-wide and this constructor runs for every test, so the stubs folder
            // is prepended only when it is not already first.
            if (!path.StartsWith(stubs, StringComparison.Ordinal))
            {
                Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
            }

            Environment.SetEnvironmentVariable("SC_STUB_DIR", _scDir);
        }

        private sealed class ProcessService : IProcessService
        {
            public ProcessResult ExecuteHiddenApp(TimeSpan timeout, string filePath, string arguments, bool logOutput) =>
                ProcessUtils.ExecuteHiddenApp(new ExecuteHiddenAppInfo(filePath) { Arguments = arguments, Timeout = timeout });
        }

        private string Stored(string name) => File.ReadAllText(Path.Combine(_scDir, name));

        [Fact]
        public void ServiceIsInstalledConfiguredAndUninstalledThroughScExe()
        {
            // The path contains a space, so the install has to quote it for sc.exe.
            var install = _services.TryInstallService("agent-svc", "/opt/my agent/agent.exe", "My Agent");

            Assert.True(install.IsSuccess, install.IsFailure ? install.Error : "");
            // The stored file shows the arguments as the stub received them: a quoted binpath, the
            // display name, and delayed-auto as the start mode for a new install.
            Assert.Contains("binpath= \"/opt/my agent/agent.exe\"\n", Stored("agent-svc"));
            Assert.Contains("displayname= My Agent\n", Stored("agent-svc"));
            Assert.Contains("start= delayed-auto\n", Stored("agent-svc"));

            // ServiceStartMode.Manual is passed to sc as "demand".
            Assert.True(_services.TryChangeStartMode("agent-svc", ServiceStartMode.Manual).IsSuccess);
            Assert.Contains("start= demand\n", Stored("agent-svc"));

            // The reset period of 86400 seconds and the actions string reach sc unchanged.
            Assert.True(_services.TryChangeFailure("agent-svc", 86400, "restart/60000/restart/60000/none/0").IsSuccess);
            Assert.Contains("reset= 86400\nactions= restart/60000/restart/60000/none/0\n", Stored("agent-svc"));

            var logFile = Path.Combine(_scDir, "uninstall.log");
            Assert.True(_services.TryUninstallService("agent-svc", logFile).IsSuccess);
            Assert.False(File.Exists(Path.Combine(_scDir, "agent-svc")));
            // The uninstall writes sc's output to the given log file, and the service's stored
            // file is gone.
            Assert.Contains("[SC] DeleteService SUCCESS", File.ReadAllText(logFile));
        }

        [Fact]
        public void UninstallingAServiceThatWasNeverInstalledFails()
        {
            var result = _services.TryUninstallService("never-installed", Path.Combine(_scDir, "uninstall.log"));

            Assert.True(result.IsFailure);
            // 1060 is the Windows error code for a service that does not exist, and it is carried
            // into the failure text.
            Assert.Contains("1060", result.Error);
        }

        [Fact]
        public void BinPathIsQuotedOnce()
        {
            Assert.Equal("\"C:\\My App\\a.exe\"", WinServiceService.PrepareBinPathForService("C:\\My App\\a.exe"));
            // A path that already starts with a quote is left as it is, so arguments after it stay
            // outside the quotes.
            Assert.Equal("\"C:\\a.exe\" -nscm", WinServiceService.PrepareBinPathForService("\"C:\\a.exe\" -nscm"));
        }

        [Fact]
        public void FailureActionsParseInPairsOrNotAtAll()
        {
            // The text is read as slash-separated pairs of an action name and a delay in
            // milliseconds; here three pairs give three actions.
            var actions = ServicesUtils.ParseFailureActions("restart/60000/reboot/120000/none/0");
            Assert.Equal(new[] { SC_ACTION_TYPE.SC_ACTION_RESTART, SC_ACTION_TYPE.SC_ACTION_REBOOT, SC_ACTION_TYPE.SC_ACTION_NONE }, Array.ConvertAll(actions, a => a.Type));
            Assert.Equal(new[] { 60000u, 120000u, 0u }, Array.ConvertAll(actions, a => a.Delay));

            // A dangling action without a delay, or an unknown action name, yields an empty array
            // rather than the pairs before it.
            Assert.Empty(ServicesUtils.ParseFailureActions("restart/60000/restart"));
            Assert.Empty(ServicesUtils.ParseFailureActions("restart/60000/explode/1/none/0"));
        }

        [Fact]
        public void ServiceQueriesFailWithoutWindowsServiceManager()
        {
            // Without the Windows service manager, each query and stop returns a failure instead
            // of throwing.
            Assert.True(_services.IsInstalled("agent-svc").IsFailure);
            Assert.True(_services.IsRunning("agent-svc").IsFailure);
            Assert.True(_services.IsDisabled("agent-svc").IsFailure);
            Assert.True(_services.StopService("agent-svc", TimeSpan.FromSeconds(1)).IsFailure);
        }
    }
}
