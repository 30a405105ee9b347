/*
 * Installs, configures, queries and controls Windows services, and returns
 * CSharpFunctionalExtensions results instead of throwing. Most operations that change a service
 * first try ServicesUtils. When that fails, they log the failure and fall back through
 * OnFailureCompensate to running sc.exe hidden via IProcessService, with arguments built from
 * quoted strings. Service controllers fetched inside an operation are disposed within it, while
 * controllers passed in by callers stay owned by them. The delayed-auto start mode is applied as
 * an automatic start type plus a separate delayed-autostart flag.
 */
using CSharpFunctionalExtensions;
using ZenveVia.Common.Tools.Logging;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Windows.Win32.System.Services;
using StartMode = ZenveVia.Common.Tools.IWinServiceService.StartMode;

namespace ZenveVia.Common.Tools
{
    public class WinServiceService : IWinServiceService
    {
        readonly IProcessService _processService;

        private readonly TimeSpan _serviceChangeTimeout;
        private const string ServiceControl = "sc.exe";

        /// <summary>
        /// Maps start modes to the keywords sc.exe expects after start=; a mode with no entry here
        /// throws KeyNotFoundException when the command-line fallbacks look it up.
        /// </summary>
        static readonly Dictionary<StartMode, string> StartModeValues = new()
        {
            { StartMode.Boot, "boot" },
            { StartMode.System, "system" },
            { StartMode.Auto, "auto" },
            { StartMode.Demand, "demand" },
            { StartMode.Disabled, "disabled" },
            { StartMode.DelayedAuto, "delayed-auto" },
        };

        //------------------------------------------------------------------------
        //  Ctor
        //------------------------------------------------------------------------
        public WinServiceService(IProcessService processService)
        {
            _processService = processService;
            // Three minutes per sc.exe run; the create fallback uses its own five-second limit
            // instead.
            _serviceChangeTimeout = TimeSpan.FromMinutes(3);
        }

        //------------------------------------------------------------------------
        //  ChangeServiceLogonAccount
        //------------------------------------------------------------------------
        public Result ChangeServiceLogonAccount(string serviceName, string username, string password)
        {
            using var scope = LogScope.Push();
            try
            {
                return ServicesUtils.GetService(serviceName)
                    .MapError($"Failed to check if service {serviceName} exists")
                    .OnFailureLog()
                    .Bind(serviceController =>
                    {
                        // The finally disposes the controller only after both the API attempt and
                        // the sc.exe fallback have run.
                        try
                        {
                            // Only the account and password change here; the NO_CHANGE values and
                            // the null path and display name leave the rest of the configuration
                            // as it is.
                            return ServicesUtils.ChangeServiceConfig(serviceController,
                                ENUM_SERVICE_TYPE.SERVICE_NO_CHANGE,
                                SERVICE_START_TYPE.SERVICE_NO_CHANGE,
                                SERVICE_ERROR.SERVICE_NO_CHANGE,
                                username, password, null, null
                            )
                            .OnFailureLog()
                            .OnFailureCompensate(() =>
                            {
                                return ChangeServiceLogonAccountCommandLine(serviceName, username, password);
                            });
                        }
                        finally { serviceController?.Dispose(); }
                    });
            }
            catch (Exception e)
            {
                // The exception is logged with its details, but the returned failure carries only
                // a generic message.
                Log.Warning(e, "Failed to change service logon account.");
                return Result.Fail("An error occurred while attempting to change the service config.");
            }

        }

