/*
 * Creates ITimer objects for a callback, optionally passing it a state value and setting the first
 * due time and the repeat period.
 */
using System;
using System.Threading;

namespace ZenveVia.Common.Tools
{
    public interface ITimerFactory
    {
        ITimer CreateTimer(Action callback);
        ITimer CreateTimer(Action callback, TimeSpan dueTime, TimeSpan period);
        ITimer CreateTimer<TState>(Action<TState> callback, TState state);
        ITimer CreateTimer<TState>(Action<TState> callback, TState state, TimeSpan dueTime, TimeSpan period);
    }
}
