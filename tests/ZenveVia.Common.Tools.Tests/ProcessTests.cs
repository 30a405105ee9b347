/*
 * Runs /bin/sh scripts through the process helpers. ExeRunner.Run collects stdout and stderr lines
 * tagged by kind, and Start hands back a running process. ProcessExecuter returns output, kills a
 * process on timeout and logs launch errors through an ICustomLogger.
 * ProcessUtils.ExecuteHiddenApp returns a ProcessResult whose status, error lines, prefixed output
 * and size limit are checked. The tests need a Unix shell and, for the kill check, /proc.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using ZenveVia.Common.Tools.Logging;

namespace ZenveVia.Common.Tools.Tests
{
    public class ProcessTests
    {
        [Fact]
        public void ExeRunnerRunsAndStartsPrograms()
        {
            // The script exits with 3, yet Run must still succeed, with the stdout and stderr
            // lines kept apart by kind.
            var result = new ExeRunner().Run("/bin/sh", new[] { "-c", "echo out; echo err >&2; exit 3" }, TimeSpan.FromSeconds(30));

            Assert.True(result.IsSuccess);
            Assert.Contains(result.Value, e => e.Kind == ProcessOutputEntryKind.Output && e.Text == "out");
            Assert.Contains(result.Value, e => e.Kind == ProcessOutputEntryKind.Error && e.Text == "err");

            var missing = new ExeRunner().Run("/no/such/program", Array.Empty<string>(), TimeSpan.FromSeconds(30));

            Assert.True(missing.IsFailure);
            // A program that cannot be started gives a failure whose error list holds exactly one
            // entry, of kind Exception.
            Assert.Equal(ProcessOutputEntryKind.Exception, missing.Error.Single().Kind);

            using var started = new ExeRunner().Start("/bin/sh", new[] { "-c", "exit 7" }).Value;
            Assert.True(started.WaitForExit(30_000));
            Assert.Equal(7, started.ExitCode);
        }

        /// <summary>
        /// Keeps only error messages, so the test can check what SafeExecuteHiddenApp logged;
        /// Information messages are dropped.
        /// </summary>
        private sealed class RecordingLogger : ICustomLogger
        {
            public readonly List<string> Errors = new();

            public void Information(string message)
            {
            }

            public void Error(string message) => Errors.Add(message);

            public void Error(Exception exception, string message) => Errors.Add(message + ": " + exception.Message);
        }

        /// <summary>
        /// The script is wrapped in double quotes after -c so the shell receives it as one
        /// argument, which means a script here cannot contain double quotes itself.
        /// </summary>
        private static ProcessResult Shell(string script, double timeoutSeconds = 30) =>
            ProcessUtils.ExecuteHiddenApp(new ExecuteHiddenAppInfo("/bin/sh") { Arguments = $"-c \"{script}\"", Timeout = TimeSpan.FromSeconds(timeoutSeconds) });

        [Fact]
        public void ProcessExecuterReturnsOutputAndKillsOnTimeout()
        {
            var logger = new RecordingLogger();
            var executer = new ProcessExecuter(logger);

            Assert.True(executer.ExecuteHiddenApp(TimeSpan.FromSeconds(30), "/bin/sh", "-c \"echo hello\"", "/", out var output));
            Assert.Equal("hello" + Environment.NewLine, output);

            var pidFile = Path.GetTempFileName();
            // $$ is the shell's own pid, and exec replaces the shell with sleep under that pid, so
            // the file names the process that the 1-second timeout must kill.
            Assert.False(executer.ExecuteHiddenApp(TimeSpan.FromSeconds(1), "/bin/sh", $"-c \"echo $$ > {pidFile}; exec sleep 30\"", "/", out output));
            Assert.Equal("", output);
            var pid = File.ReadAllText(pidFile).Trim();
            // Gives the kill time to take effect before checking that /proc no longer has an entry
            // for the pid.
            Thread.Sleep(200);
            Assert.False(Directory.Exists("/proc/" + pid));

            // For a missing program, SafeExecuteHiddenApp returns false and logs an error starting
            // with "Error running" and the path, instead of throwing.
            Assert.False(executer.SafeExecuteHiddenApp(TimeSpan.FromSeconds(5), "/no/such/program", "", "/", out output));
            Assert.Contains(logger.Errors, e => e.StartsWith("Error running /no/such/program", StringComparison.Ordinal));
        }

        [Fact]
        public void ProcessResultStatusFollowsExitCodeAndCompletion()
        {
            // Exit code 0 maps to Success, 1 to Error, and 2 to Failure; a program that cannot be
            // launched is also a Failure.
            Assert.Equal(ProcessResultStatus.Success, Shell("exit 0").Status);
            Assert.Equal(ProcessResultStatus.Error, Shell("exit 1").Status);
            Assert.Equal(ProcessResultStatus.Failure, Shell("exit 2").Status);
            Assert.Equal(ProcessResultStatus.Failure, ProcessUtils.ExecuteHiddenApp(new ExecuteHiddenAppInfo("/no/such/program")).Status);
        }

        [Fact]
        public void TimedOutProcessIsKilledAndReportsItsErrorLines()
        {
            // One line is printed at once and an error line a second later, then the script hangs
            // until the 3-second timeout kills it, with both lines already captured.
            var result = Shell("echo started; sleep 1; echo oops >&2; exec sleep 30", 3);

            Assert.False(result.IsCompletedCorrectly);
            Assert.True(result.HadErrors);
            var nl = Environment.NewLine;
            // Lines appear in arrival order, stderr lines prefixed with "error> ", and the
            // result's ErrorMessage comes last.
            Assert.Equal("started" + nl + "error> oops" + nl + result.ErrorMessage + nl, result.ToAllOutputWithPrefix());
        }

        [Fact]
        public void OutputSizeLimitDropsLinesPastIt()
        {
            // The first line's five characters fit within the limit of 7, but the second would
            // take the total to at least 10, so it is dropped whole rather than cut.
            var result = ProcessUtils.ExecuteHiddenApp(new ExecuteHiddenAppInfo("/bin/sh") { Arguments = "-c \"echo 12345; echo 67890\"", OutputSizeLimit = 7 });

            Assert.Equal(new[] { "12345" }, result.Output.Entries.Select(e => e.Text));
        }
    }
}