        private Result ChangeServiceLogonAccountCommandLine(string serviceName, string username, string password)
        {
            // Double quotes in the name become single quotes, so the name cannot close its own
            // quoted argument.
            serviceName = serviceName.Replace('"', '\'');
            // For the service MySvc, user user and password p"w this yields: config "MySvc" obj=
            // "user" password= "p\"w".
            var parameters = new List<string>()
            {
                "config",
                $"\"{serviceName}\"",

                "obj=",
                $"\"{EscapeQuotedArgument(username)}\"",

                "password=",
                $"\"{EscapeQuotedArgument(password)}\"",
            };
            // Arguments are joined with single spaces, and each value carries its own quotes.
            var argumentsString = String.Join(" ", parameters);
            var processResult = _processService.ExecuteHiddenApp(_serviceChangeTimeout,
                ServiceControl, argumentsString, false);

            // Success means exit code 0; the failure text is the process's error message.
            return Result.Create(processResult.ExitCode == 0, processResult.ErrorMessage);
        }

        private static string EscapeQuotedArgument(string value)
        {
            // Null is returned as is and later interpolates as an empty quoted argument.
            if (value == null)
            {
                return value;
            }

            // Applies Windows command-line quoting: backslashes right before a quote are doubled
            // and the quote becomes \", so a\"b (a, backslash, quote, b) turns into a\\\"b, which
            // parses back to a\"b.
            var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled because the caller adds a closing quote after them:
            // dir\ becomes dir\\, which inside quotes reads back as dir\.
            return Regex.Replace(escaped, @"(\\+)$", "$1$1");
        }

        //------------------------------------------------------------------------
        //  CreateServiceController
        //------------------------------------------------------------------------
        public Result<ServiceController> CreateServiceController(string serviceName) =>
            Result.Try(() => new ServiceController(serviceName),
                        ResultExt.LogWarning(nameof(CreateServiceController)));

        //------------------------------------------------------------------------
        //  EnableService
        //------------------------------------------------------------------------
        public Result EnableService(string serviceName)
        {
            // The delayed-autostart flag is set only after the start type has become Automatic.
            return TryChangeStartMode(serviceName, ServiceStartMode.Automatic)
            .OnSuccess(() =>
            {
                return ServicesUtils.GetService(serviceName)
                .MapError($"Failed to check if service {serviceName} exists")
                .OnFailureLog()
                .Bind(serviceController =>
                {
                    // The using disposes the controller once all three attempts are done.
                    using (serviceController)
                    {
                        // Each fallback runs only if the previous attempt failed: controller
                        // first, then the service name, then sc.exe start= delayed-auto. The first
                        // success ends the chain.
                        return ServicesUtils.SetDelayedAutostart(serviceController, true)
                           .OnFailureLog()
                           .OnFailureCompensate(() =>
                           {
                               return ServicesUtils.SetDelayedAutostart(serviceName, true);
                           })
                           .OnFailureCompensate(() =>
                           {
                               return ChangeServiceStartModeCommandLine(serviceName, StartMode.DelayedAuto);
                           });
                    }
                });
            });
        }

        //------------------------------------------------------------------------
        //  TryChangeStartMode
        //------------------------------------------------------------------------
        public Result TryChangeStartMode(string serviceName, ServiceStartMode startMode)
        {
            return ServicesUtils.TryChangeStartMode(serviceName, startMode)
                .OnFailureCompensate(() =>
                {
                    // The cast keeps the numeric value, so this fallback relies on StartMode
                    // sharing ServiceStartMode's numbers, and the resulting mode must have an
                    // entry in StartModeValues.
                    return ChangeServiceStartModeCommandLine(serviceName, (StartMode)startMode);
                });
        }

        //------------------------------------------------------------------------
        //  IsDisabled
        //------------------------------------------------------------------------
        public Result<bool> IsDisabled(string serviceName)
        {
            // The created controller is disposed after TryCheckIfDisabled, and a failure to create
            // it passes through unchanged.
            return CreateServiceController(serviceName)
                .OnSuccess(serviceController =>
                {
                    using (serviceController)
                    {
                        return ServicesUtils.TryCheckIfDisabled(serviceController);
                    }
                });
        }

