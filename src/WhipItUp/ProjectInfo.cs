// The mod's identity as the FensaroCore hub knows it.
namespace WhipItUp
{
    internal static class ProjectInfo
    {
        internal const string Guid = Plugin.ModGuid;
        internal const string Name = Plugin.ModName;
    }
}
