using BepInEx.Configuration;

namespace CyriBex.Equipment
{
    /// <summary>The rarity section's config-file migrations, run once at Init.</summary>
    internal static class RarityConfig
    {
        /// <summary>One-time raise of the craft-rarity defaults a config file written under the old values still carries. Its guard is a flag, not the values, so a later hand-set 1/0.5 is never overwritten.</summary>
        internal static void MigrateCraftDefaults(ConfigFile config)
        {
            bool saveOnConfigSet = config.SaveOnConfigSet;
            // Saving is held off so that Bind and the two writes do not each rewrite the file. One
            // Save at the end covers them all.
            config.SaveOnConfigSet = false;
            try
            {
                var done = config.Bind("Migrations", "rarity_craft_defaults_raised", false);
                // Once the flag is set, the migration never runs again.
                if (done.Value) return;

                config.TryGetEntry("Settings", "rarity_craft_chance", out ConfigEntry<float> chance);
                config.TryGetEntry("Settings", "rarity_craft_per_boss", out ConfigEntry<float> per);
                // Exact comparisons are safe here because 1 and 0.5 are exact in binary floating
                // point.
                if (chance.Value == 1f) chance.Value = 3f;
                if (per.Value == 0.5f) per.Value = 1.5f;
                done.Value = true;
                config.Save();
            }
            finally
            {
                // Restores the caller's setting on every path, including the early return.
                config.SaveOnConfigSet = saveOnConfigSet;
            }
        }
    }
}
