/*
 * Collects output entries in a ConcurrentQueue, so several threads may add at once; GetOutput
 * copies them, in arrival order, into a new list that later Adds leave unchanged.
 */
using System.Collections.Concurrent;
using System.Linq;

namespace ZenveVia.Common.Tools
{
    public class ProcessOutputBuilder
    {
        private readonly ConcurrentQueue<ProcessOutputEntry> _entries = new();

        public void Add(ProcessOutputEntryKind kind, string text)
        {
            _entries.Enqueue(new ProcessOutputEntry { Kind = kind, Text = text });
        }

        public ProcessOutput GetOutput()
        {
            return new ProcessOutput { Entries = _entries.ToList() };
        }
    }
}
