using System;
using System.Management;
using System.ServiceModel;
using System.ServiceProcess;
using CSharpFunctionalExtensions;
using static CSharpFunctionalExtensions.Result;

namespace ZenveVia.Common.Tools
{
    public interface IWinServiceService
    {
        /// <summary>
        /// Talks to Windows to find out if a service whose name matches the specified
        /// string is in the disabled state.
        /// </summary>
        Result<bool> IsDisabled(string serviceName);

        /// <summary>
        /// Talks to Windows to find out if a service whose name matches the specified
        /// string is currently running.
        /// </summary>
        Result<bool> IsRunning(string serviceName);

        /// <summary>
        /// Talks to Windows to find out if a service whose name matches the specified
        /// string is currently installed.
        /// </summary>
        Result<bool> IsInstalled(string serviceName);

        Result EnableService(string serviceName);

        /// <summary>
        /// Change the start mode of a service. This method is used to enable the
        /// service since the <see cref="ServiceController"/> cannot change to a service
        /// that is disabled.
        /// </summary>
        /// <param name="serviceName">
        /// This needs to be the Windows service name for a service we want to 
        /// change the start mode of.
        /// </param>
        Result TryChangeStartMode(string serviceName,
            ServiceStartMode startMode);

        /// <summary>
        /// Change the account under which a service starts to log on.
        /// </summary>
        /// <param name="username">
        /// The account to log on as. This must have an "@" in it!
        /// </param>
        /// <param name="password">
        /// The password for the logon account.
        /// </param>
        Result ChangeServiceLogonAccount(string serviceName,
            string username,
            string password);

        /// <summary>
        /// calling <see cref="IDisposable.Dispose"/> of returned service controller is required!
        /// </summary>
        Result<ServiceController> CreateServiceController(string serviceName);

        /// <summary>
        /// Instructs the service to start, and blocks until it says it has.
        /// </summary>
        Result StartService(ServiceController serviceController, TimeSpan timeout);

        /// <summary>
        /// Instructs the service to stop, and blocks until it says it has.
        /// </summary>
        Result StopService(ServiceController serviceController,
            TimeSpan timeout);

        Result StopService(string serviceName, TimeSpan timeout);
        Result RestartService(ServiceController serviceController,
            TimeSpan timeout);

        enum StartMode : uint
        {
            Boot = 0,
            System = 1,
            Auto = 2, // Aka start type AUTOMATIC
            Demand = 3, // Aka start type "On Demand" or MANUAL
            Disabled = 4,
            DelayedAuto = 5, // Only when used together with Auto
            SERVICE_NO_CHANGE
                = 0xffffffff //	The service type is not changed. This parameter must be specified if you are changing the display name only. 	
        }

        Result TryInstallService(string serviceName, string commandLine,
            string displayName, StartMode? startMode);

        Result TryConfigService(string serviceName, string commandLine, string displayName,
            StartMode? startMode);

        Result TryChangeDescription(string serviceName,
            string description);

        Result TryChangeFailure(string serviceName, int reset, string actions);

        Result TryUninstallService(string serviceName, string logFilePath);
    }
}
