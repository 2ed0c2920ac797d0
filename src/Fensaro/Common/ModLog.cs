using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using BepInEx.Logging;

namespace FensaroCore.Common
{
    /// <summary>
    /// Logging for the FENSARO mods. Every line gets a timestamp, and the log is marked when a
    /// session starts.
    /// </summary>
    internal static class ModLog
    {
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
        private const string LineFormat = "{0} - {1}";
        private const string SessionText = "NEW LOG SESSION STARTS HERE";
        private static string _modName = typeof(ModLog).Assembly.GetName().Name;
        private static ManualLogSource _source;
        private static bool _sessionStarted;                 // Only one session marker per game.
        private static Func<bool> _debugOn;

        /// <summary>Points the logger at a mod. Only one session marker is written per game.</summary>
        public static bool Init(ManualLogSource source, string modName, Func<bool> debugOn)
        {
            _source = source;
            if (!String.IsNullOrEmpty(modName)) _modName = modName;
            _debugOn = debugOn;
            StartSession();
            return ReferenceEquals(_source, source);
        }
        private static void StartSession()
        {
            if (_sessionStarted) return;      // Two mods in one game keep one session.
            _sessionStarted = true;
            Info(SessionText);
        }
        private static ManualLogSource Source
        {
            get { return _source ?? (_source = BepInEx.Logging.Logger.CreateLogSource(_modName)); }
        }
        private static string Line(string message)
        {
            return String.Format(CultureInfo.InvariantCulture, LineFormat,
                DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture), message ?? "(null)");
        }
        public static void Info(string message)
        {
            Write(LogLevel.Info, message);
        }
        public static void Warn(string message)
        {
            Write(LogLevel.Warning, message);
        }
        public static void Error(string message)
        {
            Write(LogLevel.Error, message);
        }

        /// <summary>
        /// Log line that shows only while debug logging is switched on.
        /// </summary>
        public static void Verbose(string message)
        {
            if (DebugOn) Info(message);
        }

        /// <summary>
        /// Warning that shows only while debug logging is switched on. Keep it rare and routine,
        /// since this is for checks that fall short without the player needing to act.
        /// </summary>
        public static void VerboseWarn(string message)
        {
            if (DebugOn) Warn(message);
        }

        /// <summary>
        /// Writes a check OK or CHECK OFF line with what actually is against what was expected.
        /// Off is a warning, ok is verbose. The bool is the verdict, so a caller can act on it.
        /// </summary>
        public static bool Check(string what, double actual, double expected, double tolerance, string unit)
        {
            double off = actual - expected;
            bool ok = !double.IsNaN(actual) && Math.Abs(off) <= Math.Abs(tolerance);
            string line = what + " = " + Num(actual) + Unit(unit) + " (expected " + Num(expected) +
                          " +- " + Num(Math.Abs(tolerance)) + Unit(unit) + ")";
            if (ok) Verbose("CHECK ok: " + line);
            else Warn("CHECK OFF: " + line + ", off by " + Num(off) + Unit(unit));
            return ok;
        }

        /// <summary>
        /// The range form of a check, for a measurement that is expected to vary at runtime.
        /// </summary>
        public static bool CheckRange(string what, double actual, double min, double max, string unit)
        {
            bool ok = !double.IsNaN(actual) && actual >= min && actual <= max;
            string line = what + " = " + Num(actual) + Unit(unit) + " (expected " + Num(min) + " .. " +
                          Num(max) + Unit(unit) + ")";
            if (ok) Verbose("CHECK ok: " + line);
            else Warn("CHECK OFF: " + line);
            return ok;
        }
        private static string Num(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        private static string Unit(string unit) { return String.IsNullOrEmpty(unit) ? "" : " " + unit; }

        /// <summary>Whether the player has switched debug logging on. Safe before anything is ready.</summary>
        public static bool DebugOn { get { try { return _debugOn != null && _debugOn(); } catch (NullReferenceException) { return false; } } }

        private static readonly Dictionary<string, double> LastEvery = new Dictionary<string, double>();

        /// <summary>
        /// Verbose line that is written at most once per <paramref name="seconds"/> for the same
        /// key, for lines from code that runs every frame.
        /// </summary>
        public static void Every(string key, double seconds, string message)
        {
            if (!DebugOn) return;
            double now = Clock.Elapsed.TotalSeconds, last;
            lock (RepeatLock)
            {
                if (LastEvery.TryGetValue(key ?? "", out last) && now - last < seconds) return;
                LastEvery[key ?? ""] = now;
            }
            Info(message);
        }

        private static readonly Dictionary<string, double> LastWritten = new Dictionary<string, double>();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly object RepeatLock = new object();
        private const double RepeatWindowSeconds = 2.5;
        private const int MaxRemembered = 4000;

        /// <summary>
        /// Forgets what has been written, so the next lines are not suppressed as repeats.
        /// </summary>
        internal static bool ResetRepeats()
        {
            lock (RepeatLock) { LastWritten.Clear(); return LastWritten.Count == 0; }
        }

        internal static bool IsRepeat(LogLevel level, string message)
        {
            if (level == LogLevel.Error) return false;
            string key = ((int)level) + "|" + message;
            double now = Clock.Elapsed.TotalSeconds;
            double last;
            lock (RepeatLock)
            {
                bool repeat = LastWritten.TryGetValue(key, out last) && now - last < RepeatWindowSeconds;
                if (!repeat) LastWritten[key] = now;
                if (LastWritten.Count > MaxRemembered) DropOld(now);
                return repeat;
            }
        }
        private static void DropOld(double now)
        {
            var gone = new List<string>();
            foreach (var kv in LastWritten) if (now - kv.Value >= RepeatWindowSeconds) gone.Add(kv.Key);
            foreach (var key in gone) LastWritten.Remove(key);
        }
        private static void Write(LogLevel level, string message)
        {
            try
            {
                if (IsRepeat(level, message)) return;
                Source.Log(level, Line(message));
            }
            catch (ObjectDisposedException) { /* logger disposed */ }
            catch (Exception) { /* logging never throws into game code */ }
        }
    }
}
