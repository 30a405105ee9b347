/*
 * Interface to run an executable within a timeout, with output entries on success and failure
 * alike, or only start it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using CSharpFunctionalExtensions;

namespace ZenveVia.Common.Tools
{
    public interface IExeRunner
    {
        Result<List<ProcessOutputEntry>, List<ProcessOutputEntry>> Run(string exePath, IEnumerable<string> parameters, TimeSpan timeout);

        Result<Process> Start(string exePath, IEnumerable<string> parameters);
    }
}
