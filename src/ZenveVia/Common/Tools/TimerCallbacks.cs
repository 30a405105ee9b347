/*
 * Timer callback delegates, one with no argument and one with a state argument.
 */
namespace ZenveVia.Common.Tools
{
    public delegate void TimerCallback0();
    /// <summary>
    /// The in modifier makes the state type contravariant, so a method taking object fits
    /// TimerCallback1&lt;string&gt;.
    /// </summary>
    public delegate void TimerCallback1<in TState>(TState state);
}