        //------------------------------------------------------------------------
        //  IsRunning
        //------------------------------------------------------------------------
        public Result<bool> IsRunning(string serviceName)
        {
            return ServicesUtils.TryGetService(serviceName)
                .MapError($"Failed to check if service {serviceName} is running.")
                .OnSuccess(maybe =>
                {
                    // A missing service counts as a failure here, whereas IsInstalled reports it
                    // as false; the trailing OnFailureLog logs both lookup errors and this case.
                    if (maybe.HasValue)
                    {
                        using (var serviceController = maybe.Value)
                        {
                            // Status is read before disposal, and only Running counts as true, so
                            // pending states such as StartPending give false.
                            return Result.Ok(serviceController.Status == ServiceControllerStatus.Running);
                        }
                    }
                    else
                    {
                        return Result.Fail<bool>($"Service {serviceName} does not exist.");
                    }
                })
                .OnFailureLog();
        }

        //------------------------------------------------------------------------
        //  IsInstalled
        //------------------------------------------------------------------------
        public Result<bool> IsInstalled(string serviceName)
        {
            return ServicesUtils.TryGetService(serviceName)
                .MapError($"Failed to check if service {serviceName} exists")
                .OnSuccess(maybe =>
                {
                    // Only existence matters, so a found controller is disposed at once; the
                    // result fails only when the lookup itself fails.
                    maybe.Execute(sc => sc.Dispose());
                    return maybe.HasValue;
                })
                .OnFailureLog();
        }

        //------------------------------------------------------------------------
        //  StartService
        //------------------------------------------------------------------------
        public Result StartService(ServiceController serviceController, TimeSpan timeout)
        {
            // The controller stays owned by the caller and is not disposed here.
            return ServicesUtils.TryStart(serviceController, timeout);
        }

        //------------------------------------------------------------------------
        //  StopService
        //------------------------------------------------------------------------
        public Result StopService(ServiceController serviceController, TimeSpan timeout)
        {
            return ServicesUtils.TryStop(serviceController, timeout);
        }

        public Result StopService(string serviceName, TimeSpan timeout)
        {
            // Unlike the overload above, this one creates its own controller and disposes it after
            // stopping; a creation failure is returned directly.
            Result<ServiceController> serviceControllerRes = CreateServiceController(serviceName);
            if (serviceControllerRes.IsFailure)
            {
                return serviceControllerRes;
            }

            using (var serviceController = serviceControllerRes.Value)
            {
                return ServicesUtils.TryStop(serviceController, timeout);
            }
        }

        //------------------------------------------------------------------------
        //  RestartService
        //------------------------------------------------------------------------
        public Result RestartService(ServiceController serviceController, TimeSpan timeout)
        {
            // Start runs only if stop succeeded, and each step gets the full timeout.
            return ServicesUtils.TryStop(serviceController, timeout)
                .OnSuccess(() => ServicesUtils.TryStart(serviceController, timeout));
        }

        //------------------------------------------------------------------------
        //  TryInstallService
        //------------------------------------------------------------------------
        public Result TryInstallService(string serviceName, string commandLine, string displayName, StartMode? startMode = StartMode.DelayedAuto)
        {
            // DelayedAuto and null both map to SERVICE_AUTO_START, and other modes are cast by
            // numeric value. For example, null gives an automatic service without the delayed
            // flag, while DelayedAuto gives an automatic one that EnableService then marks as
            // delayed.
            var start = startMode == StartMode.DelayedAuto ? SERVICE_START_TYPE.SERVICE_AUTO_START : (SERVICE_START_TYPE?)startMode ?? SERVICE_START_TYPE.SERVICE_AUTO_START;

            // A failure of either the creation or the later EnableService step triggers the sc.exe
            // create fallback.
            return ServicesUtils.CreateWindowsService(serviceName, displayName, commandLine, start)
                .OnSuccess(() => startMode == StartMode.DelayedAuto ? EnableService(serviceName) : Result.Ok())
                .OnFailureLog()
                .OnFailureCompensate(() =>
                {
                    return InstallServiceCommandLine(serviceName, commandLine, displayName, startMode);
                });
        }

