/*
 * CustomLogger writing to its own file ending in .SystemCheckLogger.log.
 */
namespace ZenveVia.Common.Tools.Logging;

public class SystemCheckLogger : CustomLogger
{
    public SystemCheckLogger() : base("SystemCheckLogger")
    {
    }
}
