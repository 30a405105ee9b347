/*
 * Names migration states, each tagged with an EnumMember text.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CSharpFunctionalExtensions;

namespace ZenveVia.Common.Tools
{
    public enum MigrationFlag
    {
        [EnumMember(Value = "no migration")]
        NoMigration,
        [EnumMember(Value = "kabuto side")]
        KabutoSide,
        /// <summary>
        /// BrinefenInstalled is 3 and BrinefenCleanedUp is 2, so numeric order is not the listing
        /// order.
        /// </summary>
        [EnumMember(Value = "brinefen installed")]
        BrinefenInstalled = 3,
        [EnumMember(Value = "brinefen cleaned up")]
        BrinefenCleanedUp = 2
    }
}
