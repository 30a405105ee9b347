/*
 * Reads Windows event logs. It lists log names through the classic EventLog API or through an
 * EventLogSession, and it streams records newer than a given time to a callback. Each operation
 * returns a Result instead of throwing. While reading, it checks once per provider name whether
 * provider metadata exists and caches the answer for the whole process. Records from providers
 * without metadata get an empty description, so FormatDescription is not attempted for them.
 * Totals for records read, faulted, missing metadata and rendered descriptions are logged at debug
 * level when reading ends.
 */
using CSharpFunctionalExtensions;
using ZenveVia.Common.Tools.Logging;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;

namespace ZenveVia.Common.Tools
{
    public class EventLogWrapper : IEventLogWrapper
    {
        /// <summary>
        /// Each ReadEvent call waits at most ten seconds.
        /// </summary>
        static readonly TimeSpan ReadEventTimeout = TimeSpan.FromMilliseconds(10000);

        public Result<IEnumerable<EventLogDto>> GetEventLogs()
        {
            return Result.Try(
                () => EventLog.GetEventLogs()
                    .Select(
                        eventLog =>
                        {
                            // Each EventLog is disposed once its name is copied. ToList forces
                            // this to happen inside Result.Try, so exceptions are caught there
                            // rather than during later enumeration.
                            using (eventLog)
                            {
                                return new EventLogDto(eventLog.Log);
                            }
                        })
                    .ToList()
                    .AsEnumerable(),
                ResultExt.LogError(nameof(GetEventLogs)));
        }

        public Result<IEnumerable<EventLogDto>> GetEventingLogs()
        {
            return Result.Try(
                () =>
                {
                    using (var session = new EventLogSession())
                    {
                        // ToList runs while the session is still open, before the using block
                        // disposes it.
                        return session.GetLogNames()
                            .Select(name => new EventLogDto(name))
                            .ToList()
                            .AsEnumerable();
                    }
                },
                ResultExt.LogError(nameof(GetEventingLogs)));
        }

        /// <summary>
        /// Static, so it is shared by all instances. A cached false is never rechecked, so a
        /// provider registered later stays marked as missing until the process restarts.
        /// </summary>
        static readonly ConcurrentDictionary<string, bool> ProvidersMetadata = new ConcurrentDictionary<string, bool>();
        bool IsProviderMetadataPresent(string providerName)
        {
            return ProvidersMetadata.GetOrAdd(
                providerName,
                key =>
                {
                    try
                    {
                        // Opening the metadata succeeds only for a registered provider. A missing
                        // provider throws EventLogNotFoundException, and any other exception
                        // propagates into the record loop.
                        using (new ProviderMetadata(key, EventLogSession.GlobalSession, CultureInfo.InvariantCulture))
                        {
                            return true;
                        }
                    }
                    catch (EventLogNotFoundException)
                    {
                        return false;
                    }
                });
        }

        public Result ReadEventLogRecords(EventLogDto log, DateTime since, Action<EventLogRecordDto> onEventLogRecord)
        {
            using (LogScope.Push("Read"))
            {
                var total = 0;
                var faulted = 0;
                var countDescriptionRenders = 0;
                var missing = 0;

                string EmptyDescriptionRenderFunc(EventRecord _) => "";
                
                // The counter is captured by the closure. Renders triggered after this method
                // returns are therefore not in the logged total.
                string DescriptionRenderFunc(EventRecord r)
                {
                    countDescriptionRenders++;
                    return r.FormatDescription();
                }
                

                Log.Debug("{log}: reading...", log.Name);
                
                try
                {
                    // Selects events strictly after since, compared in UTC round-trip format, so
                    // an event stamped exactly at since is excluded.
                    string query = $"*[System/TimeCreated[@SystemTime>'{since.ToUniversalTime():O}']]";

                    using (var reader = new EventLogReader(new EventLogQuery(log.Name, PathType.LogName, query)))
                    {
                        // The property pattern binds only a non-null record, so the loop ends at
                        // the first null that ReadEvent returns.
                        while (reader.ReadEvent(ReadEventTimeout) is { } eventRecord)
                        {
                            // The record is disposed right after the callback. A callback that
                            // wants the description must read it before returning, because
                            // rendering is deferred.
                            using (eventRecord)
                            {
                                try
                                {
                                    var metadataPresent = IsProviderMetadataPresent(eventRecord.ProviderName);
                                    if (!metadataPresent)
                                    {
                                        missing++;
                                    }
                                    
                                    var entry = new EventLogRecordDto(
                                        eventRecord,
                                        metadataPresent ? DescriptionRenderFunc : EmptyDescriptionRenderFunc, 
                                        eventRecord.TimeCreated,
                                        eventRecord.RecordId,
                                        eventRecord.Id,
                                        eventRecord.Level,
                                        eventRecord.LogName,
                                        eventRecord.ProviderName);
                                        
                                    // EventLogInvalidDataException and EventLogException thrown
                                    // here or in the callback count as faulted, and reading
                                    // continues. Any other exception escapes to the outer catch
                                    // and ends the whole read as a failure.
                                    onEventLogRecord(entry);
                                }
                                catch (EventLogInvalidDataException)
                                {
                                    // Invalid-data records are counted but not logged.
                                    faulted++;
                                }
                                catch (EventLogException ex)
                                {
                                    faulted++;
                                    Log.Error(ex, "Record processing failure.");
                                }
                            }
                            // Counts every record read, including faulted ones.
                            total++;
                        }
                    }

                    return Result.Ok();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Log reading failure.");
                    // Failures are logged, and the caller receives only a generic message.
                    return Result.Fail("Errors occured");
                }
                finally
                {
                    // Runs on both success and failure, so partial counts are logged too.
                    Log.Debug("{log}: done, total: {total}, faulted: {faulted}, missing: {missing}, renders: {renders}",
                        log.Name, total, faulted, missing, countDescriptionRenders);
                }
            }
        }
    }
}
