using System;

namespace ZenveVia.Common.Tools
{
    /// <summary>Runs programs for the library; handed in by its caller.</summary>
    public interface IProcessService
    {
        ProcessResult ExecuteHiddenApp(TimeSpan timeout, string filePath, string arguments, bool logOutput);
    }
}
