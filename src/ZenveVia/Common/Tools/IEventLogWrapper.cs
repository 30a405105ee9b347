/*
 * Interface that lists two sets of event logs and passes one log's records since a given time to a
 * callback, each as a Result.
 */
using System;
using System.Collections.Generic;
using CSharpFunctionalExtensions;

namespace ZenveVia.Common.Tools
{
    public interface IEventLogWrapper
    {
        Result<IEnumerable<EventLogDto>> GetEventLogs();

        Result<IEnumerable<EventLogDto>> GetEventingLogs();

        Result ReadEventLogRecords(EventLogDto log, DateTime since, Action<EventLogRecordDto> onEventLogRecord);
    }
}
