using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Equipment
{
    /// <summary>
    /// The special arrows' switch (MW_ArrowEmber, MW_ArrowWhistling, MW_ArrowThunder,
    /// MW_ArrowBramble; their effects are ArrowImpacts and EmberGround) and the plug-in's own item
    /// icons.
    /// </summary>
    public static class EmberArrow
    {
        private const string Bundle = "cyribex_models";
        private static Setting<bool> _on;

        /// <summary>Off when the transpile guard has disabled this feature, or the option is unset or off.</summary>
        public static bool Enabled => !TranspileGuard.Off(typeof(EmberArrow)) && _on != null && _on.Value;

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("special_arrows", "Special arrows", true);
            Ledger.Add("equipment special arrows", () => _on = null);
        }

        /// <summary>
        /// The prefab's icon from the plug-in's bundle (loaded by PackModels), e.g. MW_RingHearth
        /// reads Assets/mw_ringhearth_icon.png; null when there is none.
        /// </summary>
        public static Sprite LoadIcon(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            foreach (AssetBundle bundle in AssetBundle.GetAllLoadedAssetBundles())
                if (bundle != null && bundle.name == Bundle)
                    return bundle.LoadAsset<Sprite>("Assets/" + prefab.ToLowerInvariant() + "_icon.png");
            return null;
        }
    }
}
