/*
 * CustomLogger writing to its own file ending in .Squirrel.log.
 */
namespace ZenveVia.Common.Tools.Logging;

internal class SquirrelLogger : CustomLogger
{
    public SquirrelLogger() : base("Squirrel")
    {
    }
}
