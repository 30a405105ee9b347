/*
 * A class with no members, so it holds no settings.
 */
namespace ZenveVia.Common.Tools.Services.LocalFileCacheService
{
    public class RetentionSettings
    {
    }
}
