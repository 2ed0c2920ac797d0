// Names the way this version is put together, for the start-up summary line.
namespace WhipItUp.Core
{
    internal static class Architecture
    {
        // Each part is a feature that the installer starts and stops to match the settings.
        internal const string Tag = "features";
    }
}
