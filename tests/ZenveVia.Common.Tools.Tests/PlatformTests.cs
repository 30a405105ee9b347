/*
 * Checks two things: the event log wrapper returns failure results instead of throwing when no
 * Windows event log is present, and the path helpers place files under ZenveVia in the common
 * application data folder and under the Logger's log directory.
 */
using System;
using System.IO;
using Xunit;
using ZenveVia.Common.Tools.Logging;

namespace ZenveVia.Common.Tools.Tests
{
    public class EventLogTests
    {
        [Fact]
        public void EventLogsFailWithoutWindowsEventLog()
        {
            var wrapper = new EventLogWrapper();

            Assert.True(wrapper.GetEventLogs().IsFailure);
            Assert.True(wrapper.GetEventingLogs().IsFailure);
            Assert.True(wrapper.ReadEventLogRecords(new EventLogDto("Application"), DateTime.Now.AddHours(-1), _ => { }).IsFailure);
        }
    }

    // The logs path follows the Logger's settings, which the logging tests change.
    [Collection("Log")]
    public class PathTests
    {
        [Fact]
        public void PathsLieUnderTheProductFolders()
        {
            var programData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZenveVia");

            // The surrounding backslashes are expected to be dropped, so "\x\" becomes the child x
            // of the product folder.
            Assert.Equal(Path.Combine(programData, "x"), PathUtils.ToProgramDataPath("\\x\\"));
            Assert.Equal(Path.Combine(programData, "data"), new PathUtilsEx().GetDataFolderPath());
            Assert.Equal(Path.Combine(Logger.GetLogDirectory(), "agent.log"), PathUtils.ToLogsPath("\\agent.log"));
        }
    }
}
