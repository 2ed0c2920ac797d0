// The trace log of the rules: lines that show which branch a rule took, written only while the
// debug log is on. Plugin.Awake points Sink and DebugOn at ModLog and the DebugLog setting.
using System;
using FensaroCore.Common;

namespace WhipItUp.Core
{
    internal static class RuleLog
    {
        /// <summary>Where the lines go; nothing is written while it is null.</summary>
        internal static Action<string> Sink;

        /// <summary>Whether the debug log is on; off while it is null.</summary>
        internal static Func<bool> DebugOn;

        // Callers test this before they build a line, so an off log costs no string work.
        internal static bool IsOn()
        {
            return Sink != null && DebugOn != null && DebugOn();
        }

        internal static void Verbose(string message)
        {
            if (IsOn()) Sink(message);
        }

        // At most one line per key every `seconds`, for rules that run every frame.
        internal static void Every(string key, double seconds, string message)
        {
            if (IsOn()) ModLog.Every(key, seconds, message);
        }
    }
}
