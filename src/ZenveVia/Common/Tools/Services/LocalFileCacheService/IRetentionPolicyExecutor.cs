/*
 * Exposes whether retention is enabled, its settings, and the list of retention policies.
 */
using System.Collections.Generic;
using CSharpFunctionalExtensions;

namespace ZenveVia.Common.Tools.Services.LocalFileCacheService
{
    public interface IRetentionPolicyExecutor
    {
        bool RetentionEnable { get; }
        List<RetentionPolicyBase> GetRetentionPolicies();
        RetentionSettings RetentionSettings { get; }
    }
}
