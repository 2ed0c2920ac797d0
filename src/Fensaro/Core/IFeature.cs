namespace FensaroCore.Core
{
    /// <summary>
    /// One part of a mod that can be switched on and off while the game runs.
    /// </summary>
    internal interface IFeature
    {
        /// <summary>
        /// Short name of the part, such as <c>whip</c>.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Whether the settings want the part on right now.
        /// </summary>
        bool IsEnabled();

        /// <summary>
        /// Switches the part on. True when it runs.
        /// </summary>
        bool Start();

        /// <summary>
        /// Switches the part off. True when it stopped.
        /// </summary>
        bool Stop();
    }
}
