/*
 * Manages Windows services for the rest of the program: it finds them, starts and stops them,
 * creates and deletes them, and reads or changes their start mode, delayed autostart, failure
 * actions and description. Name lookups all go through TryGetService, which scans the installed
 * services and keeps one matching ServiceController; GetService wraps that so a success always
 * carries a controller the caller must dispose. Start and stop poll the service through
 * WaitForStates until it reaches a wanted state or runs out of time. Configuration changes either
 * use ServiceController members or call the Service Control Manager through generated PInvoke
 * functions, with unmanaged buffers allocated before each call and freed after it. Most errors
 * become failed Result values logged through Serilog's static Log instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

using CSharpFunctionalExtensions;

using Microsoft.Win32;

using Serilog;
using Serilog.Events;

using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Services;

namespace ZenveVia.Common.Tools
{
    public static class ServicesUtils
    {
        /// <summary>
        /// Maps the managed start mode enum to the native start type that ChangeServiceConfig
        /// expects. It covers all five ServiceStartMode values, so TryChangeStartMode can index it
        /// directly.
        /// </summary>
        internal static readonly Dictionary<ServiceStartMode, SERVICE_START_TYPE> StartModeMapping = new()
        {
            { ServiceStartMode.Automatic, SERVICE_START_TYPE.SERVICE_AUTO_START },
            { ServiceStartMode.Manual, SERVICE_START_TYPE.SERVICE_DEMAND_START },
            { ServiceStartMode.Disabled, SERVICE_START_TYPE.SERVICE_DISABLED },
            { ServiceStartMode.Boot, SERVICE_START_TYPE.SERVICE_BOOT_START },
            { ServiceStartMode.System, SERVICE_START_TYPE.SERVICE_SYSTEM_START }
        };

        //
        // Binary constants pinvoke.net and internet say exist
        // @see https://pinvoke.net/default.aspx/advapi32.OpenSCManager
        // 
        private const uint SC_MANAGER_CREATE_SERVICE = 0x00000002;
        // ReSharper disable once InconsistentNaming
        private const uint SERVICE_ALL_ACCESS = 0xF01FF;
        /// <summary>
        /// This Win32 error is expected after the first, buffer-less call of each two-call query
        /// below, because that call only asks for the required size.
        /// </summary>
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        /// <summary>
        /// Uninstall uses this as the time to wait for a stop before it deletes the service.
        /// </summary>
        private static readonly TimeSpan _defaultServiceTimeout = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Maps the action names used by ParseFailureActions to native failure action types. Keys
        /// use the default case-sensitive comparer, so "Restart" or any unknown word makes the
        /// lookup throw. An empty name means no action.
        /// </summary>
        private static readonly ReadOnlyDictionary<string, SC_ACTION_TYPE> _actionLookupTable = new(new Dictionary<string, SC_ACTION_TYPE>
        {
            { "", SC_ACTION_TYPE.SC_ACTION_NONE },
            { "none", SC_ACTION_TYPE.SC_ACTION_NONE },
            { "reboot", SC_ACTION_TYPE.SC_ACTION_REBOOT },
            { "restart", SC_ACTION_TYPE.SC_ACTION_RESTART },
            { "run", SC_ACTION_TYPE.SC_ACTION_RUN_COMMAND }
        });

        /// <summary>
        /// Walks every controller returned by GetServices and keeps the first one whose name
        /// matches case-insensitively. Every other controller is disposed, so the caller only owns
        /// the returned one. None means no match, not an error. A failure carries only the
        /// exception message, for example when GetServices itself throws.
        /// </summary>
        public static Result<Maybe<ServiceController>> TryGetService(string serviceName)
        {
            Maybe<ServiceController> sc = Maybe<ServiceController>.None;

            try
            {
                foreach (ServiceController service in ServiceController.GetServices())
                {
                    // The HasNoValue test makes the first match win. Any later controller, even a
                    // second name match, goes to Dispose.
                    if (sc.HasNoValue && service.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase))
                    {
                        sc = service;
                    }
                    else
                    {
                        service.Dispose();
                    }
                }

                return Result.Ok(sc);
            }
            catch (Exception e)
            {
                return Result.Fail<Maybe<ServiceController>>(e.Message);
            }
        }

        /// <summary>
        /// Refresh makes the controller re-read its property values, so StartType reflects the
        /// current configuration and not whatever was read earlier. Failures are logged with the
        /// service name and returned as a failed Result.
        /// </summary>
        public static Result<bool> TryCheckIfDisabled(this ServiceController sc)
        {
            try
            {
                sc.Refresh();

                return Result.Ok(sc.StartType == ServiceStartMode.Disabled);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while checking {serviceName} service status", sc.ServiceName);

                return Result.Fail<bool>(e.Message);
            }
        }

        public static Result<bool> TryCheckIfExists(string serviceName)
        {
            try
            {
                // Only reports whether a case-insensitive name match exists. No controller is
                // returned.
                return Result.Ok(ServiceController.GetServices().Any(sc => string.Equals(sc.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase)));
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while checking if {serviceName} exists", serviceName);

                return Result.Fail<bool>(e.Message);
            }
        }

        /// <summary>
        /// Reads Status without calling Refresh first. This method never returns a failed Result;
        /// an exception from Status propagates to the caller.
        /// </summary>
        public static Result<bool> TryCheckIfRunning(this ServiceController sc)
        {
            return Result.Ok(sc.Status == ServiceControllerStatus.Running);
        }

        /// <summary>
        /// Brings the service to Running from its current state, applying timeout to each wait
        /// separately. A pending stop followed by a start can therefore take up to twice the
        /// timeout. For example, StopPending that settles on Stopped goes on to Start and a second
        /// wait, while StartPending only waits. Paused, PausePending and ContinuePending reach
        /// default and fail without any attempt.
        /// </summary>
        public static Result TryStart(this ServiceController sc, TimeSpan timeout)
        {
            // Set before the try so both catch blocks can log a name. If reading ServiceName
            // throws, the name stays empty in those messages.
            string serviceName = "";
            try
            {
                serviceName = sc.ServiceName;

                Log.Debug("Starting service {serviceName}", serviceName);
                Log.Debug("Service status is {status}", sc.Status);

                switch (sc.Status)
                {
                    case ServiceControllerStatus.StopPending:
                        Log.Debug("Waiting for the service stop...");
                        // The wait accepts Stopped, StartPending and Running, so it ends as soon
                        // as the stop finishes or another party has already restarted the service.
                        // Only Running returns success at once.
                        if (sc.WaitForStates(new[]
                        {
                            ServiceControllerStatus.Stopped, ServiceControllerStatus.StartPending,
                            ServiceControllerStatus.Running
                        }, timeout) == ServiceControllerStatus.Running)
                        {
                            return Result.Ok();
                        }

                        // C# has no implicit fall-through, so goto jumps to the shared start
                        // branch. That branch re-reads Status, which WaitForStates has just
                        // refreshed, to decide whether Start is still needed.
                        goto case ServiceControllerStatus.Stopped;
                    case ServiceControllerStatus.Running:
                        return Result.Ok();
                    case ServiceControllerStatus.Stopped:
                    case ServiceControllerStatus.StartPending:
                        // StartPending shares this branch so that a start already in progress is
                        // waited on, not requested a second time.
                        if (sc.Status == ServiceControllerStatus.Stopped)
                        {
                            Log.Debug("Attempting to start the service now");
                            sc.Start();
                        }

                        Log.Debug("Waiting for the service to start...");

                        // Stopped is accepted so that a service that dies while starting ends the
                        // wait early. It is then reported as a failure instead of running out the
                        // timeout.
                        if (sc.WaitForStates(new[]
                        {
                            ServiceControllerStatus.Running, ServiceControllerStatus.Stopped
                        }, timeout) == ServiceControllerStatus.Running)
                        {
                            Log.Debug("The service has started successfully");

                            return Result.Ok();
                        }

                        Log.Error("The service has failed to start, status is {status}", sc.Status);

                        return Result.Fail("Couldn't start service");
                    default:
                        return Result.Fail($"Can't start service, service status is: {sc.Status}");
                }
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                Log.Debug("The operation has timed out while trying to start service {serviceName}", serviceName);
                return Result.Fail("The operation has timed out while trying to start service " + serviceName);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while trying to start service {serviceName}", serviceName);

                return Result.Fail(e.Message);
            }
        }

        /// <summary>
        /// Brings the service to Stopped. An already stopped service returns at once. A pending
        /// start is waited out first, so Stop is not sent to a service that is still starting. Stop
        /// is sent only when no stop is already under way. The final wait also accepts Running, so
        /// a service that comes back up is reported as a failure instead of timing out.
        /// </summary>
        public static Result TryStop(this ServiceController sc, TimeSpan timeout)
        {
            string serviceName = "";
            try
            {
                serviceName = sc.ServiceName;

                Log.Debug("Stopping service {serviceName}", serviceName);

                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    Log.Debug("The service has already stopped");

                    return Result.Ok();
                }

                Log.Debug("Service {serviceName}, status is {status}", serviceName, sc.Status);

                if (sc.Status == ServiceControllerStatus.StartPending)
                {
                    // The returned status is ignored; the refreshed Status checked on the next
                    // line decides what happens. A timeout here throws, and the catch turns it
                    // into a failed Result.
                    sc.WaitForStates(new[] { ServiceControllerStatus.Running, ServiceControllerStatus.Stopped }, timeout);
                }

                if (sc.Status != ServiceControllerStatus.StopPending && sc.Status != ServiceControllerStatus.Stopped)
                {
                    sc.Stop();
                }

                Log.Debug("Waiting for the service to stop {serviceName}", serviceName);

                if (sc.WaitForStates(new[]
                {
                    ServiceControllerStatus.Running, ServiceControllerStatus.Stopped
                }, timeout) == ServiceControllerStatus.Running)
                {
                    return Result.Fail("The service ended up back in a running state after stop was requested!");
                }

                Log.Debug("The service has stopped successfully {serviceName}", serviceName);

                return Result.Ok();
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while trying to stop service {serviceName}", serviceName);

                return Result.Fail(e.Message);
            }
        }

        /// <summary>
        /// Polls every 250 ms, refreshing before each status read, until the status is one of
        /// states, then returns that status. Once more than timeout has passed since the first
        /// poll, it throws System.ServiceProcess.TimeoutException. The status is checked before the
        /// deadline, so a zero timeout still gets one read. An empty states array can only end by
        /// timeout.
        /// </summary>
        public static ServiceControllerStatus WaitForStates(this ServiceController service, ServiceControllerStatus[] states, TimeSpan timeout)
        {
            // InfiniteTimeSpan is minus one millisecond, so the elapsed > timeout test would throw
            // on the first pass. MaxValue keeps the loop waiting instead.
            if (timeout == Timeout.InfiniteTimeSpan)
            {
                timeout = TimeSpan.MaxValue;
            }

            // UTC keeps local clock changes such as daylight saving from shifting the deadline.
            DateTime start = DateTime.UtcNow;

            while (true)
            {
                service.Refresh();

                ServiceControllerStatus currentStatus = service.Status;

                if (states.Contains(currentStatus))
                {
                    return currentStatus;
                }

                if (DateTime.UtcNow - start > timeout)
                {
                    throw new System.ServiceProcess.TimeoutException("Timeout while waiting on " + service.DisplayName);
                }

                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Looks the service up by name and returns success at once when StartType already equals
        /// startMode. Otherwise it calls ChangeServiceConfig with the mapped native start type. A
        /// failed native call still counts as success if a refreshed read shows the wanted mode,
        /// for example when another process set it in the meantime. A blank name throws
        /// ArgumentNullException, and the catch turns that into a failed Result.
        /// </summary>
        public static Result TryChangeStartMode(string serviceName, ServiceStartMode startMode)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(serviceName))
                {
                    throw new ArgumentNullException(nameof(serviceName));
                }

                Result<Maybe<ServiceController>> serviceExists = TryGetService(serviceName);

                if (serviceExists.IsFailure)
                {
                    // just in case we got an error above and it wasn't caught.
                    return Result.Fail("Failed to check if service " + serviceName + " exists").OnFailureLog(Log.Logger, LogEventLevel.Error);
                }

                
                if (serviceExists.Value.HasNoValue)
                {
                    return Result.Fail("Service " + serviceName + " does not exist");
                }

                using ServiceController sc = serviceExists.Value.Value;

                // This comparison makes an unchanged mode a no-op success without opening the
                // service for configuration.
                if (sc.StartType.Equals(startMode))
                {
                    return Result.Ok();
                }

                Result ret = ChangeServiceConfig(sc, startType: StartModeMapping[startMode]);
                // Refresh is needed so the StartType check below reads the configuration after the
                // change attempt, not the value read before it.
                sc.Refresh();

                if (ret.IsFailure)
                {
                    if (!sc.StartType.Equals(startMode))
                    {
                        // MapError keeps the failure but replaces its message with this text.
                        return ret.MapError("Failed to update service configuration for service \"" + serviceName + "\".");
                    }
                }

                return Result.Ok(); 
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while trying to change service start type");

                return Result.Fail(e.Message);
            }
        }


        /// <summary>This function creates new Windows services using the Windows PInvoke</summary>
        /// <param name="displayName">The friendly display name for the service</param>
        /// <param name="binaryPath">
        ///     path to the service exe - should be in quotes when the path has embedded spaces -
        ///     ex: "d:\Program Files (x86)\Something\SomeenewService.exe" -nscm
        ///     -nscm is required, it signals to the SCM that the program is a service and not to expect stdout
        /// </param>
        /// <returns>A failed result if an error occured.</returns>
        internal static unsafe Result CreateWindowsService(string serviceName,
            string displayName,
            string binaryPath,
            SERVICE_START_TYPE startMode,
            string? userName = default,
            string? password = default)
        {
            // Opens the local Service Control Manager with only the create-service right, then
            // registers an own-process service with normal error control and no load order group,
            // tag or dependencies. Both handles are SafeHandles in using declarations, so they are
            // closed on every return. Per the CreateService API, a null userName runs the service
            // as LocalSystem.
            try
            {
                using CloseServiceHandleSafeHandle manager = PInvoke.OpenSCManager(
                    lpMachineName: null,
                    lpDatabaseName: null,
                    SC_MANAGER_CREATE_SERVICE);

                if (manager.IsInvalid)
                {
                    // The Win32 error must be read right after the failing call, before another
                    // call can overwrite it. The code treats error 5 as access denied and adds an
                    // administrator hint.
                    int error = Marshal.GetLastWin32Error();
                    return Result.Fail(error == 5
                        ? $"Error {error} Access denied when attempting to create a new windows service. Try again with administrator permissions"
                        : $"Failed to open Service Control Manager. Error: {error}");
                }

                using CloseServiceHandleSafeHandle service = PInvoke.CreateService(
                    manager,
                    serviceName,
                    displayName,
                    SERVICE_ALL_ACCESS,
                    ENUM_SERVICE_TYPE.SERVICE_WIN32_OWN_PROCESS,
                    startMode,
                    SERVICE_ERROR.SERVICE_ERROR_NORMAL,
                    binaryPath,
                    null,
                    null,
                    lpDependencies: null,
                    userName,
                    password);

                if (service.IsInvalid)
                {
                    // The error code is read directly after CreateService, while it still belongs
                    // to that call.
                    return Result.Fail($"Failed to create service. Error: {Marshal.GetLastWin32Error()}");
                }

                Log.Information($"Service '{serviceName}' created successfully");
                return Result.Ok();
            }
            catch (Exception ex)
            {
                // The whole exception text, stack trace included, goes into the failure message.
                return Result.Fail($"Unexpected error in CreateWindowsService: {ex}");
            }
        }

        /// <summary>
        ///     This function tries to stop and uninstall a Windows service.
        /// </summary>
        public static Result TryUninstallService(string serviceName, string logFilePath)
        {
            // Looks the service up and passes it to Uninstall. A lookup failure is returned
            // unchanged. The controller is disposed once Uninstall returns, and any exception
            // becomes a logged failed Result.
            try
            {
                Result<ServiceController> getServiceResult = GetService(serviceName);
                if (getServiceResult.IsFailure)
                {
                    // Result<ServiceController> converts implicitly to the non-generic Result and
                    // keeps its error.
                    return getServiceResult;
                }

                using ServiceController service = getServiceResult.Value;
                return service.Uninstall();
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while uninstalling {serviceName} service", serviceName);

                return Result.Fail(e.Message);
            }
        }

        /// <summary>
        /// Stops the service first and ignores whether the stop worked or timed out. It then asks
        /// DeleteService to remove the service through the controller's handle. A failure reports
        /// the Win32 error code together with the service name.
        /// </summary>
        internal static Result Uninstall(this ServiceController service)
        {
            // 1. Try to stop the service.
            _ = service.TryStop(_defaultServiceTimeout);

            // This is required for C# to be able to manage and clean up resources.
            using SafeHandle handle = service.ServiceHandle;
            if (!PInvoke.DeleteService(handle))
            {
                return Result.Fail($"Error while deleting service `{service.ServiceName}`: {Marshal.GetLastWin32Error()}");
            }

            return Result.Ok();
        }

        /// <summary>
        /// Turns TryGetService's Maybe into a plain Result, so a missing service is a failure and a
        /// success always holds a controller the caller must dispose. A blank name throws instead
        /// of failing, and nothing here catches it. Callers without a catch, such as IsBusy and
        /// ChangeFailureActions, therefore see the exception.
        /// </summary>
        internal static Result<ServiceController> GetService(string serviceName)
        {
            if (string.IsNullOrWhiteSpace(serviceName))
            {
                throw new ArgumentNullException(nameof(serviceName));
            }

            Result<Maybe<ServiceController>> serviceExists = TryGetService(serviceName);

            if (serviceExists.IsFailure)
            {
                // just in case we got an error above and it wasn't caught.
                return Result.Fail<ServiceController>("Failed to check if service " + serviceName + " exists").OnFailureLog(Log.Logger, LogEventLevel.Error);
            }
                
            if (serviceExists.Value.HasNoValue)
            {
                return Result.Fail<ServiceController>("Service " + serviceName + " does not exist");
            }

            return Result.Ok(serviceExists.Value.Value);
        }

        /// <summary>
        /// Looks the service up by name, reads its pending state and disposes the controller before
        /// returning.
        /// </summary>
        public static Result<bool> IsBusy(string serviceName)
        {
            Result<ServiceController> result = GetService(serviceName);
            if (result.IsFailure)
            {
                return Result.Fail<bool>(result.Error);
            }

            using ServiceController service = result.Value;
            return Result.Ok(service.IsBusy());
        }

        /// <summary>
        /// True only for the four pending states; Stopped, Running and Paused count as settled.
        /// Status is read without Refresh.
        /// </summary>
        public static bool IsBusy(this ServiceController service)
        {
            return new[]
            {
                ServiceControllerStatus.ContinuePending,
                ServiceControllerStatus.PausePending,
                ServiceControllerStatus.StartPending,
                ServiceControllerStatus.StopPending
            }.Contains(service.Status);
        }

        /// <summary>
        /// Sets or clears the delayed-autostart flag by copying a native struct into unmanaged
        /// memory and passing it to ChangeServiceConfig2W. A service that is not Automatic is
        /// switched to Automatic first, even when delayedAutoStart is false, because the flag only
        /// has effect on auto-start services. If that switch fails, the method returns before any
        /// native call.
        /// </summary>
        public static Result SetDelayedAutostart(this ServiceController service, bool delayedAutoStart = true)
        {
            service.Refresh();

            BOOL ret;

            if (service.StartType != ServiceStartMode.Automatic)
            {
                Result changeStartMode = TryChangeStartMode(service.ServiceName, ServiceStartMode.Automatic);

                if (changeStartMode.IsFailure)
                {
                    return changeStartMode.MapError("Cannot set delayed autostart flag if the start mode is not already automatic.");
                }
            }

            var info = new SERVICE_DELAYED_AUTO_START_INFO
            {
                fDelayedAutostart = delayedAutoStart
            };

            var ptr = IntPtr.Zero;

            try
            {
                // The buffer is sized to the native struct and freed in finally on every path. If
                // the allocation throws, ptr stays Zero and nothing is freed.
                ptr = Marshal.AllocHGlobal(Marshal.SizeOf<SERVICE_DELAYED_AUTO_START_INFO>());

                // fDeleteOld is false because the fresh buffer holds no earlier structure to clean
                // up.
                Marshal.StructureToPtr(info, ptr, false);

                using SafeHandle handle = service.ServiceHandle;
                unsafe
                {
                    ret = PInvoke.ChangeServiceConfig2W(handle, SERVICE_CONFIG.SERVICE_CONFIG_DELAYED_AUTO_START_INFO, ptr.ToPointer());
                }
            }
            catch (Exception ex)
            {
                return Result.Fail($"Unexpected error in SetDelayedAutostart: {ex}");
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptr);
                }
            }

            // Result.Create turns the BOOL into success or into a failure with this message. The
            // error code is formatted either way but only shows up on failure.
            return Result.Create(ret, $"ChangeServiceConfig2 failed with error {Marshal.GetLastWin32Error()}");
        }

        /// <summary>
        /// Writes the DelayedAutostart DWORD straight into the service's key under HKLM instead of
        /// going through the Service Control Manager, so it needs write access there. Unlike the
        /// controller overload, it leaves the start mode as it is. OpenSubKey returns null when the
        /// key does not exist, and that is reported as a failure.
        /// </summary>
        public static Result SetDelayedAutostart(string serviceName, bool enable = true)
        {
            try
            {
                using RegistryKey? serviceKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName, true);

                if (serviceKey == null)
                {
                    return Result.Fail("Error setting DelayedAutostart for '" + serviceName + "'. The registry key is null.");
                }

                serviceKey.SetValue("DelayedAutostart", enable ? 1 : 0, RegistryValueKind.DWord);
            }
            catch (Exception e)
            {
                Result ret = Result.Fail("Error setting DelayedAutostart for '" + serviceName + "'.");
                Log.Error(e, ret.Error);
                return ret;
            }

            return Result.Ok();
        }

        /// <summary>
        /// Parses a slash-separated list of name and delay pairs into native failure actions. For
        /// example, "restart/60000/none/0" gives a restart after 60000 ms followed by a no-op. An
        /// odd count or more than three pairs only logs a warning. With an odd count, the last name
        /// reads past the array, and that exception, like an unknown name or a non-numeric delay,
        /// yields an empty array. An empty string splits to one empty element and so also yields an
        /// empty array.
        /// </summary>
        internal static SC_ACTION[] ParseFailureActions(string actions, [CallerMemberName] string? caller = null)
        {
            var args = actions
                .Split('/');

            if (args.Length % 2 != 0)
            {
                Log.Warning("{caller} sent a odd numbered list of actions when an even number of elements was expected: {actions}", caller, actions);
            }

            int expectedActionCount = args.Length / 2;

            // This check only logs; every parsed pair is still returned.
            if (expectedActionCount > 3)
            {
                Log.Warning("{caller} sent more than 3 pairs of data when a service only accepts 3: {actions}", caller, actions);
            }

            var scActions = new List<SC_ACTION>(expectedActionCount);
            try
            {
                for (int i = 0; i < args.Length; i += 2)
                {
                    var lookup = args[i];
                    var actionDelay = uint.Parse(args[i + 1]);

                    scActions.Add(new SC_ACTION
                    {
                        Type = _actionLookupTable[lookup],
                        Delay = actionDelay
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "{caller} failed to parse failure actions: {actions}", caller, actions);
                return Array.Empty<SC_ACTION>();
            }
            return scActions.ToArray();
        }

        /// <summary>
        /// Looks the service up, parses actions, and applies the result with reset as the native
        /// reset period. An empty parse result, which also covers any parse error, fails before any
        /// native call.
        /// </summary>
        public static Result ChangeFailureActions(string serviceName, int reset, string actions)
        {
            Result<ServiceController> getService = GetService(serviceName);

            if (getService.IsFailure)
            {
                // just in case we got an error above and it wasn't caught.
                return getService.MapError("Failed to check if service " + serviceName + " exists").OnFailureLog(Log.Logger, LogEventLevel.Error);
            }

            using ServiceController service = getService.Value;
            SC_ACTION[] scActions = ParseFailureActions(actions);
            if (scActions.Length == 0)
            {
                return Result.Fail("No failure actions could be parsed from: " + actions);
            }

            return service.ChangeFailureActions(reset, scActions);
        }

        /// <summary>
        /// Copies scActions into one contiguous unmanaged array, points a SERVICE_FAILURE_ACTIONSW
        /// at it, and passes that to ChangeServiceConfig2W. The reboot message and command stay
        /// null, which the API reads as leaving them unchanged. A negative reset wraps when cast to
        /// uint. Both buffers are freed in finally once the call has returned.
        /// </summary>
        internal static unsafe Result ChangeFailureActions(this ServiceController service, int reset, SC_ACTION[] scActions)
        {
            BOOL ret;
            var actions = IntPtr.Zero;
            var lpInfo = IntPtr.Zero;

            try
            {
                actions = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SC_ACTION)) * scActions.Length);

                for (var i = 0; i < scActions.Length; i++)
                {
                    // Each element is written at i times the struct size. With the 8-byte
                    // SC_ACTION, for example, the third element lands at byte 16.
                    var ptr = IntPtr.Add(actions, i * Marshal.SizeOf(typeof(SC_ACTION)));
                    Marshal.StructureToPtr(scActions[i], ptr, false);
                }

                lpInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SERVICE_FAILURE_ACTIONSW)));

                Marshal.StructureToPtr(new SERVICE_FAILURE_ACTIONSW
                {
                    dwResetPeriod = (uint)reset,
                    cActions = (uint)scActions.Length,
                    lpsaActions = (SC_ACTION*)actions
                }, lpInfo, false);

                using SafeHandle handle = service.ServiceHandle;
                unsafe
                {
                    ret = PInvoke.ChangeServiceConfig2W(handle, SERVICE_CONFIG.SERVICE_CONFIG_FAILURE_ACTIONS, lpInfo.ToPointer());
                }
            }
            catch (Exception ex)
            {
                return Result.Fail($"Unexpected error in ChangeFailureActions: {ex}");
            }
            finally
            {
                if (lpInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(lpInfo);
                }

                if (actions != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(actions);
                }
            }

            return Result.Create(ret, $"ChangeServiceConfig2 failed with error {Marshal.GetLastWin32Error()}");
        }

        /// <summary>
        /// Managed view of the failure-action settings. ServiceFailureActions fills it field by
        /// field from the raw query buffer instead of marshaling it as a whole.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct SERVICE_FAILURE_ACTIONS
        {
            public uint dwResetPeriod;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string? lpRebootMsg;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string? lpCommand;
            public uint cActions;
            /// <summary>
            /// Holds copied entries, not a native pointer.
            /// </summary>
            public SC_ACTION[]? lpsaActions;
        }

        /// <summary>
        /// Uses the two-call pattern. A first QueryServiceConfig2W call with no buffer learns the
        /// size, and a second call fills a byte array of that size. The native struct fields are
        /// then read at fixed offsets 0, 8, 16, 24 and 32, which assume 8-byte pointers as
        /// GetStringFrom's 64-bit read does. A second call that fails returns its Win32 error code.
        /// </summary>
        internal static Result<SERVICE_FAILURE_ACTIONS> ServiceFailureActions(this ServiceController service)
        {
            try
            {
                SERVICE_FAILURE_ACTIONS ret;

                using SafeHandle handle = service.ServiceHandle;
                unsafe
                {
                    PInvoke.QueryServiceConfig2W(handle, SERVICE_CONFIG.SERVICE_CONFIG_FAILURE_ACTIONS, lpBuffer: null, out uint bytesNeeded);
                    int error = Marshal.GetLastWin32Error();
                    // Any error other than insufficient buffer is only logged, and the method goes
                    // on with whatever size came back.
                    if (error != ERROR_INSUFFICIENT_BUFFER)
                    {
                        Log.Warning(@$"QueryServiceConfig2W failed to get the buffer size. This is about to go very wrong. {error}");
                    }

                    var info = new byte[bytesNeeded];

                    // Get the raw data.
                    bool success = PInvoke.QueryServiceConfig2W(handle, SERVICE_CONFIG.SERVICE_CONFIG_FAILURE_ACTIONS, info, out bytesNeeded);

                    if (!success)
                    {
                        return Result.Fail<SERVICE_FAILURE_ACTIONS>(
                            $"QueryServiceConfig failed with error {Marshal.GetLastWin32Error()}");
                    }

                    // cActions sits at offset 24, after the 4-byte reset period padded to 8 bytes
                    // and the two 8-byte string pointers.
                    var actionCount = BitConverter.ToUInt32(info, 24);

                    // Action entries are taken from the bytes that follow offset 32 instead of
                    // through the pointer stored there; ReadScActionArrayBuffer decides where each
                    // entry starts.
                    ret = new SERVICE_FAILURE_ACTIONS
                    {
                        dwResetPeriod = BitConverter.ToUInt32(info, 0),
                        lpRebootMsg = GetStringFrom(info, 8),
                        lpCommand = GetStringFrom(info, 16),
                        cActions = actionCount,
                        lpsaActions = ReadScActionArrayBuffer(info.AsSpan(32), actionCount)
                    };
                }

                return Result.Ok(ret);
            }
            catch (Win32Exception ex)
            {
                Result<SERVICE_FAILURE_ACTIONS> ret = Result.Fail<SERVICE_FAILURE_ACTIONS>(
                    $"QueryServiceConfig failed with error {Marshal.GetLastWin32Error()}");
                Log.Error(ex, ret.Error);
                return ret;
            }
            catch (Exception ex)
            {
                // Any other exception, such as a buffer too short for the fixed offsets, gets a
                // generic message and is logged.
                Result<SERVICE_FAILURE_ACTIONS> ret = Result.Fail<SERVICE_FAILURE_ACTIONS>("Error getting ServiceFailureActions for '" + service.ServiceName + "'.");
                Log.Error(ex, ret.Error);
                return ret;
            }
        }

        /// <summary>
        /// Uses the same two-call pattern as ServiceFailureActions, here with SERVICE_DESCRIPTIONW,
        /// whose only field is the string pointer at offset 0. The result is the text that pointer
        /// refers to.
        /// </summary>
        internal static Result<string> Description(this ServiceController service)
        {
            try
            {
                using var handle = service.ServiceHandle;
                string ret;
                unsafe
                {
                    bool querySuccess = PInvoke.QueryServiceConfig2W(handle, SERVICE_CONFIG.SERVICE_CONFIG_DESCRIPTION, lpBuffer: null, out uint bytesNeeded);
                    int error = Marshal.GetLastWin32Error();
                    if (error != ERROR_INSUFFICIENT_BUFFER)
                    {
                        Log.Warning(@$"QueryServiceConfig2W failed to get the buffer size. This is about to go very wrong. {error}");
                    }

                    Span<byte> info = new byte[bytesNeeded];

                    querySuccess = PInvoke.QueryServiceConfig2W(handle, SERVICE_CONFIG.SERVICE_CONFIG_DESCRIPTION, info, out bytesNeeded);

                    if (!querySuccess)
                    {
                        return Result.Fail<string>(
                            $"QueryServiceConfig failed with error {Marshal.GetLastWin32Error()}");
                    }

                    ret = GetStringFrom(info, 0);
                }

                return Result.Ok(ret);
            }
            catch (Win32Exception ex)
            {
                Result<string> ret = Result.Fail<string>(
                    $"QueryServiceConfig failed with error {Marshal.GetLastWin32Error()}");
                Log.Error(ex, ret.Error);
                return ret;
            }
            catch (Exception ex)
            {
                Result<string> ret = Result.Fail<string>("Error setting Description for '" + service.ServiceName + "'.");
                Log.Error(ex, ret.Error);
                return ret;
            }
        }

        /// <summary>
        /// Reads 8 bytes at startIndex as a native pointer and copies the null-terminated UTF-16
        /// string it points to. ToArray copies the span only because BitConverter needs an array.
        /// </summary>
        private static string? GetStringFrom(ReadOnlySpan<byte> buffer, int startIndex)
        {
            var ptr = new IntPtr(BitConverter.ToInt64(buffer.ToArray(), startIndex));

            return new PWSTR(ptr).ToString();
        }

        /// <summary>
        /// Copies actionCount SC_ACTION values out of buffer. The offset advances before each read,
        /// so entry i comes from (i + 1) times the struct size. With 8-byte entries and a buffer
        /// that starts at offset 32 of the query result, the first entry is read from byte 40, just
        /// past the 8-byte pointer stored at 32. A slice past the end throws, and
        /// ServiceFailureActions catches that.
        /// </summary>
        private static SC_ACTION[] ReadScActionArrayBuffer(ReadOnlySpan<byte> buffer, uint actionCount)
        {
            var arrayContent = new SC_ACTION[actionCount];
            int size = Marshal.SizeOf<SC_ACTION>();
            var arrayOffset = 0;

            for (uint i = 0; i < actionCount; i++)
            {
                arrayOffset += size;
                arrayContent[i] = MemoryMarshal.Read<SC_ACTION>(buffer.Slice(arrayOffset, size));
            }

            return arrayContent;
        }

        /// <summary>
        /// Copies description into unmanaged UTF-16, wraps its address in a SERVICE_DESCRIPTIONW in
        /// a second unmanaged block, and passes that to ChangeServiceConfig2W. Both blocks are
        /// allocated before the try and freed in finally, so they are released on every path once
        /// allocated. By the API's rules, a null description gives a zero pointer and leaves the
        /// description unchanged, while an empty string deletes it.
        /// </summary>
        public static Result ChangeDescription(this ServiceController service, string description)
        {
            BOOL ret;

            IntPtr lpDescriptionStr = Marshal.StringToHGlobalUni(description);

            IntPtr lpInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SERVICE_DESCRIPTIONW)));

            try
            {
                Marshal.StructureToPtr(new SERVICE_DESCRIPTIONW
                {
                    lpDescription = new(lpDescriptionStr)
                }, lpInfo, false);

                using var handle = service.ServiceHandle;
                unsafe
                {
                    ret = PInvoke.ChangeServiceConfig2W(handle, SERVICE_CONFIG.SERVICE_CONFIG_DESCRIPTION, lpInfo.ToPointer());
                }
            }
            catch (Win32Exception ex)
            {
                Result result = Result.Fail(
                    $"ChangeServiceConfig2 failed with error {Marshal.GetLastWin32Error()}");
                Log.Error(ex, result.Error);
                return result;
            }
            catch (Exception ex)
            {
                Result result = Result.Fail("Error setting Description for '" + service.ServiceName + "'.");
                Log.Error(ex, result.Error);
                return result;
            }
            finally
            {
                // Free the allocated memory.
                Marshal.FreeHGlobal(lpInfo);
                Marshal.FreeHGlobal(lpDescriptionStr);
            }

            return Result.Create(ret, "ChangeServiceConfig2 did not successfully set Description for '" + service.ServiceName + "'");
        }

        /// <summary>
        /// Queries delayed autostart in a single call into a buffer sized exactly for the struct; a
        /// size mismatch is only logged. Exceptions are not caught here. QueryServiceConfig, which
        /// calls this inside its try, turns them into a failed Result.
        /// </summary>
        internal static Result<SERVICE_DELAYED_AUTO_START_INFO> QueryServiceDelayedAutoStartInfo(SafeHandle serviceHandle)
        {
            int bytesNeeded = Marshal.SizeOf<SERVICE_DELAYED_AUTO_START_INFO>();
            Span<byte> info = new byte[bytesNeeded];

            unsafe
            {
                BOOL success = PInvoke.QueryServiceConfig2W(serviceHandle, SERVICE_CONFIG.SERVICE_CONFIG_DELAYED_AUTO_START_INFO, info, out uint bytesNeededFromQuery);
                if (bytesNeededFromQuery != bytesNeeded)
                {
                    Log.Warning("The data returned from QueryServiceConfig2W is the wrong size. Expected {0} but it returned {1}", bytesNeeded, bytesNeededFromQuery);
                }
                if (!success)
                {
                    return Result.Fail<SERVICE_DELAYED_AUTO_START_INFO>(
                        $"QueryServiceConfig failed with error {Marshal.GetLastWin32Error()}");
                }
            }

            // MemoryMarshal.Read reinterprets the leading bytes of the buffer as the struct, with
            // no copy through Marshal.
            var config = MemoryMarshal.Read<SERVICE_DELAYED_AUTO_START_INFO>(info);

            return Result.Ok(config);
        }

        /// <summary>
        /// Thin wrapper over the native ChangeServiceConfig. Every parameter defaults to no change,
        /// so callers pass only what they want changed. Null strings, and the always-null load
        /// order group, tag and dependencies, also leave those settings as they are.
        /// </summary>
        internal static Result ChangeServiceConfig(this ServiceController service,
            ENUM_SERVICE_TYPE serviceType = ENUM_SERVICE_TYPE.SERVICE_NO_CHANGE,
            SERVICE_START_TYPE startType = SERVICE_START_TYPE.SERVICE_NO_CHANGE,
            SERVICE_ERROR errorControl = SERVICE_ERROR.SERVICE_NO_CHANGE,
            string? serviceStartName = default,
            string? password = default,
            string? binaryPathName = default,
            string? displayName = default)
        {
            using var handle = service.ServiceHandle;
            unsafe
            {
                try
                {
                    // The call runs before the message is built, so the error code is read right
                    // after ChangeServiceConfig returns, while it still belongs to that call.
                    return Result.Create(PInvoke.ChangeServiceConfig(
                        handle,
                        serviceType,
                        startType,
                        errorControl,
                        binaryPathName,
                        null,
                        null,
                        null,
                        serviceStartName,
                        password,
                        displayName), $"ChangeServiceConfig failed with error {Marshal.GetLastWin32Error()} for service {service.ServiceName}");
                }
                catch (Exception ex)
                {
                    return Result.Fail($"Unexpected error in ChangeServiceConfig: {ex}");
                }
            }
        }

        /// <summary>
        /// Managed mirror of QUERY_SERVICE_CONFIGW, read with PtrToStructure so the native string
        /// pointers are copied into managed strings. The field order must match the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct QUERY_SERVICE_CONFIG
        {
            public ENUM_SERVICE_TYPE dwServiceType;
            public SERVICE_START_TYPE dwStartType;
            public SERVICE_ERROR dwErrorControl;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string? lpBinaryPathName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string? lpLoadOrderGroup;
            public uint dwTagId;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string? lpDependencies;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string? lpServiceStartName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string? lpDisplayName;
        }

        /// <summary>
        /// A two-call query of the main service configuration. The first call, with no buffer, must
        /// fail with insufficient buffer to report the size, so a success there is treated as a
        /// failure because no data came back. The second call fills an unmanaged buffer, which is
        /// copied into QUERY_SERVICE_CONFIG and freed in finally. For auto-start services, it also
        /// reads the delayed-autostart flag so callers see one combined start type.
        /// </summary>
        internal static Result<QUERY_SERVICE_CONFIG> QueryServiceConfig(this ServiceController service)
        {
            using var handle = service.ServiceHandle;
            unsafe
            {
                var querySuccess = PInvoke.QueryServiceConfig(handle, null, 0, out uint bytesNeeded);

                if (querySuccess)
                {
                    return Result.Fail<QUERY_SERVICE_CONFIG>("QueryServiceConfig succeeded unexpectedly");
                }

                if (Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
                {
                    return Result.Fail<QUERY_SERVICE_CONFIG>(
                        $"QueryServiceConfig failed with error {Marshal.GetLastWin32Error()}");
                }

                var lpInfo = IntPtr.Zero;

                try
                {
                    lpInfo = Marshal.AllocHGlobal((nint)bytesNeeded);

                    querySuccess = PInvoke.QueryServiceConfig(handle,
                        (QUERY_SERVICE_CONFIGW*)lpInfo.ToPointer(), bytesNeeded, out bytesNeeded);

                    if (!querySuccess)
                    {
                        return Result.Fail<QUERY_SERVICE_CONFIG>(
                            $"QueryServiceConfig failed with error {Marshal.GetLastWin32Error()}");
                    }

                    // PtrToStructure copies the strings out here, so freeing lpInfo afterwards
                    // leaves serviceInfo intact.
                    var serviceInfo = Marshal.PtrToStructure<QUERY_SERVICE_CONFIG>(lpInfo);

                    if (serviceInfo.dwStartType == SERVICE_START_TYPE.SERVICE_AUTO_START)
                    {
                        Result<SERVICE_DELAYED_AUTO_START_INFO> result = QueryServiceDelayedAutoStartInfo(handle);
                        if (result.IsFailure)
                        {
                            return Result.Fail<QUERY_SERVICE_CONFIG>("Failed to query service delayed auto start info\n<- " + result.Error);
                        }

                        if (result.Value.fDelayedAutostart)
                        {
                            // The delayed value comes from another enum and is cast in, so
                            // dwStartType can hold a value outside SERVICE_START_TYPE's named
                            // members.
                            serviceInfo.dwStartType = (SERVICE_START_TYPE)SERVICE_STARTUP_MODE.SERVICE_AUTO_START_DELAYED;
                        }
                    }

                    return Result.Ok(serviceInfo);
                }
                catch (Exception ex)
                {
                    return Result.Fail<QUERY_SERVICE_CONFIG>($"Unexpected error in QueryServiceConfig: {ex}");
                }
                finally
                {
                    if (lpInfo != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(lpInfo);
                    }
                }
            }
        }
    }
}
