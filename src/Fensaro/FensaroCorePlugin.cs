/*
 * The FensaroCore plug-in: the shared library of the FENSARO mods, loaded before them.
 */
using BepInEx;
using FensaroCore.Common;

namespace FensaroCore
{
    [BepInPlugin(Guid, Name, Version)]
    public class FensaroCorePlugin : BaseUnityPlugin
    {
        public const string Guid = "com.velvemex.FensaroCore";
        public const string Name = "FensaroCore";
        public const string Version = "1.2.1";

        private void Awake()
        {
            ModLog.Verbose("FensaroCore " + Version + " loaded");
        }
    }
}
