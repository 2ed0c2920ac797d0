/*
 * Builds ConfigDescription objects tagged with a sort Order, so entries made through First sit at
 * the top of their section and entries made through Last sit at the bottom in
 * BepInEx.ConfigurationManager.
 */
using BepInEx.Configuration;

namespace WhipItUp;

/// <summary>
/// Mirror of the ConfigurationManager attributes type - same name, same
/// public field - so BepInEx.ConfigurationManager, which resolves the type
/// by name, reads the Order of the entries built below.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    /// <summary>
    /// This must stay a public field named Order of type int? so the name-based lookup finds it,
    /// and null leaves the position unset.
    /// </summary>
    public int? Order;
}

/// <summary>
/// Factory helpers that build a <see cref="ConfigDescription"/> with an
/// explicit BepInEx.ConfigurationManager Order. Callers use
/// <c>ConfigOrder.First("…")</c> / <c>ConfigOrder.Last("…")</c> in place of
/// <c>new ConfigDescription("…", null)</c>.
///
/// First = 1000 (top of section), Last = -1000 (bottom of section).
/// </summary>
internal static class ConfigOrder
{
    /// <summary>
    /// First passes +1000 and Last passes -1000. First hands its acceptable values on to the
    /// description; Last passes null, so no value range is attached to the entry.
    /// </summary>
    public const int FirstOrder = 1_000;
    public const int LastOrder = -1_000;

    /// <summary>ConfigDescription that pins the entry to the top of its section
    /// (Order = <see cref="FirstOrder"/>).</summary>
    public static ConfigDescription First(string description, AcceptableValueBase acceptableValues = null) =>
        new ConfigDescription(description, acceptableValues, new ConfigurationManagerAttributes { Order = FirstOrder });

    /// <summary>ConfigDescription that pins the entry to the bottom of its
    /// section (Order = <see cref="LastOrder"/>).</summary>
    public static ConfigDescription Last(string description) =>
        new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = LastOrder });
}