        /// <summary>
        /// Передавая путь до бинарника кипа, нужно обрамить его кавычками, если там есть пробелы, иначе процесс будет запущен с ошибкой
        /// </summary>
        internal static string PrepareBinPathForService(string commandLine)
        {
            // Only a leading quote is checked: C:\Program Files\a.exe becomes "C:\Program
            // Files\a.exe", a value that already starts with a quote is kept, and null or
            // whitespace passes through.
            if (!String.IsNullOrWhiteSpace(commandLine) && !commandLine.StartsWith("\"", StringComparison.Ordinal))
            {
                commandLine = "\"" + commandLine + "\"";
            }

            return commandLine;
        }

        private Result InstallServiceCommandLine(string serviceName, string commandLine, string displayName, StartMode? startMode)
        {
            // The same quote replacement as in the other sc.exe fallbacks keeps the name a single
            // argument.
            serviceName = serviceName.Replace('"', '\'');
            commandLine = PrepareBinPathForService(commandLine);
            // Inner quotes are escaped so the quoted path stays inside one binpath= argument:
            // C:\Program Files\a.exe ends up as binpath= "\"C:\Program Files\a.exe\"".
            commandLine = commandLine.Replace("\"", "\\\"");

            var parameters = new List<string>()
            {
                "create",
                $"\"{serviceName}\"",

                "binpath=",
                $"\"{commandLine}\"",
            };

            if (!String.IsNullOrWhiteSpace(displayName))
            {
                // Quotes in the display name become single quotes, as for the service name.
                displayName = displayName.Replace('"', '\'');
                parameters.Add("displayname=");
                parameters.Add($"\"{displayName}\"");
            }

            // Without a start mode no start= is passed, which leaves the start type to sc.exe's
            // default; DelayedAuto is passed directly as delayed-auto.
            if (startMode.HasValue)
            {
                var start = StartModeValues[startMode.Value];
                parameters.Add("start=");
                parameters.Add($"\"{start}\"");
            }
            var argumentsString = String.Join(" ", parameters);

            // This run is limited to five seconds, and the failure text is the whole process
            // result rather than only its error message.
            var processResult = _processService.ExecuteHiddenApp(TimeSpan.FromSeconds(5),
                    ServiceControl, argumentsString, false);
            return Result.Create(processResult.ExitCode == 0, processResult.ToString());
        }

