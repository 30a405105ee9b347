/*
 * Choices for concealing a serialized value. Ignore is 0 and is therefore the default.
 */
namespace ZenveVia.Common.Tools.Serialization
{
    public enum ConcealmentTactic
    {
        Ignore = 0,
        Mask
    }
}
