using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using FensaroCore.Common;
using UnityEngine;

namespace FensaroCore.Features
{
    /// <summary>
    /// Marks a static method that a test harness may call by name, with its arguments given as
    /// text. The return value, or the exception, is the answer.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    internal sealed class TestHookAttribute : Attribute
    {
        internal string Name { get; private set; }

        internal TestHookAttribute(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// The place where the in-game tests are played: flat, open ground away from the start.
    /// </summary>
    internal static class TestArena
    {
        internal static readonly Vector3 Position = new Vector3(100f, 0f, 100f);

        /// <summary>
        /// Moves the local player to the arena and says where, or that there is no player.
        /// </summary>
        internal static string MovePlayer()
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                ModLog.Verbose("TestArena: no local player to move");
                return "no local player - start a world first";
            }
            p.transform.position = Position;
            string where = "moved " + p.GetPlayerName() + " to the arena at " + Position.ToString("F1");
            ModLog.Verbose("TestArena: " + where);
            return where;
        }
    }

    /// <summary>
    /// Runs a class of in-game checks: every static method of it that takes no argument and
    /// returns its verdict as text ("PASS: ...", "FAIL: ...", "SKIP: ...").
    /// </summary>
    internal static class TestLabSupport
    {
        /// <summary>
        /// Runs each check in declaration order and returns a summary line followed by every
        /// verdict. A check that throws is a FAIL. With log set, each verdict is written to the
        /// log too.
        /// </summary>
        internal static string RunInGameTests(Type tests, bool log)
        {
            List<string> lines = new List<string>();
            int pass = 0, fail = 0, skip = 0;
            foreach (MethodInfo m in tests.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(x => x.ReturnType == typeof(string) && x.GetParameters().Length == 0 && !x.IsSpecialName).OrderBy(x => x.MetadataToken))
            {
                string verdict;
                try { verdict = (string)m.Invoke(null, null) ?? "FAIL: no verdict"; }
                catch (TargetInvocationException e) { verdict = "FAIL: " + (e.InnerException ?? e).GetType().Name + ": " + (e.InnerException ?? e).Message; }
                if (verdict.StartsWith("PASS", StringComparison.Ordinal)) pass++;
                else if (verdict.StartsWith("SKIP", StringComparison.Ordinal)) skip++;
                else fail++;
                string line = m.Name + " " + verdict;
                lines.Add(line);
                if (log) ModLog.Info("TestLab: " + line);
            }
            string summary = tests.Name + ": " + lines.Count + " check(s), " + pass + " PASS, " + fail + " FAIL, " + skip + " SKIP";
            if (log) ModLog.Info("TestLab: " + summary);
            lines.Insert(0, summary);
            return string.Join("\n", lines.ToArray());
        }
    }
}
