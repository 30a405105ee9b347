/*
 * Distinguishes console and RDP sessions. StringEnumConverter writes the EnumMember text, not a
 * number, into JSON.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ZenveVia.Common.Tools.Models
{
    [DataContract]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum WindowsSessionType
    {
        [EnumMember(Value = "Console")]
        Console,

        [EnumMember(Value = "RDP")]
        RDP
    }
}
