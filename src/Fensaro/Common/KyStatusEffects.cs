namespace FensaroCore.Common
{
    /// <summary>
    /// Status effects of the FENSARO mods, kept by the game's ObjectDB.
    /// </summary>
    internal static class KyStatusEffects
    {
        /// <summary>
        /// Registers a status effect with the game's ObjectDB. False when it is refused: no
        /// ObjectDB yet, no name, or the name is taken by another effect.
        /// </summary>
        internal static bool Add(StatusEffect se)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || se == null || string.IsNullOrEmpty(se.name)) { ModLog.Warn("KyStatusEffects: '" + (se != null ? se.name : "null") + "' refused (ObjectDB ready " + (db != null) + ")"); return false; }
            StatusEffect known = db.GetStatusEffect(se.name.GetStableHashCode());
            if (known != null && known != se) { ModLog.Warn("KyStatusEffects: '" + se.name + "' is already taken"); return false; }
            if (known == null) db.m_StatusEffects.Add(se);
            ModLog.Verbose("KyStatusEffects: '" + se.name + "' registered (" + db.m_StatusEffects.Count + " status effect(s))");
            return true;
        }
    }
}
