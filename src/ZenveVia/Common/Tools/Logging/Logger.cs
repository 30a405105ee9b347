/*
 * Builds and installs the process-wide Serilog Log.Logger. The local configuration has a
 * daily-rolling text file, an optional console and an optional compact JSON file; the remote
 * configuration adds identity properties and up to two filtered Elasticsearch sinks.
 * ConfigureLocal stores the console flag and custom log path in static fields that later calls
 * fall back to, so ConfigureRemote only gets the console sink if ConfigureLocal ran first with it
 * enabled. Both Configure methods flush and close the previous logger before replacing it, and
 * per-event properties elasticMinimumLevel and elasticTelemetry steer which events reach each
 * Elasticsearch index.
 */
using Destructurama;

namespace ZenveVia.Common.Tools.Logging;

using System;
using System.IO;
using System.Management;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.Elasticsearch;
using Splat;

public static class Logger
{
    /// <summary>
    /// Number of rolled files kept per file sink; CustomLogger uses it too.
    /// </summary>
    public const int RetainedFileCountLimit = 5;

    public static readonly string DefaultElasticEndpointUrl = "https://logs.example:9243";

    /// <summary>
    /// Set only by ConfigureLocal. CreateLocalConfiguration reads it as the default console flag
    /// when supportConsole is null, including during ConfigureRemote.
    /// </summary>
    private static bool _supportConsole = false;

    /// <summary>
    /// Set only by ConfigureLocal; GetLogDirectory and CreateLocalConfiguration fall back to it
    /// whenever no custom log file is passed.
    /// </summary>
    private static string? _customLogFile = null;

    public static void ConfigureLocal(bool supportConsole, string version, string? customLogFile = null, bool? supportJson = null)
    {
        _supportConsole = supportConsole;
        _customLogFile = customLogFile;

        // Flushes pending events of the current logger, so nothing buffered is lost when
        // Log.Logger is replaced.
        Serilog.Log.CloseAndFlush();

        Log.Logger = CreateLocalConfiguration(version, _supportConsole, customLogFile: _customLogFile, supportJson: supportJson)
            .CreateLogger();
    }

    public static void ConfigureRemote(Mode environment, string uuid, string? customerId, string? customerName, string? shopName, string version, AgentType agentType, string elasticApiKey, string? telemetryElasticApiKey = null, bool? supportJson = null)
    {
        Serilog.Log.CloseAndFlush();

        // No custom log file is passed, so CreateLocalConfiguration falls back to the one stored
        // by ConfigureLocal.
        Log.Logger = CreateRemoteConfiguration(
                environment, 
                uuid, 
                customerId, 
                customerName, 
                shopName, 
                version, 
                agentType,
                DefaultElasticEndpointUrl,
                elasticApiKey, 
                supportConsole: _supportConsole, 
                supportJson: supportJson,
                telemetryElasticApiKey: telemetryElasticApiKey)
            .CreateLogger();
    }

    public static LoggerConfiguration CreateRemoteConfiguration(Mode environment, string uuid, string? customerId, string? customerName, string? shopName, string version, 
        AgentType agentType, string elasticEndpointUrl, string elasticApiKey, bool? supportConsole = null, Module? module = null, string? customLogFile = null, bool? supportJson = null, string? telemetryElasticApiKey = null)
    {
        // Starts from the full local configuration, so remote logging still writes the local file.
        // The added properties go on every event and into every sink, and Environment is
        // lowercased, so Mode.Production becomes production.
        var configuration = CreateLocalConfiguration(version, supportConsole, module, customLogFile, supportJson)
            .Enrich.WithProperty("Uuid", uuid)
            .Enrich.WithProperty("CustomerId", customerId)
            .Enrich.WithProperty("CustomerName", customerName)
            .Enrich.WithProperty("ShopName", shopName)
            .Enrich.WithProperty("Environment", environment.ToString().ToLowerInvariant())
            .Enrich.WithProperty("AgentType", agentType.ToString());

        // Error-index sink, skipped for an empty or whitespace key. The sub-logger admits
        // everything the parent passes (Debug and above), and PassesElasticFilter narrows that to
        // Error and above unless an event carries its own elasticMinimumLevel.
        if (!string.IsNullOrWhiteSpace(elasticApiKey))
        {
            configuration =
                configuration.WriteTo.Logger(lc => lc.MinimumLevel.Verbose()
                    .Filter.ByIncludingOnly(e => PassesElasticFilter(e, LogEventLevel.Error))
                    .WriteTo.Elasticsearch(CreateElasticSinkOptions(elasticEndpointUrl, elasticApiKey, "agent-errors")));
        }

        // Telemetry-index sink, added only with a non-blank telemetry key; it receives only events
        // flagged by PassesTelemetryFilter.
        if (!string.IsNullOrWhiteSpace(telemetryElasticApiKey))
        {
            configuration =
                configuration.WriteTo.Logger(lc => lc.MinimumLevel.Verbose()
                    .Filter.ByIncludingOnly(PassesTelemetryFilter)
                    .WriteTo.Elasticsearch(CreateElasticSinkOptions(elasticEndpointUrl, telemetryElasticApiKey!, "agent-telemetry")));
        }

        return configuration;
    }

    internal static ElasticsearchSinkOptions CreateElasticSinkOptions(string elasticEndpointUrl, string elasticApiKey, string index)
    {
        // IndexFormat is a fixed index name with no date pattern, no template is registered, and
        // documents are sent with the create operation. Requests authenticate with the API key,
        // and events the sink fails to send go to Serilog's SelfLog instead of raising.
        return new ElasticsearchSinkOptions(new Uri(elasticEndpointUrl))
        {
            AutoRegisterTemplate = false,
            IndexFormat = index,
            TypeName = null,
            BatchAction = ElasticOpType.Create,
            Connection = new Elasticsearch.Net.HttpConnection(),
            ModifyConnectionSettings = c => c.ApiKeyAuthentication(new Elasticsearch.Net.ApiKeyAuthenticationCredentials(elasticApiKey)),
            EmitEventFailure = EmitEventFailureHandling.WriteToSelfLog,
            InlineFields = true,
        };
    }

