// Stand-in keys of the game's ZDOVars (Valheim) that only the creature classes use, not the real ones.
public static partial class ZDOVars
{
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
}
