// Replacement for the utility library's diagnostics and threading helpers, written from what
// Program.cs calls.
namespace BaseLib.Diagnostics
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// A trace listener that hands everything written to it to an action.
    /// </summary>
    public class NotifyingTraceListener : TraceListener
    {
        private readonly Action<string> m_onWrite;

        /// <summary>
        /// Creates a listener that calls <paramref name="a_onWrite"/> for each write.
        /// </summary>
        public NotifyingTraceListener(Action<string> a_onWrite)
        {
            m_onWrite = a_onWrite;
        }

        /// <inheritdoc />
        public override void Write(string a_message)
        {
            m_onWrite(a_message);
        }

        /// <inheritdoc />
        public override void WriteLine(string a_message)
        {
            m_onWrite(a_message);
        }
    }
}

namespace BaseLib.Threads
{
    using System.Globalization;
    using System.Threading;

    /// <summary>
    /// Thread set-up helpers.
    /// </summary>
    public static class ThreadUtils
    {
        /// <summary>
        /// Makes '.' the decimal separator for the process: the current thread and every new one
        /// use the invariant culture.
        /// </summary>
        public static void SetupCultures()
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        }
    }
}
