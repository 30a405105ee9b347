/*
 * Tests the Logger configurations and logger classes by writing through them and reading what
 * lands in files or in an ElasticsearchServer on loopback. Local logs go to a fresh temporary
 * folder for each test. The remote tests check which events reach the agent-errors and
 * agent-telemetry indexes, and with which fields. Each test flushes or disposes its logger before
 * reading, so buffered events are written first.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using ElasticsearchStub;
using Serilog;
using Serilog.Events;
using Splat;
using Xunit;
using ZenveVia.Common.Tools.Logging;

namespace ZenveVia.Common.Tools.Tests
{
    // The tests share Serilog's static Log and the Logger's settings: one collection, not at once.
    [Collection("Log")]
    public class LoggingTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own newly created folder
        /// under the temp directory; the folder is not deleted here.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("logs").FullName;

        /// <summary>
        /// Runs after each test and closes the static Log, releasing its files before the next test
        /// configures it again.
        /// </summary>
        public void Dispose()
        {
            Log.CloseAndFlush();
        }

        private string LogFile => Path.Combine(_dir, "agent.log");

        /// <summary>
        /// Single throws unless exactly one file matches; the sharing flags let it open a file that
        /// a logger still holds open.
        /// </summary>
        private string Read(string pattern)
        {
            var file = Directory.GetFiles(_dir, pattern).Single();
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new StreamReader(stream).ReadToEnd();
        }

        [Fact]
        public void LocalLogFileHoldsVersionAndScopes()
        {
            Logger.ConfigureLocal(false, "9.8.7", LogFile, supportJson: true);

            using (LogScope.Push("Outer"))
            using (LogScope.Push("Inner"))
            {
                Log.Information("scoped message");
            }

            Log.Information("after the scopes");
            Log.CloseAndFlush();

            var text = Read("agent*.log");
            // The version and then each open scope, outer first and each followed by a colon,
            // prefix the message; once both usings end, only the version remains.
            Assert.Contains("v9.8.7 Outer: Inner: scoped message", text);
            Assert.Contains("v9.8.7 after the scopes", text);
            Assert.Contains("scoped message", Read("*.json"));
        }

        [Fact]
        public void ModuleNamesTheLogFileInTheDefaultDirectory()
        {
            Logger.ConfigureLocal(false, "1.0.0");
            // A logger built with a module writes its own file, named after the application plus
            // .OsPatching, in the default log directory rather than at a given path.
            var logger = Logger.CreateLocalConfiguration("1.0.0", module: Logger.Module.OsPatching).CreateLogger();
            logger.Information("patching");
            logger.Dispose();

            var directory = Logger.GetLogDirectory();
            var app = PathUtils.GetApplicationFileNameWithoutExtension();
            // the file is left in place: test runs at once on this machine share it
            Assert.Equal(PathUtils.ToProgramDataPath("logs"), directory);
            Assert.NotEmpty(Directory.GetFiles(directory, app + ".OsPatching*.log"));
        }

        /// <summary>
        /// Staging mode, the ids and AgentWindows come back as the Environment, Uuid, CustomerId
        /// and AgentType fields checked below.
        /// </summary>
        private LoggerConfiguration Remote(ElasticsearchServer server, string apiKey, string telemetryApiKey) =>
            Logger.CreateRemoteConfiguration(Logger.Mode.Staging, "uuid-1", "customer-1", "Customer", "Shop", "2.0.0",
                AgentType.AgentWindows, server.Url, apiKey, customLogFile: LogFile, telemetryElasticApiKey: telemetryApiKey);

        [Fact]
        public void RemoteLoggingSendsErrorsAndTelemetryToTheirIndexes()
        {
            using var server = new ElasticsearchServer();
            // The logger is disposed before the asserts, so its Elasticsearch output has been sent
            // when the documents are read.
            using (var logger = Remote(server, "api-key", "telemetry-key").CreateLogger())
            {
                logger.Error("an error");
                // Plain Information is not expected in agent-errors, but inside
                // SetMinimumLevel(Information) it is.
                logger.Information("plain information");
                using (LogElastic.SetMinimumLevel(LogEventLevel.Information))
                {
                    logger.Information("scoped information");
                }

                logger.Elastic("elastic error");
                // Elastic sends to agent-errors even at Warning and keeps that level, as errors[3]
                // checks.
                logger.Elastic(LogEventLevel.Warning, "elastic warning");
                using (LogElastic.Telemetry())
                {
                    logger.Information("telemetry information");
                }

                // ManagementException cannot be constructed off Windows; the filter only looks at its type
                logger.Error((Exception)RuntimeHelpers.GetUninitializedObject(typeof(ManagementException)), "wmi error");
            }

            var errors = server.Documents("agent-errors");
            Assert.Equal(new[] { "an error", "scoped information", "elastic error", "elastic warning" },
                errors.Select(d => (string)d["message"]));
            Assert.Equal("Warning", (string)errors[3]["level"]);
            var error = errors[0];
            Assert.Equal("uuid-1", (string)error["Uuid"]);
            Assert.Equal("customer-1", (string)error["CustomerId"]);
            Assert.Equal("staging", (string)error["Environment"]);
            Assert.Equal("AgentWindows", (string)error["AgentType"]);
            Assert.Equal(new[] { "telemetry information" }, server.Documents("agent-telemetry").Select(d => (string)d["message"]));
        }

        [Fact]
        public void RemoteLoggingSendsNothingWithoutItsKey()
        {
            using var server = new ElasticsearchServer();
            // With an empty API key and no telemetry key, no document reaches any index, neither
            // errors nor telemetry.
            using (var logger = Remote(server, "", null).CreateLogger())
            {
                logger.Error("an error");
                using (LogElastic.Telemetry())
                {
                    logger.Information("telemetry information");
                }
            }

            Assert.Equal(0, server.DocumentCount);
        }

        [Fact]
        public void SimpleLoggersWriteLevelsAndMaskSecrets()
        {
            // secret-token has 12 characters; keeping 4 gives secr followed by 8 asterisks in the
            // file.
            new SimpleCustomLogger(Path.Combine(_dir, "custom.log")).Mask("secret-token", 4).Information("token secret-token");
            var simple = new SimpleLogger(Path.Combine(_dir, "simple.log"));
            simple.Information("started");
            simple.Error(new InvalidOperationException("bad state"), "failed");

            var custom = Read("custom.log");
            Assert.Contains("[INF]", custom);
            Assert.Contains("token secr********", custom);
            Assert.DoesNotContain("secret-token", custom);
            Assert.Contains("[Info] started", Read("simple.log"));
            // The error line is followed by a CRLF and then the exception's type and message,
            // whatever the platform.
            Assert.Contains("[Error] failed\r\nSystem.InvalidOperationException: bad state", Read("simple.log"));
        }

        [Fact]
        public void SquirrelLoggerWritesItsOwnFileAboveItsLevel()
        {
            Logger.ConfigureLocal(false, "1.0.0", LogFile);
            Logger.ConfigureSquirrel();
            // ConfigureSquirrel registers a CustomLogger as Splat's logger in Locator; a Level of
            // Warn makes it drop the Info message.
            var squirrel = (CustomLogger)Locator.Current.GetService<Splat.ILogger>();
            squirrel.Level = Splat.LogLevel.Warn;

            squirrel.Write("dropped info", Splat.LogLevel.Info);
            squirrel.Write("kept warning", Splat.LogLevel.Warn);
            squirrel.Write(new InvalidOperationException("bad update"), "update failed", typeof(LoggingTests), Splat.LogLevel.Error);

            // The Squirrel file sits in the test folder, next to the file given to ConfigureLocal,
            // and is named after the application plus .Squirrel.
            var text = Read(PathUtils.GetApplicationFileNameWithoutExtension() + ".Squirrel*.log");
            Assert.DoesNotContain("dropped info", text);
            Assert.Contains("[Warning] kept warning", text);
            Assert.Contains("[Error] update failed", text);
            Assert.Contains("System.InvalidOperationException: bad update", text);
        }

        [Fact]
        public void SerilogCustomLoggerForwardsToLog()
        {
            Logger.ConfigureLocal(false, "1.0.0", LogFile);
            // SerilogCustomLogger writes through the static Log, so the message carries the local
            // file's level tag and version prefix.
            new SerilogCustomLogger().Error(new InvalidOperationException("bad state"), "forwarded error");
            Log.CloseAndFlush();

            var text = Read("agent*.log");
            Assert.Contains("[ERR] v1.0.0 forwarded error", text);
            Assert.Contains("System.InvalidOperationException: bad state", text);
        }
    }
}
