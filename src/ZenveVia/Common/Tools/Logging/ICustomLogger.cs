/*
 * Declares the logging contract of information and error messages, where an error can carry an
 * exception, plus an agent type enum.
 */
using System;
using Splat;

namespace ZenveVia.Common.Tools.Logging
{
    public enum AgentType
    {
        AgentWindows = 0,
        BrinefenLiveWindows = 1,
    }

    public interface ICustomLogger
    {
        void Information(string message);

        void Error(string message);

        void Error(Exception exception, string message);

    }
}
