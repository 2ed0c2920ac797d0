/*
 * The FensaroCore plug-in: the shared library of the FENSARO mods, loaded before them. It holds
 * the player still while a menu is open, routes the UI log into the mod log and runs the hub
 * window.
 */
using BepInEx;
using FensaroCore.Common;
using FensaroCore.Features.Hub;
using FensaroCore.Ui;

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
            UiLog.VerboseSink = s => ModLog.Verbose(s);
            UiLog.WarnSink = s => ModLog.Warn(s);
            UiLog.ErrorSink = s => ModLog.Error(s);
            UiInputLock.Install(Guid);
            ModLog.Verbose("FensaroCore " + Version + " loaded");
        }

        private void Update()
        {
            HubWindow.Tick();
        }

        private void OnDestroy()
        {
            HubWindow.Close("shutdown");
        }
    }
}