        public Result TryConfigService(string serviceName, string commandLine, string displayName, StartMode? startMode)
        {
            try
            {
                return ServicesUtils.GetService(serviceName)
                    .MapError($"Failed to check if service {serviceName} exists")
                    .OnFailureLog()
                    .Bind(serviceController =>
                    {
                        using (serviceController)
                        {
                            // Compares the current configuration with the requested one and
                            // changes only the fields that differ. A field left null or NO_CHANGE
                            // is not touched.
                            return ServicesUtils.QueryServiceConfig(serviceController)
                            .MapError($"Failed to query service config for service {serviceName}")
                            .Bind(serviceConfig =>
                            {
                                bool changed = false;

                                //  binary path name
                                {
                                    // The requested path is quoted first, so it is compared and
                                    // written in the same form the installer uses.
                                    commandLine = PrepareBinPathForService(commandLine);

                                    if (!String.IsNullOrWhiteSpace(commandLine) && serviceConfig.lpBinaryPathName != commandLine)
                                    {
                                        Serilog.Log.Debug(
                                            "Binary path name for service {serviceName} is {lpBinaryPathName} but should be {binaryPathName}",
                                            serviceName,
                                            serviceConfig.lpBinaryPathName,
                                            commandLine);
                                        changed = true;
                                    }
                                    else
                                    {
                                        // A null path is passed on to ChangeServiceConfig, where,
                                        // as in the Win32 call, null means leave the value
                                        // unchanged.
                                        commandLine = null;
                                    }
                                }

                                //  display name
                                if (!String.IsNullOrWhiteSpace(displayName) && serviceConfig.lpDisplayName != displayName)
                                {
                                    Serilog.Log.Debug(
                                        "Display name for service {serviceName} is {lpDisplayName} but should be {displayName}",
                                        serviceName,
                                        serviceConfig.lpDisplayName,
                                        displayName);
                                    changed = true;
                                }
                                else
                                {
                                    // Cleared for the same reason as the path.
                                    displayName = null;
                                }

                                //  start type
                                SERVICE_START_TYPE start;
                                // Compares the raw numbers of the two enums. DelayedAuto is
                                // written as Auto because the delayed part is a separate flag set
                                // below.
                                if (startMode.HasValue && (uint)serviceConfig.dwStartType != (uint)startMode)
                                {
                                    Serilog.Log.Debug(
                                        "Start type for service {serviceName} is {dwStartType} but should be {startMode}",
                                        serviceName,
                                        serviceConfig.dwStartType,
                                        startMode
                                    );
                                    start = (SERVICE_START_TYPE)(startMode == StartMode.DelayedAuto ? StartMode.Auto : startMode.Value);
                                    changed = true;
                                }
                                else
                                {
                                    start = SERVICE_START_TYPE.SERVICE_NO_CHANGE;
                                }

                                // Nothing differs, so the service is left untouched and reported
                                // as configured.
                                if (!changed)
                                {
                                    Serilog.Log.Debug("No changes are required for service {serviceName}", serviceName);
                                    return Result.Ok();
                                }

                                var rv = ServicesUtils.ChangeServiceConfig(serviceController, ENUM_SERVICE_TYPE.SERVICE_NO_CHANGE,
                                    start, SERVICE_ERROR.SERVICE_NO_CHANGE,
                                    null, null, commandLine, displayName);
                                // If the change call fails, the delayed flag is not attempted.
                                if (rv.IsFailure)
                                {
                                    return rv;
                                }

                                // The delayed flag matters only for automatic services, and only
                                // when the start type was changed here; it is set for DelayedAuto
                                // and cleared for Auto.
                                if (start != SERVICE_START_TYPE.SERVICE_AUTO_START)
                                {
                                    return Result.Ok();
                                }

                                return ServicesUtils.SetDelayedAutostart(serviceController, startMode == StartMode.DelayedAuto)
                                .OnFailureLog()
                                .OnFailureCompensate(() =>
                                {
                                    return ServicesUtils.SetDelayedAutostart(serviceName, startMode == StartMode.DelayedAuto);
                                })
                                .OnFailureCompensate(() =>
                                {
                                    // startMode is non-null here because a changed start type
                                    // requires a value.
                                    return ChangeServiceStartModeCommandLine(serviceName, startMode);
                                })
                                .MapError($"Failed to change service delayed auto start info for service {serviceName}");
                            });
                        }
                    });

            }
            catch (Exception e)
            {
                // Unlike ChangeServiceLogonAccount, the failure here carries the full exception
                // text.
                return Result.Fail($"Unexpected error in {nameof(TryConfigService)}: {e}");
            }
        }

        private Result ChangeServiceStartModeCommandLine(string serviceName, StartMode? startMode)
        {
            serviceName = serviceName.Replace('"', '\'');
            // A null mode falls back to delayed-auto, producing for example config "MySvc" start=
            // "delayed-auto".
            var start = StartModeValues[startMode ?? StartMode.DelayedAuto];

            var parameters = new List<string>()
            {
                "config",
                $"\"{serviceName}\"",

                "start=",
                $"\"{start}\"",
            };
            var argumentsString = String.Join(" ", parameters);
            var processResult = _processService.ExecuteHiddenApp(_serviceChangeTimeout,
                ServiceControl, argumentsString, false);

            return Result.Create(processResult.ExitCode == 0, processResult.ErrorMessage);
        }

