using System;
using System.Threading;

namespace ZenveVia.Common.Tools
{
    public interface ITimer
    {
        /// <summary>
        /// If true the timer is running and callbacks will be invoked periodically on a background thread.
        /// If false the time has stopped, been disposed, or has been garbage collected.
        /// </summary>
        bool IsAlive { get; }

        /// <summary>
        /// Change the period of the timer.
        /// Reminder: "dueTime" means how long until the callback will be invoked the first time.
        /// After that, "period" means how often the callback gets invoked after the very first time..
        /// </summary>
        void Change(TimeSpan dueTime, TimeSpan period);
    }
}
