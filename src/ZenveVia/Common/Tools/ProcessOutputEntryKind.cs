/*
 * Kinds of process output entry. Numbering starts at 1, so a default value of 0 matches no member.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.Serialization;

namespace ZenveVia.Common.Tools
{
    [DataContract]
    public enum ProcessOutputEntryKind
    {
        [EnumMember]
        Output = 1,

        [EnumMember]
        Error,

        [EnumMember]
        Exception
    }
}
