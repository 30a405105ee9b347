/*
 * An abstract class with no members, so a derived class has nothing to implement.
 */
namespace ZenveVia.Common.Tools.Services.LocalFileCacheService
{
    public abstract class RetentionPolicyBase
    {
    }
}
