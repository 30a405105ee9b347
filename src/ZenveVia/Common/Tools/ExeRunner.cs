/*
 * Runs an executable with a hidden window through ProcessUtils. Run waits for it within a timeout
 * and returns its captured output entries, while Start launches it and hands back the Process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using CSharpFunctionalExtensions;

namespace ZenveVia.Common.Tools
{
    public class ExeRunner : IExeRunner
    {
        public Result<List<ProcessOutputEntry>, List<ProcessOutputEntry>> Run(string exePath, IEnumerable<string> parameters, TimeSpan timeout)
        {
            var execApp = ProcessUtils.ExecuteHiddenApp(new ExecuteHiddenAppInfo(exePath)
            {
                FilePath = exePath,
                ArgumentList = parameters,
                Timeout = timeout,
                OutputSizeLimit = 0
            });

            // Success and failure both carry the output entries, so callers see the output even
            // when the run did not complete correctly.
            if (execApp.IsCompletedCorrectly)
            {
                return Result.Ok<List<ProcessOutputEntry>, List<ProcessOutputEntry>>(execApp.Output.Entries);
            }
            else
            {
                return Result.Fail<List<ProcessOutputEntry>, List<ProcessOutputEntry>>(execApp.Output.Entries);
            }
        }

        public Result<Process> Start(string exePath, IEnumerable<string> parameters)
        {
            // Exceptions from starting the process become a failed Result instead of being thrown.
            return Result.Try(() =>
            {
                return ProcessUtils.StartHiddenApp(exePath, parameters);
            });
        }
    }
}