        private Result ChangeDescriptionCommandLine(string serviceName, string description)
        {
            serviceName = serviceName.Replace('"', '\'');
            // description must not be null, since Replace is called on it directly.
            description = description.Replace('"', '\'');

            var parameters = new List<string>()
            {
                "description",
                $"\"{serviceName}\"",
                $"\"{description}\"",
            };
            var argumentsString = String.Join(" ", parameters);
            var processResult = _processService.ExecuteHiddenApp(_serviceChangeTimeout,
                ServiceControl, argumentsString, false);

            return Result.Create(processResult.ExitCode == 0, processResult.ErrorMessage);
        }

        private Result ChangeFailureCommandLine(string serviceName, int reset, string actions)
        {
            serviceName = serviceName.Replace('"', '\'');

            // reset is written unquoted as a number, and a null actions value becomes an empty
            // quoted argument.
            var parameters = new List<string>()
            {
                "failure",
                $"\"{serviceName}\"",

                "reset=",
                $"{reset}",

                "actions=",
                $"\"{actions?.Replace('"', '\'')}\"",
            };
            var argumentsString = String.Join(" ", parameters);
            var processResult = _processService.ExecuteHiddenApp(_serviceChangeTimeout,
                ServiceControl, argumentsString, false);

            // The failure text is the whole process result, as in the install fallback.
            return Result.Create(processResult.ExitCode == 0, processResult.ToString());
        }

        //------------------------------------------------------------------------
        //  TryUninstallService
        //------------------------------------------------------------------------
        public Result TryUninstallService(string serviceName, string logFilePath)
        {
            // The API uninstall is tried first, and sc.exe delete runs only if it fails.
            return ServicesUtils.TryUninstallService(serviceName, logFilePath)
                .OnFailureLog()
                .OnFailureCompensate(() =>
                {
                    return UninstallFromCommandLine(serviceName, logFilePath);
                });
        }

        private Result UninstallFromCommandLine(string serviceName, string logFilePath)
        {
            serviceName = serviceName.Replace('"', '\'');

            var parameters = new List<string>()
            {
                "delete",
                $"\"{serviceName}\"",
            };
            var argumentsString = String.Join(" ", parameters);
            var processResult = _processService.ExecuteHiddenApp(_serviceChangeTimeout, ServiceControl, argumentsString, false);

            // The sc.exe output is saved to logFilePath, and the outcome of writing it is
            // discarded, so it never changes the returned result.
            ResultExt.TryAction(() =>
            {
                File.WriteAllText(logFilePath, processResult.ToAllOutput());
            }, false, nameof(UninstallFromCommandLine));

            return Result.Create(processResult.ExitCode == 0, processResult.ToString());
        }

        public Result TryChangeDescription(string serviceName, string description)
        {
            return ServicesUtils.GetService(serviceName)
                .MapError($"Failed to check if service {serviceName} exists")
                .OnFailureLog()
                .Bind(serviceController =>
                {
                    using (serviceController)
                    {
                        // The controller is disposed after both the API attempt and the sc.exe
                        // description fallback.
                        return ServicesUtils.ChangeDescription(serviceController, description)
                            .OnFailureLog()
                            .OnFailureCompensate(() =>
                            {
                                return ChangeDescriptionCommandLine(serviceName, description);
                            });
                    }
                });
        }

        public Result TryChangeFailure(string serviceName, int reset, string actions)
        {
            // Works by service name alone, so no controller is opened; sc.exe failure is the
            // fallback.
            return ServicesUtils.ChangeFailureActions(serviceName, reset, actions)
                .OnFailureLog()
                .OnFailureCompensate(() =>
                {
                    return ChangeFailureCommandLine(serviceName, reset, actions);
                });
        }
    }
}
