/*
 * Identifies an event log by name. Equality and hashing both ignore case using ordinal comparison,
 * so instances naming the same log in different case match in sets and dictionaries.
 */
using System;
using System.Diagnostics;

namespace ZenveVia.Common.Tools
{
    [DebuggerDisplay("Name = {" + nameof(Name) + "}")]
    public class EventLogDto : IEquatable<EventLogDto>
    {
        public string Name { get; private set; }

        public EventLogDto(string name)
        {
            // Name is never null, which GetHashCode relies on.
            Name = name ?? throw new ArgumentNullException(nameof(name));
        }

        public bool Equals(EventLogDto other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Requires the exact runtime type, so a subclass instance never equals a base instance
            // here.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((EventLogDto)obj);
        }

        public override int GetHashCode()
        {
            // Must agree with the case-insensitive Equals: "Application" and "APPLICATION" get the
            // same hash.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }
    }
}
