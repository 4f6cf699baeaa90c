namespace CyriBex.Equipment
{
    /// <summary>Pure warmth decisions, asserted without the game or storage.</summary>
    public static class WarmRules
    {
        /// <summary>A configuration identity always tied to its translated choice.</summary>
        public const string FreezingCold = "Cold";
        /// <summary>Torches never protect in freezing weather.</summary>
        public const string FreezingOff = "Off";
        /// <summary>The offered freezing-weather choices.</summary>
        public static readonly string[] FreezingChoices = new[]{FreezingCold, FreezingOff};

        /// <summary>Only an enabled lit torch against a configured cold or freezing target.</summary>
        public static bool Protects(bool on, bool lit, bool freezing, string freezingMode)
        {
            // A disabled feature or an unlit torch never protects, whatever the weather.
            if (!on || !lit) return false;
            // Outside freezing weather, any enabled lit torch protects. During freezing it
            // protects only when the mode is Cold; Off leaves the bearer unprotected.
            return !freezing || freezingMode == FreezingCold;
        }

        /// <summary>Freezing stands while held within ambient heat. Cold reads only this value.</summary>
        public static bool Freezing(bool freezing, bool protectsFreezing, bool nearFire)
            { return freezing && (!protectsFreezing || nearFire); }

        /// <summary>Outside freezing a protecting torch clears cold; during freezing a protected bearer away from the fire's heat reads cold instead.</summary>
        public static bool Cold(bool cold, bool freezing, bool protectsCold, bool protectsFreezing, bool nearFire)
            { return freezing ? cold || protectsFreezing && !nearFire : cold && !protectsCold; }
        /// <summary>Only a held, currently burning torch; a durability fuel exhausts at zero.</summary>
        public static bool IsLit(bool isTorch, bool useDurability, float durability)
            { return isTorch && (!useDurability || durability > 0f); }
    }
}
