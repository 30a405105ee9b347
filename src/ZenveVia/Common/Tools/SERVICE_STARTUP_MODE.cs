namespace ZenveVia.Common.Tools
{
    /// <summary>Start modes beyond Win32's SERVICE_START_TYPE; equals IWinServiceService.StartMode.DelayedAuto.</summary>
    internal enum SERVICE_STARTUP_MODE : uint
    {
        SERVICE_AUTO_START_DELAYED = 5,
    }
}
