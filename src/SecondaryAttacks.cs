/*
 * Gives weapons that lack a usable secondary attack a cloned attack, taken from a donor item, from
 * the weapon's own primary, or from the item itself. It also scales the stamina cost of
 * secondaries by a setting and tracks cooldowns for each player and weapon family. Apply walks the
 * ObjectDB items, swaps each chosen item's shared m_secondaryAttack for a clone, and records the
 * original and the clone in Applied; Revert restores the original only where the clone is still
 * installed. RefreshAttacks always reverts before applying, so clones never stack. The Harmony
 * prefix on Humanoid.StartAttack asks StartHold whether a secondary may begin, and the postfix
 * starts the cooldown and hands the move to Moves. HUD info, tooltip lines and card text all read
 * the same Applied entries and cooldown table.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Equipment
{
    // Weapons without a secondary attack get one copied from a donor weapon;
    // secondary stamina costs and cooldowns are scaled by the settings.
    public static class SecondaryAttacks
    {
        /// <summary>
        /// One record per shared item data whose secondary this class replaced. Original is what
        /// Revert puts back. Copy is the clone installed, so an identity check against Copy shows
        /// whether the item still carries this class's attack.
        /// </summary>
        private sealed class Entry
        {
            public Attack Original;
            public Attack Copy;
            /// <summary>
            /// A donor prefab name, "primary" for charge holds built from the item's own primary,
            /// or "native" for the item's own secondary that was only stamina-scaled; Describe
            /// prints it.
            /// </summary>
            public string Donor;
            /// <summary>
            /// Unscaled stamina base from which Copy's stamina was computed with the current
            /// multiplier.
            /// </summary>
            public float DonorStamina;
            /// <summary>
            /// Set only for charge holds built from the primary attack; HasCharge looks for it.
            /// </summary>
            public bool Charge;
            /// <summary>
            /// Marks a native secondary that was only rescaled. GivenCount, HasApplied,
            /// OwnsSecondary and HasOwnedSecondary all ignore such entries.
            /// </summary>
            public bool Native;
            /// <summary>
            /// Set for Fist copies, whose stamina is always computed with multiplier 1 rather than
            /// the setting.
            /// </summary>
            public bool Flurry;
        }

        /// <summary>
        /// Keyed by the shared data object itself, so replacing its secondary changes it for every
        /// ItemData that references that object.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Entry> Applied =
            new Dictionary<ItemDrop.ItemData.SharedData, Entry>();
        /// <summary>
        /// Player ID to family to the Time.time at which that family's cooldown ends; cleared only
        /// by the teardown action.
        /// </summary>
        private static readonly Dictionary<long, Dictionary<WeaponFamily, float>> PlayerCooldowns =
            new Dictionary<long, Dictionary<WeaponFamily, float>>();

        /// <summary>
        /// These settings stay null until Init and again after teardown, and the properties below
        /// then fall back to disabled and to a multiplier of 1.
        /// </summary>
        private static Setting<bool> _on;
        private static Setting<float> _stamina;
        private static Setting<float> _cooldown;
        private static Harmony _harmony;

        /// <summary>Master switch.</summary>
        public static bool Enabled => !TranspileGuard.Off(typeof(SecondaryAttacks)) && _on != null && _on.Value;

        /// <summary>Secondaries this mod has given out.</summary>
        public static int GivenCount
        {
            // Counts entries on every call, skipping native rescales, so only copied or charge
            // secondaries are counted.
            get
            {
                var count = 0;
                foreach (var entry in Applied.Values) if (!entry.Native) count++;
                return count;
            }
        }

        /// <summary>
        /// Also true when the only entries are native stamina rescales.
        /// </summary>
        internal static bool HasSecondaryChanges => Applied.Count != 0;

        /// <summary>Global stamina scale applied to every secondary's stamina cost.</summary>
        public static float StaminaMultiplier => _stamina != null ? _stamina.Value : 1f;

        /// <summary>Global cooldown scale; 0 removes all weapon secondary cooldowns.</summary>
        public static float CooldownMultiplier => _cooldown != null ? _cooldown.Value : 1f;

        /// <summary>Registers the settings, tooltip, HUD provider and patches.</summary>
        public static void Init(SettingsPage page)
        {
            // The master toggle defaults to on.
            _on = page.Toggle("secondary_attacks", "Secondary attacks", true);
            // Default 1, range 0.25 to 2 in steps of 0.25, so stamina can be scaled but never
            // removed.
            _stamina = page.Slider("secondary_stamina", "Secondary attack stamina",
                1f, 0.25f, 2f, 0.25f);
            // Unlike stamina, the range reaches 0, and at 0 IsCooling and GetRemainingCooldown
            // report no cooldown at all.
            _cooldown = page.Slider("secondary_cooldown", "Secondary cooldown",
                1f, 0f, 2f, 0.25f);
            // Any change to these three settings re-runs the refresh, so new values reach the
            // installed attacks without a restart.
            _on.Changed += Refresh;
            _stamina.Changed += Refresh;
            _cooldown.Changed += Refresh;
            _harmony = new Harmony("miteren.cyribex.equipment.secondary");
            ItemTips.Building += AddTooltip;
            // Each Ledger action undoes the registration just made beside it.
            Ledger.Add("secondary attack tooltip", () => ItemTips.Building -= AddTooltip);
            TranspileGuard.PatchAll(_harmony, typeof(Patches), "equipment secondary attacks");
            HudShell.SecondaryProvider = GetSecondaryInfo;
            Ledger.Add("equipment secondary hud provider", () =>
            {
                // Clears the provider only if it is still this method, so a provider installed
                // later by other code is left in place.
                if (HudShell.SecondaryProvider == GetSecondaryInfo) HudShell.SecondaryProvider = null;
            });
            // Teardown restores every original secondary, drops cooldowns and the family cache,
            // and unsubscribes before nulling the settings, which makes Enabled false.
            Ledger.Add("equipment secondary attacks state", () =>
            {
                Revert();
                PlayerCooldowns.Clear();
                _familyCached = false;
                _familyShared = null;
                if (_on != null) _on.Changed -= Refresh;
                if (_stamina != null) _stamina.Changed -= Refresh;
                if (_cooldown != null) _cooldown.Changed -= Refresh;
                _on = null;
                _stamina = null;
                _cooldown = null;
            });
            // Moves is initialised through TranspileGuard.Start with the same settings page.
            TranspileGuard.Start(typeof(Moves), () => Moves.Init(page));
            // Applies the current settings at once, in case the item database already exists.
            Refresh();
        }

        // Last item's family, reused while its shared data is unchanged.
        private static ItemDrop.ItemData.SharedData _familyShared;
        /// <summary>
        /// Single-slot cache: the shared reference alone is not enough, because skill, animation
        /// state and item type are fields that can change in place, so all three are compared too.
        /// </summary>
        private static Skills.SkillType _familySkill;
        private static ItemDrop.ItemData.AnimationState _familyAnim;
        private static ItemDrop.ItemData.ItemType _familyItemType;
        private static bool _familyCached;
        private static WeaponFamily _family;

        /// <summary>Secondary family of a held item. The bare hands count as unarmed.</summary>
        public static WeaponFamily GetFamily(ItemDrop.ItemData item)
        {
            // Wands never count as a weapon family.
            if (item == null || item.m_shared == null || WandPrototype.IsWand(item))
                return WeaponFamily.None;
            var player = Player.m_localPlayer;
            // Bare hands are never cached. Their family depends on whether a weapon is held in
            // either hand, and the last argument is true only when none is.
            if (player != null && player.m_unarmedWeapon != null && item == player.m_unarmedWeapon.m_itemData)
            {
                var holdsWeapon = player.RightItem?.IsWeapon() == true || player.LeftItem?.IsWeapon() == true;
                return SecondaryRules.Family(null, null, false, false, !holdsWeapon);
            }
            var shared = item.m_shared;
            // A hit needs the same shared object and unchanged fields; any miss overwrites the
            // single slot, so alternating between two items recomputes each time.
            if (_familyCached
                && ReferenceEquals(shared, _familyShared)
                && shared.m_skillType == _familySkill
                && shared.m_animationState == _familyAnim
                && shared.m_itemType == _familyItemType)
                return _family;
            _familyShared = shared;
            _familySkill = shared.m_skillType;
            _familyAnim = shared.m_animationState;
            _familyItemType = shared.m_itemType;
            // Tools count as two-handed along with two-handed weapons.
            var twoHanded = shared.m_itemType == ItemDrop.ItemData.ItemType.Tool
                || shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            _family = SecondaryRules.Family(shared.m_skillType.ToString(), shared.m_animationState.ToString(),
                twoHanded, item.IsWeapon(), false);
            _familyCached = true;
            return _family;
        }

        /// <summary>0 allow, 1 cannot start, 2 cooling.</summary>
        internal static int StartHold(Player p)
        {
            // Only the local player is gated; other characters, a disabled feature and an empty
            // hand all return 0 (allow).
            if (p == null || p != Player.m_localPlayer || !Enabled) return 0;
            var item = p.GetCurrentWeapon();
            if (item == null) return 0;
            var family = GetFamily(item);
            if (family == WeaponFamily.None) return 0;
            // Fists without this class's flurry keep the game's own behaviour.
            if (family == WeaponFamily.Fist && !ShowsFlurry(item)) return 0;
            // Charge families are gated only while carrying this class's charge hold.
            if (MoveRules.Charges(family) && !HasCharge(item)) return 0;
            // A running cooldown blocks the start only when SecondaryRules.BlocksStart says so for
            // this family and Moves state; it is checked before Moves is asked, so a cooling
            // weapon reports 2 rather than 1.
            if (SecondaryRules.BlocksStart(family, Moves.Enabled) && IsCooling(p, family)) return 2;
            return Moves.CanStartSecondary(p, item) ? 0 : 1;
        }

        /// <summary>
        /// True while a recorded end time for this player and family is still ahead of Time.time,
        /// as judged by SecondaryRules.IsCooling.
        /// </summary>
        public static bool IsCooling(Player player, WeaponFamily family)
        {
            if (player == null || family == WeaponFamily.None || CooldownMultiplier <= 0f) return false;
            var playerId = player.GetPlayerID();
            Dictionary<WeaponFamily, float> cooldowns;
            // A player with no recorded cooldowns, or a null table, is never cooling.
            if (!PlayerCooldowns.TryGetValue(playerId, out cooldowns) || cooldowns == null) return false;
            float endTime;
            if (!cooldowns.TryGetValue(family, out endTime)) return false;
            return SecondaryRules.IsCooling(endTime, Time.time);
        }

        /// <summary>
        /// Same lookup as IsCooling but returns seconds left from SecondaryRules.RemainingTime; any
        /// missing data gives 0.
        /// </summary>
        public static float GetRemainingCooldown(Player player, WeaponFamily family)
        {
            if (player == null || family == WeaponFamily.None || CooldownMultiplier <= 0f) return 0f;
            var playerId = player.GetPlayerID();
            Dictionary<WeaponFamily, float> cooldowns;
            if (!PlayerCooldowns.TryGetValue(playerId, out cooldowns) || cooldowns == null) return 0f;
            float endTime;
            if (!cooldowns.TryGetValue(family, out endTime)) return 0f;
            return SecondaryRules.RemainingTime(endTime, Time.time);
        }

        public static float GetTotalCooldown(WeaponFamily family, Player player = null)
        {
            // The skill level is always read from the Pickaxes skill; with no player it is 0,
            // which is what the tooltips and card text get since they pass none.
            var skill = player == null ? 0f : player.GetSkillLevel(Skills.SkillType.Pickaxes);
            return SecondaryRules.CooldownDuration(SecondaryRules.BaseCooldown(family, skill),
                CooldownMultiplier);
        }

        /// <summary>
        /// Records the end time for the family; for example a duration of 8 at Time.time 100 stores
        /// 108.
        /// </summary>
        public static void TriggerCooldown(Player player, WeaponFamily family)
        {
            if (player == null || family == WeaponFamily.None) return;
            var duration = GetTotalCooldown(family, player);
            // A zero or negative duration, such as with the cooldown setting at 0, records nothing
            // and leaves any older end time as it was.
            if (duration <= 0f) return;
            var playerId = player.GetPlayerID();
            Dictionary<WeaponFamily, float> cooldowns;
            if (!PlayerCooldowns.TryGetValue(playerId, out cooldowns))
            {
                cooldowns = new Dictionary<WeaponFamily, float>();
                PlayerCooldowns[playerId] = cooldowns;
            }
            // A new trigger overwrites the previous end time instead of adding to it.
            cooldowns[family] = Time.time + duration;
        }

        /// <summary>
        /// Caches the icon names by enum value so the HUD does not build a new string every frame;
        /// 32 slots cover values 0 to 31.
        /// </summary>
        private static readonly string[] IconNames = new string[32];

        private static string IconName(WeaponFamily family)
        {
            // Pickaxes share the mace icon.
            if (family == WeaponFamily.Pickaxe) family = WeaponFamily.Mace;
            var index = (int)family;
            // Values outside the cache still get a name, built anew on each call.
            if (index < 0 || index >= IconNames.Length) return "secondary-" + family;
            return IconNames[index] ?? (IconNames[index] = "secondary-" + family);
        }

        private static Sprite Icon(ItemDrop.ItemData item, WeaponFamily family)
        {
            // Families chosen by UsesWeaponIcon show the item's own icon; the others, and items
            // without an icon, fall back to a named sprite asset.
            var icon = SecondaryRules.UsesWeaponIcon(family) ? ItemIcons.Get(item) : null;
            return icon != null ? icon : AssetSprites.Get(IconName(family));
        }

        /// <summary>
        /// Returns null when the HUD should show no secondary: no secondary animation, or HudShows
        /// rejects the case.
        /// </summary>
        public static HudShell.SecondaryAttackInfo GetSecondaryInfo(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return null;
            var attack = item.m_shared.m_secondaryAttack;
            if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation)) return null;
            var family = GetFamily(item);
            var player = Player.m_localPlayer;
            // Moves owns the secondary for every non-fist family while it is enabled, but for
            // fists only when this class gave them the flurry.
            var movesOwn = Moves.Enabled && (family != WeaponFamily.Fist || HasOwnedSecondary(item));
            // Fists without the flurry show no cooldown, so both remaining and total are forced to
            // 0.
            var flurryVacant = family == WeaponFamily.Fist && !movesOwn;
            var remaining = flurryVacant ? 0f : GetRemainingCooldown(player, family);
            // A running cooldown counts as ready, so the HUD keeps showing the countdown even when
            // Moves would not show the secondary yet.
            var ready = remaining > 0f || Moves.CanShowSecondary(player, item);
            if (!SecondaryRules.HudShows(family, Enabled, movesOwn, HasCharge(item), ready)) return null;
            var name = SecondaryRules.HudName(family, movesOwn);
            // Bound key: localization first, the input system as fallback.
            var rawKey = Localization.instance != null
                ? Localization.instance.GetBoundKeyString("SecondaryAttack", true)
                : null;
            // Falls back to the input system only when localization gave nothing.
            if (string.IsNullOrEmpty(rawKey) && ZInput.instance != null)
                rawKey = ZInput.instance.GetBoundKeyString("SecondaryAttack", true);
            var key = FormatBoundKey(rawKey);
            var totalCooldown = flurryVacant ? 0f : GetTotalCooldown(family, player);
            return new HudShell.SecondaryAttackInfo
            {
                Name = name,
                Icon = Icon(item, family),
                Key = key,
                RemainingSeconds = remaining,
                TotalSeconds = totalCooldown
            };
        }

        /// <summary>
        /// Maps both mouse-button naming styles to short labels; an empty or missing binding shows
        /// as the middle button.
        /// </summary>
        private static string FormatBoundKey(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "Mouse-3";
            if (raw == "MouseMiddle" || raw == "middleButton") return "Mouse-3";
            if (raw == "MouseLeft" || raw == "leftButton") return "Mouse-1";
            if (raw == "MouseRight" || raw == "rightButton") return "Mouse-2";
            return raw;
        }

        /// <summary>
        /// Settings changes and database loads go through AttackOverrides.Refresh rather than
        /// straight to RefreshAttacks.
        /// </summary>
        internal static void Refresh() => AttackOverrides.Refresh();

        /// <summary>
        /// True only for copied or charge secondaries, not for native rescales.
        /// </summary>
        internal static bool HasApplied(ItemDrop.ItemData.SharedData shared) =>
            Applied.TryGetValue(shared, out var entry) && !entry.Native;

        /// <summary>
        /// True for any tracked entry, native rescales included.
        /// </summary>
        internal static bool HasScaledSecondary(ItemDrop.ItemData.SharedData shared) =>
            Applied.ContainsKey(shared);

        /// <summary>The entry's saved attack, or the live one when untracked.</summary>
        internal static Attack Original(ItemDrop.ItemData.SharedData shared) =>
            Applied.TryGetValue(shared, out var entry) ? entry.Original : shared.m_secondaryAttack;

        /// <summary>
        /// Reverts before applying, so Original always records the game's attack and never an
        /// earlier clone. A missing or empty database returns early without reverting, so current
        /// entries stay until items exist.
        /// </summary>
        internal static void RefreshAttacks()
        {
            if (TranspileGuard.Off(typeof(SecondaryAttacks))) return;
            if (!Enabled)
            {
                // Turning the feature off ends running moves before the original attacks are
                // restored.
                Moves.EndAll();
                Revert();
                return;
            }
            var db = ObjectDB.instance;
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            Revert();
            Apply(db);
        }

        /// <summary>The bare hands' shared data from the local player or the player prefab.</summary>
        private static ItemDrop.ItemData.SharedData BareHandsShared()
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                var game = Game.instance;
                var fejd = FejdStartup.instance;
                var playerPrefab = game != null ? game.m_playerPrefab
                    : fejd != null ? fejd.m_playerPrefab : null;
                if (playerPrefab != null) player = playerPrefab.GetComponent<Player>();
            }
            if (player != null && player.m_unarmedWeapon != null)
                return player.m_unarmedWeapon.m_itemData.m_shared;
            return null;
        }

        private static void Apply(ObjectDB db)
        {
            var multiplier = StaminaMultiplier;
            var given = 0;
            // If no player object is found, the database's "PlayerUnarmed" prefab is used instead.
            var bareHands = BareHandsShared() ?? Shared(db, "PlayerUnarmed");
            var donors = new HashSet<ItemDrop.ItemData.SharedData>();
            // Holds the shared data of every item prefab now in the database; the native rescaling
            // pass later walks this set.
            var live = new HashSet<ItemDrop.ItemData.SharedData>();
            foreach (var prefab in db.m_items)
            {
                var itemDrop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                if (itemDrop != null) live.Add(itemDrop.m_itemData.m_shared);
            }
            // Forget entries for items the game no longer holds.
            var orphaned = new List<ItemDrop.ItemData.SharedData>();
            foreach (var shared in Applied.Keys)
                if (!live.Contains(shared)) orphaned.Add(shared);
            foreach (var shared in orphaned) Applied.Remove(shared);
            foreach (var prefab in db.m_items)
            {
                var itemDrop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                if (itemDrop == null) continue;
                var shared = itemDrop.m_itemData.m_shared;
                if (Applied.TryGetValue(shared, out var kept))
                {
                    kept.Copy.m_attackStamina = SecondaryRules.Stamina(kept.DonorStamina,
                        kept.Flurry ? 1f : multiplier);
                    continue;
                }
                // Bare hands are forced to Unarmed here, because GetFamily recognises them only
                // through the live local player.
                var family = ReferenceEquals(shared, bareHands)
                    ? WeaponFamily.Unarmed : GetFamily(itemDrop.m_itemData);
                // Charge families never get a donor: they either receive a charge hold or are
                // skipped.
                if (MoveRules.Charges(family))
                {
                    // A hold is built only while Moves is enabled and NeedsCharge finds a primary
                    // to charge from.
                    if (Moves.Enabled && shared.m_attack != null
                        && NeedsCharge(family, shared.m_attack, shared.m_secondaryAttack))
                    {
                        // The hold is the primary's clone with no attack type, no health cost, no
                        // looping and no per-burst use, so it keeps only the animation and the
                        // scaled stamina.
                        var hold = shared.m_attack.Clone();
                        hold.m_attackType = Attack.AttackType.None;
                        hold.m_attackHealth = 0f;
                        hold.m_attackHealthPercentage = 0f;
                        hold.m_attackStamina = SecondaryRules.Stamina(shared.m_attack.m_attackStamina,
                            multiplier);
                        hold.m_perBurstResourceUsage = false;
                        hold.m_loopingAttack = false;
                        Applied[shared] = new Entry
                        {
                            Original = shared.m_secondaryAttack,
                            Copy = hold,
                            Donor = "primary",
                            DonorStamina = shared.m_attack.m_attackStamina,
                            Charge = true
                        };
                        shared.m_secondaryAttack = hold;
                    }
                    continue;
                }
                // NeedsSecondary decides, from weapon type, primary and secondary animations,
                // family and Moves state, whether this item gets a secondary at all.
                if (!Eligible(shared, family, Moves.Enabled)) continue;
                // Axes get a secondary only while Moves is enabled.
                if (family == WeaponFamily.Axe && !Moves.Enabled) continue;
                ItemDrop.ItemData.SharedData donor;
                if (family == WeaponFamily.Axe)
                {
                    // Axes always borrow from the "SwordIron" item and are skipped when it is
                    // missing.
                    donor = Shared(db, "SwordIron");
                    if (donor == null) continue;
                }
                else if (!SecondaryRules.BorrowsDonor(family) || family == WeaponFamily.Sledge)
                {
                    donor = shared;
                }
                else
                {
                    // The other families look for a matching donor and are skipped when none
                    // qualifies.
                    donor = FindDonor(db, shared);
                    if (donor == null) continue;
                }
                Attack source;
                // Source choice: fists reuse their own primary, pickaxes their original primary
                // from AttackOverrides, families that neither are axes nor borrow a primary take
                // the donor's secondary, and the rest take the donor's primary through
                // AttackOverrides.
                if (family == WeaponFamily.Fist)
                    source = shared.m_attack;
                else if (family == WeaponFamily.Pickaxe)
                    source = AttackOverrides.OriginalPrimary(shared);
                else if (family != WeaponFamily.Axe && !MoveRules.BorrowsPrimary(family))
                    source = donor.m_secondaryAttack;
                else
                    source = AttackOverrides.DonorPrimary(shared, donor);
                // A source without an animation would give an empty secondary, so the item is
                // skipped and left untouched.
                if (source == null || string.IsNullOrEmpty(source.m_attackAnimation)) continue;
                var copy = source.Clone();
                // Axe and fist copies keep only the animation, with effects stripped.
                if (family == WeaponFamily.Axe || family == WeaponFamily.Fist)
                    UseAnimationOnly(copy);
                // Pickaxe copies pass their eitr and health costs through
                // FractureLineRules.Resource.
                if (family == WeaponFamily.Pickaxe)
                    UsePickaxeSource(copy);
                given++;
                donors.Add(donor);
                // For pickaxes the stamina base goes through the same resource rule, and that
                // value is also stored as DonorStamina.
                var donorStamina = family == WeaponFamily.Pickaxe
                    ? FractureLineRules.Resource(source.m_attackStamina)
                    : source.m_attackStamina;
                var flurry = family == WeaponFamily.Fist;
                copy.m_attackStamina = SecondaryRules.Stamina(donorStamina, flurry ? 1f : multiplier);
                Applied[shared] = new Entry
                {
                    Original = shared.m_secondaryAttack,
                    Copy = copy,
                    Donor = DonorName(db, donor),
                    DonorStamina = donorStamina,
                    Flurry = flurry
                };
                // Installed only after the entry is recorded, so Revert can always find the
                // original.
                shared.m_secondaryAttack = copy;
            }
            // Native rescaling runs only when the multiplier is not 1. It covers weapon types and
            // bows that still have their own secondary with an animation and were not handled
            // above.
            if (multiplier != 1f)
            {
                foreach (var shared in live)
                {
                    if (Applied.ContainsKey(shared)) continue;
                    if (!SecondaryRules.IsWeaponType(shared.m_itemType.ToString())
                        && shared.m_itemType != ItemDrop.ItemData.ItemType.Bow) continue;
                    var attack = shared.m_secondaryAttack;
                    if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation)) continue;
                    var copy = ScaleSecondary(attack, multiplier);
                    Applied[shared] = new Entry
                    {
                        Original = attack,
                        Copy = copy,
                        Donor = "native",
                        DonorStamina = attack.m_attackStamina,
                        Native = true
                    };
                    shared.m_secondaryAttack = copy;
                }
            }
            // Debug log of how many secondaries were given and how many distinct donors supplied
            // them.
            MwLog.Debug("secondary animations: " + given + " from " + donors.Count + " donors");
        }

        /// <summary>
        /// Treats a bow as a release case when its secondary has no attack type and the same
        /// animation as its primary; MoveRules.NeedsCharge decides the rest, and a null primary
        /// never needs a charge.
        /// </summary>
        internal static bool NeedsCharge(WeaponFamily family, Attack primary, Attack secondary)
        {
            var bowRelease = family == WeaponFamily.Bow && secondary != null
                && secondary.m_attackType == Attack.AttackType.None
                && secondary.m_attackAnimation == (primary != null ? primary.m_attackAnimation : null);
            return primary != null && MoveRules.NeedsCharge(primary.m_attackAnimation,
                secondary != null ? secondary.m_attackAnimation : null, bowRelease);
        }

        /// <summary>
        /// Clones the attack first, so the game's original keeps its own stamina and Revert can
        /// restore it as it was.
        /// </summary>
        internal static Attack ScaleSecondary(Attack original, float multiplier)
        {
            var copy = original.Clone();
            copy.m_attackStamina = SecondaryRules.Stamina(original.m_attackStamina, multiplier);
            return copy;
        }

        internal static void UseAnimationOnly(Attack copy)
        {
            // Appends "0" to the animation name when the attack has more than one chain level or
            // at least two random animations, before those counters are zeroed; for example an
            // animation A with 3 chain levels becomes A0.
            if (copy.m_attackChainLevels > 1 || copy.m_attackRandomAnimations >= 2) copy.m_attackAnimation += "0";
            copy.m_attackChainLevels = 0;
            copy.m_attackRandomAnimations = 0;
            copy.m_lastChainDamageMultiplier = 1f;
            // No attack type, projectile, item consumption or per-burst use remains, so the copy
            // plays its animation without the source's own hit, shot or ammo use.
            copy.m_attackType = Attack.AttackType.None;
            copy.m_attackProjectile = null;
            copy.m_consumeItem = false;
            copy.m_perBurstResourceUsage = false;
        }

        /// <summary>
        /// Passes eitr, health and health-percentage costs through FractureLineRules.Resource.
        /// </summary>
        internal static void UsePickaxeSource(Attack copy)
        {
            copy.m_attackEitr = FractureLineRules.Resource(copy.m_attackEitr);
            copy.m_attackHealth = FractureLineRules.Resource(copy.m_attackHealth);
            copy.m_attackHealthPercentage = FractureLineRules.Resource(copy.m_attackHealthPercentage);
        }

        /// <summary>
        /// True only for a non-native entry whose clone is still installed; if other code replaced
        /// the secondary since, this class no longer owns it.
        /// </summary>
        internal static bool OwnsSecondary(ItemDrop.ItemData.SharedData shared) =>
            shared != null && Applied.TryGetValue(shared, out var entry)
            && !entry.Native && ReferenceEquals(shared.m_secondaryAttack, entry.Copy);

        /// <summary>
        /// Also checks the entry of the drop prefab's shared data, for items whose own shared
        /// object is not tracked; that path also needs AttackOverrides.HasLiveSecondary.
        /// </summary>
        internal static bool HasOwnedSecondary(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            if (OwnsSecondary(item.m_shared)) return true;
            var dropShared = item.m_dropPrefab != null
                ? item.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData : null;
            return dropShared?.m_shared != null && Applied.TryGetValue(dropShared.m_shared, out var entry)
                && !entry.Native && AttackOverrides.HasLiveSecondary(item);
        }

        /// <summary>
        /// Same two paths as HasOwnedSecondary but requires a charge entry; the first path also
        /// needs the hold to be installed.
        /// </summary>
        internal static bool HasCharge(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            if (Applied.TryGetValue(item.m_shared, out var entry) && entry.Charge
                && ReferenceEquals(item.m_shared.m_secondaryAttack, entry.Copy)) return true;
            var dropShared = item.m_dropPrefab != null
                ? item.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData : null;
            return dropShared?.m_shared != null
                && Applied.TryGetValue(dropShared.m_shared, out entry) && entry.Charge
                && AttackOverrides.HasLiveSecondary(item);
        }

        /// <summary>
        /// Restores only where the clone is still installed, leaving secondaries that other code
        /// replaced since. It clears every entry either way.
        /// </summary>
        private static void Revert()
        {
            foreach (var pair in Applied)
            {
                if (ReferenceEquals(pair.Key.m_secondaryAttack, pair.Value.Copy))
                    pair.Key.m_secondaryAttack = pair.Value.Original;
            }
            Applied.Clear();
        }

        /// <summary>
        /// Adapts the shared data to the plain values that SecondaryRules.NeedsSecondary takes.
        /// </summary>
        private static bool Eligible(ItemDrop.ItemData.SharedData shared, WeaponFamily family,
            bool movesEnabled) => SecondaryRules.NeedsSecondary(
                SecondaryRules.IsWeaponType(shared.m_itemType.ToString()),
                shared.m_attack == null ? null : shared.m_attack.m_attackAnimation,
                shared.m_secondaryAttack == null ? null : shared.m_secondaryAttack.m_attackAnimation,
                family, movesEnabled);
        /// <summary>
        /// Asks SecondaryRules for candidate donor names by skill. A candidate must exist, be
        /// untracked, match item type and animation state, and have an animated secondary. Items
        /// already given a clone earlier in the same Apply pass are tracked, so copies are never
        /// copied on.
        /// </summary>
        private static ItemDrop.ItemData.SharedData FindDonor(ObjectDB db,
            ItemDrop.ItemData.SharedData target)
        {
            var chosen = SecondaryRules.ChooseDonor(SecondaryRules.DonorsFor(target.m_skillType.ToString()), name =>
            {
                var candidate = Shared(db, name);
                return candidate != null
                    && !Applied.ContainsKey(candidate)
                    && candidate.m_itemType == target.m_itemType
                    && candidate.m_animationState == target.m_animationState
                    && candidate.m_secondaryAttack != null
                    && !string.IsNullOrEmpty(candidate.m_secondaryAttack.m_attackAnimation);
            });
            // The chosen name is looked up again to return its shared data; null when no candidate
            // qualified.
            return chosen != null ? Shared(db, chosen) : null;
        }

        /// <summary>
        /// Null when the prefab is missing or has no ItemDrop.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Shared(ObjectDB db, string prefab)
        {
            var template = db.GetItemPrefab(prefab);
            var itemDrop = template == null ? null : template.GetComponent<ItemDrop>();
            return itemDrop == null ? null : itemDrop.m_itemData.m_shared;
        }

        private static string DonorName(ObjectDB db, ItemDrop.ItemData.SharedData shared)
        {
            // Empty string when the shared data matches no prefab.
            var prefab = db.GetItemPrefab(shared);
            return prefab != null ? prefab.name : "";
        }

        /// <summary>One-line state for the diagnose command.</summary>
        public static string Describe(string prefab)
        {
            var db = ObjectDB.instance;
            var shared = db == null ? null : Shared(db, prefab);
            if (shared == null) return "no item " + prefab;
            var attack = shared.m_secondaryAttack;
            var entryFound = Applied.TryGetValue(shared, out var entry);
            // The family comes from a throwaway ItemData, which never matches the local player's
            // bare hands and so goes through the shared-data path and its cache.
            var family = GetFamily(new ItemDrop.ItemData { m_shared = shared });
            return "animation=" + (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation)
                    ? "none" : attack.m_attackAnimation)
                + " stamina=" + (attack == null ? 0f : attack.m_attackStamina).ToString("0.0")
                + " given=" + entryFound
                + (entryFound ? " donor=" + entry.Donor : "")
                + " family=" + family
                + " skill=" + shared.m_skillType
                + " state=" + shared.m_animationState;
        }

        /// <summary>
        /// Flurry shows only when Moves is enabled and this class gave the fist its secondary.
        /// </summary>
        private static bool ShowsFlurry(ItemDrop.ItemData item) => Moves.Enabled
            && GetFamily(item) == WeaponFamily.Fist && HasOwnedSecondary(item);

        private static bool ShowsCleavingArc(ItemDrop.ItemData item) => Moves.Enabled
            && GetFamily(item) == WeaponFamily.Axe && HasOwnedSecondary(item);

        /// <summary>
        /// Unlike the other two, Skyward Thrust shows for any sword that has a secondary, whether
        /// or not this class gave it.
        /// </summary>
        private static bool ShowsSkywardThrust(ItemDrop.ItemData item) => Moves.Enabled
            && GetFamily(item) == WeaponFamily.Sword && item.HaveSecondaryAttack();

        /// <summary>
        /// Adds at most one bonus line, in the order Skyward Thrust, Flurry, Cleaving Arc.
        /// Cooldowns are computed without a player, so they use skill 0, and a cooldown of 0 picks
        /// the text without one.
        /// </summary>
        private static void AddTooltip(ItemDrop.ItemData item, ItemTooltip tooltip)
        {
            if (ShowsSkywardThrust(item))
            {
                var skywardCooldown = GetTotalCooldown(WeaponFamily.Sword);
                var skywardValue = skywardCooldown > 0f
                    ? Lang.T("equipment.tooltip_skyward_thrust_short",
                        "Launches a foe, next hit deals 1.5× damage, {0:0.##} s cooldown", skywardCooldown)
                    : Lang.T("equipment.tooltip_skyward_thrust_no_cooldown",
                        "Launches a foe, next hit deals 1.5× damage");
                tooltip.Bonuses.Add((SecondaryRules.AttackName(WeaponFamily.Sword), skywardValue));
                return;
            }
            if (ShowsFlurry(item))
            {
                var flurryCooldown = GetTotalCooldown(WeaponFamily.Fist);
                var flurryValue = flurryCooldown > 0f
                    ? Lang.T("equipment.tooltip_flurry_short",
                        "Three strikes, third staggers, {0:0.##} s cooldown", flurryCooldown)
                    : Lang.T("equipment.tooltip_flurry_no_cooldown",
                        "Three strikes, third staggers");
                tooltip.Bonuses.Add((SecondaryRules.AttackName(WeaponFamily.Fist), flurryValue));
                return;
            }
            if (!ShowsCleavingArc(item)) return;
            var cooldown = GetTotalCooldown(WeaponFamily.Axe);
            var value = cooldown > 0f
                ? Lang.T("equipment.tooltip_cleaving_arc_short",
                    "240° arc within 4 m, {0:0.##} s cooldown", cooldown)
                : Lang.T("equipment.tooltip_cleaving_arc_no_cooldown",
                    "240° arc within 4 m");
            tooltip.Bonuses.Add((Lang.T("equipment.tooltip_cleaving_arc", "Cleaving Arc"), value));
        }

        /// <summary>
        /// Same order and cooldown rule as AddTooltip, but with the long text; empty when none of
        /// the three moves applies.
        /// </summary>
        public static string CardEffect(ItemDrop.ItemData item)
        {
            if (ShowsSkywardThrust(item))
            {
                var cooldown = GetTotalCooldown(WeaponFamily.Sword);
                return cooldown > 0f
                    ? Lang.T("equipment.tooltip_skyward_thrust_full",
                        "Skyward Thrust: Launches the first enemy within 3 m for about a second. "
                        + "It cannot act, and your next hit deals 1.5 times damage. Heavy enemies "
                        + "and bosses are staggered instead. Cooldown: {0:0.##} s.", cooldown)
                    : Lang.T("equipment.tooltip_skyward_thrust_full_no_cooldown",
                        "Skyward Thrust: Launches the first enemy within 3 m for about a second. "
                        + "It cannot act, and your next hit deals 1.5 times damage. Heavy enemies "
                        + "and bosses are staggered instead.");
            }
            if (ShowsFlurry(item))
            {
                var cooldown = GetTotalCooldown(WeaponFamily.Fist);
                return cooldown > 0f
                    ? Lang.T("equipment.tooltip_flurry_full",
                        "Flurry: Three strikes within 2 m for 60% weapon damage each. "
                        + "The third staggers. Each costs one primary swing's stamina. "
                        + "Cooldown: {0:0.##} s.", cooldown)
                    : Lang.T("equipment.tooltip_flurry_full_no_cooldown",
                        "Flurry: Three strikes within 2 m for 60% weapon damage each. "
                        + "The third staggers. Each costs one primary swing's stamina.");
            }
            if (!ShowsCleavingArc(item)) return "";
            var arcCooldown = GetTotalCooldown(WeaponFamily.Axe);
            return arcCooldown > 0f
                ? Lang.T("equipment.tooltip_cleaving_arc_full",
                    "Cleaving Arc: Hits once per enemy in a 240° arc within 4 m for "
                    + "85% primary damage and 2× stagger. Cooldown: {0:0.##} s.", arcCooldown)
                : Lang.T("equipment.tooltip_cleaving_arc_full_no_cooldown",
                    "Cleaving Arc: Hits once per enemy in a 240° arc within 4 m for "
                    + "85% primary damage and 2× stagger.");
        }

        /// <summary>Game patches for tooltips, item database loads and secondary attack starts.</summary>
        private static class Patches
        {
            // Appends the Cleaving Arc line to the item tooltip.
            [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
            [HarmonyPostfix]
            private static void SecondaryTooltip(ItemDrop.ItemData item, bool appending,
                ref string __result)
            {
                // Skipped while the tooltip is being appended to or while ItemTips reads the
                // game's own details, so the line is added only once.
                if (!appending && !ItemTips.ReadingNativeDetails(item)
                    && ShowsCleavingArc(item)) __result += "\n" + CleavingArcRules.ShownTooltip;
            }

            /// <summary>
            /// Reapplies after the item database wakes, through SafeRegister.Run under a label.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), "Awake")]
            [HarmonyPostfix]
            private static void Awake() => SafeRegister.Run("SecondaryAttacks.Awake", Refresh);

            /// <summary>
            /// Reapplies after the database copies another's items, which can replace the shared
            /// data.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
            [HarmonyPostfix]
            private static void CopyOtherDB() => SafeRegister.Run("SecondaryAttacks.CopyOtherDB", Refresh);

            [HarmonyPatch(typeof(Humanoid), "StartAttack")]
            [HarmonyPrefix]
            private static bool StartAttackPrefix(Humanoid __instance,
                Character target, bool secondaryAttack, ref bool __result, bool __runOriginal = true)
            {
                // When an earlier prefix has already skipped the original, this one skips too and
                // leaves that result alone.
                if (!__runOriginal) return false;
                // Primary attacks and allowed secondaries run the game's method unchanged.
                if (!secondaryAttack || StartHold(__instance as Player) == 0) return true;
                // A blocked secondary reports failure and skips the game's method, for both the
                // cannot-start and cooling results.
                __result = false;
                return false;
            }

            [HarmonyPatch(typeof(Humanoid), "StartAttack")]
            [HarmonyPostfix]
            private static void StartAttackPostfix(Humanoid __instance, Character target,
                bool secondaryAttack, bool __result)
            {
                // Acts only after a secondary attack actually started.
                if (!secondaryAttack || !__result) return;
                if (!(__instance is Player player) || player != Player.m_localPlayer) return;
                if (!Enabled) return;
                var item = player.GetCurrentWeapon();
                if (item == null) return;
                var family = GetFamily(item);
                // Repeats StartHold's gating, apart from the cooldown check, so cooldowns and
                // moves start only for secondaries this class manages.
                if (family == WeaponFamily.None || family == WeaponFamily.Fist && !ShowsFlurry(item)) return;
                if (MoveRules.Charges(family) && !HasCharge(item)) return;
                // CooldownAtStart decides, per family and Moves state, whether the cooldown begins
                // as the attack starts.
                if (SecondaryRules.CooldownAtStart(family, Moves.Enabled)) TriggerCooldown(player, family);
                Moves.OnSecondaryStarted(player, item, family);
            }
        }
    }
}
