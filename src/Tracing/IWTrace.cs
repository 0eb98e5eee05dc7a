/*
 * Writes timestamped method entry and exit lines through System.Diagnostics.Trace while one
 * BooleanSwitch is on. Both enabled properties read that same switch, so entry and exit tracing
 * turn on and off together. Callers test a property before calling Entry or Exit.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace MinoTia.Tracing
{
    /// <summary>
    /// Method entry and exit tracing through System.Diagnostics.Trace, turned on by the "IWTrace"
    /// switch in App.config (off by default).
    /// </summary>
    public static class IWTrace
    {
        internal static readonly BooleanSwitch Switch = new BooleanSwitch("IWTrace", "Method entry and exit tracing");

        public static bool IsEntryEnabled
        {
            get { return Switch.Enabled; }
        }

        public static bool IsExitEnabled
        {
            get { return Switch.Enabled; }
        }

        public static void Entry(MethodBase method, DateTime entered)
        {
            Trace.WriteLine(string.Format("{0:O} Entry {1}.{2}", entered, method.DeclaringType, method.Name));
        }

        public static void Exit(MethodBase method, DateTime exited, DateTime entered)
        {
            // The duration is exited minus entered: a method that returns 250 ms after entry
            // prints "(250 ms)".
            Trace.WriteLine(string.Format("{0:O} Exit {1}.{2} ({3} ms)", exited, method.DeclaringType, method.Name, (exited - entered).TotalMilliseconds));
        }
    }
}
