/*
 * Holds one event log record's fields. Its description is either given up front or rendered on
 * first read from the underlying EventRecord by a supplied function and then cached.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;

namespace ZenveVia.Common.Tools
{
    [DebuggerDisplay("#{" + nameof(RecordId) + "} {" + nameof(TimeCreated) + "} {" + nameof(Level) + "} {" + nameof(Id) + "}")]
    public class EventLogRecordDto
    {
        private readonly EventRecord _eventRecord;
        private readonly Func<EventRecord, string> _descriptionFunc;
        private string _description;

        public int? Id { get; set; }
        public long? RecordId { get; set; }
        public byte? Level { get; set; }
        public DateTime? TimeCreated { get; set; }
        /// <summary>
        /// The first non-null result is cached. A null result leaves the cache empty, so the
        /// function runs again on the next read.
        /// </summary>
        public string Description => _description ?? (_description = _descriptionFunc(_eventRecord));
        public string LogName { get; set; }
        public string ProviderName { get; set; }

        public EventLogRecordDto(
            DateTime? timeCreated,
            long? recordId,
            int? id,
            byte? level,
            string description,
            string providerName,
            string logName)
        {
            RecordId = recordId;
            Id = id;
            Level = level;
            // A null description becomes empty. Instances built here therefore never call the
            // render function, which is null for them.
            _description = description ?? "";
            ProviderName = providerName ?? "";
            TimeCreated = timeCreated;
            LogName = logName ?? "";
        }

        /// <summary>
        /// Leaves _description null so Description renders lazily. Description must be read while
        /// eventRecord is still usable, because the render is deferred until that first read.
        /// </summary>
        internal EventLogRecordDto(
            EventRecord eventRecord,
            Func<EventRecord, string> descriptionFunc,
            DateTime? timeCreated,
            long? recordId,
            int? id,
            byte? level,
            string logName,
            string providerName)
        {
            _eventRecord = eventRecord;
            _descriptionFunc = descriptionFunc;
            RecordId = recordId;
            Id = id;
            Level = level;
            ProviderName = providerName ?? "";
            TimeCreated = timeCreated;
            LogName = logName ?? "";
        }
    }
}
