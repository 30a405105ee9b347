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
            var args = string.Join(" ", parameters);
            var execApp = ProcessUtils.ExecuteHiddenApp(new ExecuteHiddenAppInfo(exePath)
            {
                FilePath = exePath,
                Arguments = args,
                Timeout = timeout,
                OutputSizeLimit = 0
            });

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
            return Result.Try(() =>
            {
                var args = string.Join(" ", parameters);
                return ProcessUtils.StartHiddenApp(exePath, args, null);
            });
        }
    }
}
