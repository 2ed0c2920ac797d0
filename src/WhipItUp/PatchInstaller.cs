// The Harmony step of the plugin's Awake. A HarmonyException is logged and
// reported as false; other exceptions propagate to the caller.
using System.Reflection;
using HarmonyLib;
using FensaroCore.Common;

namespace WhipItUp
{
    internal static class PatchInstaller
    {
        // Patches everything this assembly declares and logs what Harmony did.
        internal static bool Apply(string harmonyId, Assembly assembly)
        {
            try
            {
                Harmony harmony = new Harmony(harmonyId);
                harmony.PatchAll(assembly);
                // n counts the methods that GetPatchedMethods reports for this instance's Harmony
                // id, and that count goes into the summary line.
                int n = 0;
                foreach (MethodBase m in harmony.GetPatchedMethods())
                {
                    n++;
                    // A method without a declaring type prints as ".Name", because concatenating
                    // null adds nothing.
                    ModLog.Verbose("PatchInstaller: patched " + (m.DeclaringType != null ? m.DeclaringType.ToString() : null) + "." + m.Name);
                }
                ModLog.Verbose("PatchInstaller: Harmony patched " + n + " method(s)");
                return true;
            }
            catch (HarmonyException e)
            {
                ModLog.Error("PatchInstaller: Harmony PatchAll failed - sounds, flat upgrade cost, " +
                    "whip hit-stop and whip grab may not work. " + e.GetType().Name + ": " + e.Message);
                // The error has already been logged, and the caller receives false and decides
                // whether to go on.
                return false;
            }
        }
    }
}