    internal static bool PassesTelemetryFilter(LogEvent logEvent)
    {
        // An event passes only when it is Information or higher and has an elasticTelemetry
        // property holding a bool. A Debug event with elasticTelemetry true still fails, as does
        // one whose property holds the string true.
        if (logEvent.Level >= LogEventLevel.Information &&
            logEvent.Properties.TryGetValue("elasticTelemetry", out var propertyValue) &&
            propertyValue is ScalarValue { Value: bool value })
        {
            return value;
        }

        return false; // Only enable ES log via telemetry property if it exists (and is true)
    }

    public static void ConfigureSquirrel()
    {
        // Registers a SquirrelLogger as Splat's ILogger constant, so Splat logging goes to the
        // separate Squirrel log file instead of the main Serilog logger.
        Locator.CurrentMutable.RegisterConstant(new SquirrelLogger(), typeof(Splat.ILogger));
    }

    public static string GetLogDirectory(string? customLogFile = null)
    {
        // Resolution order is the argument, then the path stored by ConfigureLocal, then the
        // program-data logs folder.
        customLogFile ??= _customLogFile;

        if (customLogFile == null)
        {
            return PathUtils.ToProgramDataPath("logs");
        }

        // With a custom log file, its containing folder is the log directory, which CustomLogger
        // also writes into.
        return Path.GetDirectoryName(customLogFile)!;
    }

    internal static bool PassesElasticFilter(LogEvent logEvent, LogEventLevel defaultMinimumLevel)
    {
        // Events carrying a ManagementException never reach the error index, whatever their level.
        if (logEvent.Exception is ManagementException)
        {
            return false;
        }

        var minLevel = defaultMinimumLevel;
        // A per-event elasticMinimumLevel property holding a LogEventLevel replaces the default
        // threshold. Example: a Warning event with elasticMinimumLevel Warning passes, while the
        // same event without the property fails against the default Error.
        if (logEvent.Properties.TryGetValue("elasticMinimumLevel", out var propertyValue) &&
            propertyValue is ScalarValue { Value: LogEventLevel level })
        {
            minLevel = level;
        }

        return logEvent.Level >= minLevel;
    }

    public static LoggerConfiguration CreateLocalConfiguration(string version, bool? supportConsole = null, Module? module = null, string? customLogFile = null, bool? supportJson = null)
    {
        var configuration = new LoggerConfiguration();
        // Debug is the global floor: Verbose events are dropped here before any sink, including
        // the Elasticsearch sub-loggers that set Verbose.
        configuration = configuration.MinimumLevel.Debug();

        // A null application name becomes empty, giving a file named just .log. Name Agent with
        // Module.OsPatching gives Agent.OsPatching.log and Agent.OsPatching.json.
        var fileName = (PathUtils.GetApplicationFileNameWithoutExtension() ?? "");
        if (module != null)
        {
            fileName += $".{module}";
        }
        var fileNameJson = fileName + ".json";
        fileName += ".log";

        // OsPatching files may grow to 50 MiB and all others to 10 MiB; the same cap applies to
        // the JSON file.
        var fileSizeLimitBytes = (module is Module.OsPatching) ? 50 * 1024 *1024 : 10 * 1024 * 1024;

        customLogFile ??= _customLogFile;
        // A custom log file is used as the exact text log path; otherwise the name built above
        // goes into the program-data logs folder.
        var logFilePath = customLogFile ?? Path.Combine(GetLogDirectory(customLogFile), fileName);

        // UsingAttributes applies Destructurama attribute rules when objects are logged.
        // FromLogContext brings in the LogStack property pushed by LogScope, which the template
        // prints before the message.
        configuration = configuration
            .Destructure.UsingAttributes()
            .Enrich.WithProperty("Version", version)
            .Enrich.FromLogContext()
            .WriteTo.File(logFilePath, restrictedToMinimumLevel: LogEventLevel.Debug, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] v{Version} {LogStack}{Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: fileSizeLimitBytes, shared: true, rollingInterval: RollingInterval.Day, retainedFileCountLimit: RetainedFileCountLimit);

        // An explicit supportConsole argument wins; null falls back to the stored flag.
        if (supportConsole ?? _supportConsole)
        {
            configuration = configuration.WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss.fff} {Level:u3}] {LogStack}{Message:lj}{NewLine}{Exception}");
        }

        // The JSON file sits next to the text log even when a custom file path was given, and it
        // uses the same size cap and retention.
        if (supportJson == true)
        {
            var jsonLogFilePath = Path.Combine(GetLogDirectory(customLogFile), fileNameJson);
            configuration = configuration.WriteTo.File(
                new Serilog.Formatting.Compact.CompactJsonFormatter(), 
                jsonLogFilePath,
                restrictedToMinimumLevel: LogEventLevel.Debug,
                fileSizeLimitBytes: fileSizeLimitBytes, 
                shared: true, 
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: RetainedFileCountLimit);
        }
        return configuration;
    }

    /// <summary>
    /// Its lowercased name becomes the Environment property on remote events.
    /// </summary>
    public enum Mode
    {
        Staging = 0,
        Production = 1,
    }

    /// <summary>
    /// Selects a separate log file name and, for OsPatching, the larger size cap.
    /// </summary>
    public enum Module
    {
        OsPatching = 0,
        IntegrationTestingTool = 1,
    }
}
