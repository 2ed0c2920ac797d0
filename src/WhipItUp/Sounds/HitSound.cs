namespace WhipItUp.Sounds
{
    /// <summary>
    /// Which hit sound a family's items play: the paddle's slap, the flogger's hard slap or the
    /// whip's gloved slap. WeaponSounds falls back to the slap when the other clip is missing.
    /// </summary>
    internal enum HitSound
    {
        Slap,
        FloggerSlap,
        WhipSlap,
    }
}
