/*
 * Runs programs without a window. ExecuteHiddenApp sends standard output and error into a
 * ProcessOutputBuilder and waits up to the timeout. It returns a failed ProcessResult when the
 * start throws or the timeout passes, and otherwise a completed one with the exit code.
 * StartHiddenApp only starts the program and hands back the Process, which the caller waits on and
 * disposes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace ZenveVia.Common.Tools
{
    public static class ProcessUtils
    {
        public static ProcessResult ExecuteHiddenApp(ExecuteHiddenAppInfo info)
        {
            var output = new ProcessOutputBuilder();
            var outputSize = 0;

            void Collect(ProcessOutputEntryKind kind, string line)
            {
                // With a limit of 10, lines of 6 and then 5 characters bring the total to 11, so
                // the second line is dropped; because the total only grows, every later line is
                // dropped too. A null marks the end of a stream and is skipped.
                if (line != null && (info.OutputSizeLimit <= 0 || Interlocked.Add(ref outputSize, line.Length) <= info.OutputSizeLimit))
                {
                    output.Add(kind, line);
                }
            }

            using var process = new Process { StartInfo = CreateHiddenStartInfo(info.FilePath, info.Arguments, null, info.ArgumentList) };
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.OutputDataReceived += (_, args) => Collect(ProcessOutputEntryKind.Output, args.Data);
            process.ErrorDataReceived += (_, args) => Collect(ProcessOutputEntryKind.Error, args.Data);

            try
            {
                // A missing file or any other start error becomes an Exception entry and a failed
                // result instead of propagating. Giving both Arguments and ArgumentList ends up
                // the same way, because Process.Start rejects that combination.
                process.Start();
            }
            catch (Exception e)
            {
                output.Add(ProcessOutputEntryKind.Exception, e.Message);
                return ProcessResult.CreateFailed($"Failed to start {info.FilePath}: {e.Message}", output);
            }

            // Reading must begin after Start; without it, a child that fills a pipe would block
            // and never exit.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            if (!process.WaitForExit(info.Timeout))
            {
                try
                {
                    // Kill(true) ends the whole process tree; a failure to kill is recorded, and
                    // the result is failed either way.
                    process.Kill(true);
                }
                catch (Exception e)
                {
                    output.Add(ProcessOutputEntryKind.Exception, e.Message);
                }

                return ProcessResult.CreateFailed($"{info.FilePath} did not exit within {info.Timeout} and was killed", output);
            }

            // waits for the redirected output to be read to its end
            process.WaitForExit();

            return ProcessResult.CreateCompleted(process.ExitCode, output);
        }

        public static Process StartHiddenApp(string filePath, string arguments, string workingDirectory)
        {
            return Process.Start(CreateHiddenStartInfo(filePath, arguments, workingDirectory));
        }

        public static Process StartHiddenApp(string filePath, IEnumerable<string> argumentList)
        {
            return Process.Start(CreateHiddenStartInfo(filePath, null, null, argumentList));
        }

        private static ProcessStartInfo CreateHiddenStartInfo(string filePath, string arguments, string workingDirectory,
            IEnumerable<string> argumentList = null)
        {
            var startInfo = new ProcessStartInfo(filePath, arguments ?? "")
            {
                WorkingDirectory = workingDirectory ?? "",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            foreach (var argument in argumentList ?? Array.Empty<string>())
            {
                startInfo.ArgumentList.Add(argument);
            }

            return startInfo;
        }
    }
}
