using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace FensaroCore.Common
{
    /// <summary>
    /// One tunable number of a mod.
    /// </summary>
    internal sealed class Tunable<T>
    {
        /// <summary>
        /// Config file key name of the setting.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Config file section of the setting.
        /// </summary>
        public string Section { get; private set; }

        /// <summary>
        /// Config file help text of the setting.
        /// </summary>
        public string Description { get; private set; }

        private readonly T _fixed;
        private T _value;

        /// <summary>
        /// The fixed base value of the setting.
        /// </summary>
        public T Default { get { return _fixed; } }

        /// <summary>
        /// True when the setting was linked to a config entry of another mod.
        /// </summary>
        public bool External { get; private set; }

        /// <summary>
        /// Lower limit of the setting.
        /// </summary>
        public object Min { get; private set; }

        /// <summary>
        /// Upper limit of the setting.
        /// </summary>
        public object Max { get; private set; }

        /// <summary>
        /// Defines a setting. section/name is the config file entry; value is the fixed base value.
        /// </summary>
        public Tunable(string section, string name, T value, string description = "")
        {
            Section = section;
            Name = name;
            Description = description ?? "";
            _fixed = value;
            _value = value;
        }

        /// <summary>
        /// Defines a setting that is limited to a range.
        /// </summary>
        public Tunable(string section, string name, T value, T min, T max, string description = "")
            : this(section, name, value, description)
        {
            if (Comparer<T>.Default.Compare(min, max) > 0) { T t = min; min = max; max = t; }   // If backwards, swap.
            Min = min; Max = max;
            _fixed = Clamp(value);
            _value = _fixed;
        }

        // Limits the value into the range when there are limits.
        private T Clamp(T v)
        {
            if (Min == null || Max == null) return v;
            var cmp = Comparer<T>.Default;
            if (cmp.Compare(v, (T)Min) < 0) return (T)Min;
            if (cmp.Compare(v, (T)Max) > 0) return (T)Max;
            return v;
        }

        /// <summary>
        /// Marks the setting as linked to a config entry of another mod.
        /// </summary>
        public Tunable<T> SetFromConfigOf(string mod)
        {
            External = true; ModLog.Verbose("Tunable: " + Section + "." + Name + " is set from the config of " + mod); return this;
        }

        /// <summary>
        /// Current value of the setting.
        /// </summary>
        public T Value
        {
            get { return _value; }
            set
            {
                T c = Clamp(value);
                if (!Equals(c, value)) ModLog.Verbose("Tunable: " + Section + "." + Name + " = " + value + " is outside " + Min + ".." + Max + ", using " + c);
                value = c;
                if (Equals(_value, value)) return;   // No change, nothing to do.
                T old = _value; _value = value;
                ModLog.Verbose("Tunable: " + Section + "." + Name + " = " + value + " (was " + old + ", fixed value " + _fixed + ")");
                var h = SettingChanged; if (h != null) h(this, EventArgs.Empty);   // Notifies the listeners.
            }
        }

        /// <summary>
        /// Sets back to the fixed base value.
        /// </summary>
        public bool Reset() { Value = _fixed; return Equals(_value, _fixed); }   // True when recovered.
        public event EventHandler SettingChanged;

        /// <summary>
        /// Section, name and current value of the setting as text.
        /// </summary>
        public override string ToString()
        {
            return Section + "." + Name + " = " + _value;
        }
    }
}
