/*
 * Sets up file logging in the folder named by the first argument, or example-logs under the
 * current directory. Inside an Example log scope, it runs uname -s and prints each output line
 * with its kind. It then takes an example service through install, manual start, failure actions
 * and uninstall, printing whether each call succeeded, and finally lists the folder's files.
 * ProcessService runs each program it is given through ProcessUtils and logs the trimmed output.
 */
using System;
using System.IO;
using System.ServiceProcess;
using Serilog;
using ZenveVia.Common.Tools;
using ZenveVia.Common.Tools.Logging;

// Usage: dotnet run --project examples/Example -- <log folder>   (with stubs/ first on PATH)
var logFolder = Path.GetFullPath(args.Length > 0 ? args[0] : "example-logs");
Logger.ConfigureLocal(supportConsole: false, version: "1.0.0", customLogFile: Path.Combine(logFolder, "example.log"));

using (LogScope.Push("Example"))
{
    var run = new ExeRunner().Run("uname", new[] { "-s" }, TimeSpan.FromSeconds(10));
    // Success and failure both carry the entry list, so the output is printed either way.
    foreach (var entry in run.IsSuccess ? run.Value : run.Error)
    {
        Console.WriteLine($"{entry.Kind}: {entry.Text}");
    }

    var services = new WinServiceService(new ProcessService());
    Console.WriteLine("install: " + services.TryInstallService("example-svc", "/opt/example app/agent.exe", "Example Agent").IsSuccess);
    Console.WriteLine("manual start: " + services.TryChangeStartMode("example-svc", ServiceStartMode.Manual).IsSuccess);
    Console.WriteLine("failure actions: " + services.TryChangeFailure("example-svc", 86400, "restart/60000/none/0").IsSuccess);
    Console.WriteLine("uninstall: " + services.TryUninstallService("example-svc", Path.Combine(logFolder, "uninstall.log")).IsSuccess);
    Console.WriteLine("installed: " + services.IsInstalled("example-svc"));
}

// Closes Serilog's static logger so buffered events reach the folder before it is listed.
Log.CloseAndFlush();
Console.WriteLine("log files: " + string.Join(", ", Directory.GetFiles(logFolder)));

class ProcessService : IProcessService
{
    public ProcessResult ExecuteHiddenApp(TimeSpan timeout, string filePath, string arguments, bool logOutput)
    {
        var result = ProcessUtils.ExecuteHiddenApp(new ExecuteHiddenAppInfo(filePath) { Arguments = arguments, Timeout = timeout });
        Log.Information("{file} {arguments}: {output}", filePath, arguments, result.ToAllOutput().Trim());
        return result;
    }
}
