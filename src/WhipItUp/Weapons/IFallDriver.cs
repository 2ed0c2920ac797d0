namespace WhipItUp.Weapons
{
    /// <summary>
    /// Sets a FallChains' knobs for one frame (Override, Pull, GravityScale, Snap, Grounded). It
    /// sits on the same object as the chains, which call Drive once per LateUpdate after putting
    /// the knobs back to their defaults.
    /// </summary>
    internal interface IFallDriver
    {
        void Drive(FallChains chains, float dt);
    }
}
