/*
 * Lets the local player hold two eligible one-handed weapons at once and alternate primary swings
 * between them. Init registers a toggle, applies the Harmony patches in Patches and registers
 * HandProvider so other equipment code can ask about off-hand fits and request a hand; a ledger
 * entry undoes this and replaces the per-character tables. Equipping is rerouted through
 * EquipHands, StartAttack's weapon lookup through ChooseWeapon, and the Attack.Start and
 * StartAttack patches pick the paired animation and flip Swings.NextOff after each primary swing.
 * Hide, death, show and inventory-load patches raise and lower Hands counters around native calls
 * so remembered hands survive them. Projectile patches carry the firing weapon and clamped damage
 * percentages from Setup to OnHit.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Equipment;

static class DualWield
{
    static Setting<bool> _on;
    static bool _patchFailed;
    /// <summary>
    /// False when any patch failed, when the guard switches the type off, or when Init has not run
    /// or teardown cleared the setting; most patch bodies check it first so the game falls back to
    /// native behaviour.
    /// </summary>
    public static bool Enabled => !_patchFailed && !TranspileGuard.Off(typeof(DualWield)) && _on != null && _on.Value;

    public static void Init(SettingsPage page)
    {
        _on = page.Toggle("dual_wield", "Dual wield", true, SettingPolicy.DependentPlayer);
        // Turning the toggle off while playing drops the local player's off-hand weapon through
        // Refresh.
        _on.Changed += Refresh;
        var harmony = new Harmony("miteren.cyribex.equipment.dualwield");
        var patch = TranspileGuard.Begin("equipment dual wield", harmony);
        patch.PatchAll(harmony, typeof(Patches));
        // Recorded once here; a failed patch keeps Enabled false until the teardown entry resets
        // the flag.
        _patchFailed = patch.Failed;
        IDisposable provider = HandEquipment.Current.Register(new HandProvider());
        Ledger.Add("equipment hand provider", provider.Dispose);
        // Teardown removes the off-hand weapon from a paired local player, then installs fresh
        // Swings, Hands and hit-source tables so a later Init starts without old per-character or
        // per-hit data.
        Ledger.Add("equipment dual wield state", () =>
        {
            _patchFailed = false;
            if (_on != null) _on.Changed -= Refresh;
            if (Player.m_localPlayer != null && Paired(Player.m_localPlayer))
                Player.m_localPlayer.UnequipItem(Player.m_localPlayer.LeftItem);
            _on = null;
            _swings = new ConditionalWeakTable<Humanoid, Swings>();
            _hands = new ConditionalWeakTable<Humanoid, Hands>();
            _hitWeapons = new AttackSourceRules();
        });
    }

    /// <summary>
    /// Example: a sword on the right and a knife on the left pair; a null slot, the same ItemData
    /// in both slots, or a non-OneHandedWeapon item does not. Enum values are compared by their
    /// names through DualWieldRules.
    /// </summary>
    static bool Pair(ItemDrop.ItemData main, ItemDrop.ItemData off)
    {
        return main != null && off != null && !ReferenceEquals(main, off) && DualWieldRules.CanPair(true,
            main.m_shared.m_itemType.ToString(), main.m_shared.m_skillType.ToString(),
            off.m_shared.m_itemType.ToString(), off.m_shared.m_skillType.ToString());
    }

    /// <summary>
    /// Only players can pair; other humanoids get false and keep native single-weapon handling.
    /// </summary>
    static bool Paired(Humanoid owner) => owner is Player && Pair(owner.RightItem, owner.LeftItem);

    static void Refresh()
    {
        if (TranspileGuard.Off(typeof(DualWield))) return;
        Player local = Player.m_localPlayer;
        // Only the left item is removed; the right-hand weapon stays equipped.
        if (!Enabled && local != null && Paired(local)) local.UnequipItem(local.LeftItem);
    }

    /// <summary>
    /// Scans ObjectDB on every call and returns the first item attack whose animation state is
    /// DualAxes and that has at least two chain levels; null means no paired animation exists,
    /// which turns off alternating swings and is passed to the equip and fit rules.
    /// </summary>
    static Attack Animation()
    {
        if (ObjectDB.instance == null) return null;
        foreach (var item in ObjectDB.instance.m_items)
        {
            var drop = item.GetComponent<ItemDrop>();
            if (drop == null) continue;
            var shared = drop.m_itemData.m_shared;
            if (shared.m_animationState == ItemDrop.ItemData.AnimationState.DualAxes && shared.m_attack.m_attackChainLevels >= 2)
                return shared.m_attack;
        }
        return null;
    }

    /// <summary>
    /// Called from the rewritten Humanoid.EquipItem; returning false leaves equipping to the native
    /// code. HandEquipRules.Choose sees both current hands, the hand requested through
    /// HandProvider.Request or Load, and whether a restore is running. The chosen hand's current
    /// item is unequipped first, then the new item goes into that slot and both hidden slots are
    /// cleared.
    /// </summary>
    static bool EquipHands(Humanoid owner, ItemDrop.ItemData item, bool triggerEquipEffects)
    {
        if (!Enabled || owner is not Player) return false;
        var hands = _hands.GetOrCreateValue(owner);
        var choice = HandEquipRules.Choose(true, Animation() != null,
            owner.RightItem, owner.LeftItem, item, hands.Requested, hands.Restore > 0);
        if (choice == EquipHand.None) return false;
        owner.UnequipItem(choice == EquipHand.Main ? owner.RightItem : owner.LeftItem, triggerEquipEffects);
        if (choice == EquipHand.Main) owner.m_rightItem = item;
        else owner.m_leftItem = item;
        owner.m_hiddenRightItem = null;
        owner.m_hiddenLeftItem = null;
        return true;
    }

    /// <summary>
    /// Replaces StartAttack's GetCurrentWeapon call. Secondary is stored for Animate, which runs
    /// later in the same attack. When either hand differs from the cached pair, NextOff resets so
    /// the first swing with a new pair uses the main hand.
    /// </summary>
    static ItemDrop.ItemData ChooseWeapon(Humanoid owner, bool secondaryAttack)
    {
        if (!Enabled || !Paired(owner) || Animation() == null) return owner.GetCurrentWeapon();
        var swings = _swings.GetOrCreateValue(owner);
        swings.Secondary = secondaryAttack;
        if (!ReferenceEquals(swings.Main, owner.RightItem) || !ReferenceEquals(swings.Off, owner.LeftItem))
        {
            swings.Main = owner.RightItem;
            swings.Off = owner.LeftItem;
            swings.NextOff = false;
        }
        // Example: NextOff true with a primary attack gives LeftItem; the same state with
        // secondaryAttack true gives RightItem.
        return DualWieldRules.DamageSource(true, !secondaryAttack && swings.NextOff, owner.RightItem, owner.LeftItem);
    }

    /// <summary>
    /// Diagnostic line; each player access is null-conditional, so a null player prints empty
    /// fields instead of throwing.
    /// </summary>
    internal static string Describe(Player p) =>
        "dual_wield=" + Enabled + " paired=" + (p != null && Paired(p)) + " animation=" + (Animation()?.m_attackAnimation ?? "none") +
        " main=" + p?.RightItem?.m_dropPrefab?.name + " off=" + p?.LeftItem?.m_dropPrefab?.name +
        " attack=" + p?.m_currentAttack?.GetWeapon()?.m_dropPrefab?.name +
        " mainDurability=" + p?.RightItem?.m_durability + " offDurability=" + p?.LeftItem?.m_durability +
        " stamina=" + p?.GetStamina() + " blocker=" + p?.GetCurrentBlocker()?.m_dropPrefab?.name;

    /// <summary>
    /// Maps each HitData built by an Attack to that attack's weapon; filled by HitSource and read
    /// by HitWeapon.
    /// </summary>
    static AttackSourceRules _hitWeapons = new AttackSourceRules();
    /// <summary>
    /// Per-character swing state: the pair last seen by ChooseWeapon, whether the next primary
    /// swing uses the off hand, and whether the current attack is secondary.
    /// </summary>
    sealed class Swings
    {
        public ItemDrop.ItemData Main, Off;
        public bool NextOff, Secondary;
    }
    /// <summary>
    /// Preserve and Restore are nesting counters raised around native hide, death, show and load
    /// calls; Requested is the hand a caller asked for.
    /// </summary>
    sealed class Hands
    {
        public int Preserve, Restore;
        public EquipHand Requested;
        /// <summary>
        /// Scopes nest: each disposal puts back the value active when its scope opened, so an inner
        /// request hands control back to the outer one. Any role other than Main or Off clears the
        /// request.
        /// </summary>
        public IDisposable Request(HandRole role)
        {
            var previous = Requested;
            Requested = role == HandRole.Main ? EquipHand.Main : role == HandRole.Off ? EquipHand.Off : EquipHand.None;
            return new HandScope(() => Requested = previous);
        }
        public IDisposable Restoring() { Restore++; return new HandScope(() => Restore--); }
    }

    /// <summary>
    /// Weapon and clamped ranged and unarmed percentages captured when a projectile is set up.
    /// </summary>
    sealed class Flight
    {
        public ItemDrop.ItemData Weapon;
        public float Ranged, Unarmed;
    }

    /// <summary>
    /// Weak keys let entries go away together with their projectile or character.
    /// </summary>
    static readonly ConditionalWeakTable<Projectile, Flight> _flights = new ConditionalWeakTable<Projectile, Flight>();
    /// <summary>
    /// One entry per OnHit in progress; a nested hit pushes above the outer one and is popped
    /// first.
    /// </summary>
    static readonly Stack<Flight> _impact = new Stack<Flight>();
    static ConditionalWeakTable<Humanoid, Swings> _swings = new ConditionalWeakTable<Humanoid, Swings>();
    static ConditionalWeakTable<Humanoid, Hands> _hands = new ConditionalWeakTable<Humanoid, Hands>();

    internal static void RememberFlight(Projectile projectile, ItemDrop.ItemData weapon, float ranged, float unarmed)
    {
        if (projectile == null || weapon == null) return;
        var flight = _flights.GetOrCreateValue(projectile);
        flight.Weapon = weapon;
        flight.Ranged = ranged;
        flight.Unarmed = unarmed;
    }

    /// <summary>
    /// Pushes even when no flight is known, so each EndImpact from the finalizer pops the entry its
    /// own OnHit pushed.
    /// </summary>
    internal static void BeginImpact(Projectile projectile)
    {
        Flight flight = null;
        if (projectile != null) _flights.TryGetValue(projectile, out flight);
        _impact.Push(flight);
    }

    internal static void EndImpact() { if (_impact.Count > 0) _impact.Pop(); }

    /// <summary>
    /// Returns false outside projectile impacts and for projectiles that were set up without a
    /// weapon, since RememberFlight stores nothing for those.
    /// </summary>
    internal static bool TryCarried(out float ranged, out float unarmed)
    {
        ranged = unarmed = 0;
        if (_impact.Count == 0) return false;
        var flight = _impact.Peek();
        if (flight == null) return false;
        ranged = flight.Ranged;
        unarmed = flight.Unarmed;
        return true;
    }

    /// <summary>
    /// Priority: the weapon carried by the projectile whose hit is being resolved, then the weapon
    /// recorded for this HitData, then the owner's current weapon when there is an owner.
    /// </summary>
    internal static ItemDrop.ItemData HitWeapon(Humanoid owner, HitData hit)
    {
        if (_impact.Count > 0)
        {
            var flight = _impact.Peek();
            if (flight != null && flight.Weapon != null) return flight.Weapon;
        }
        return _hitWeapons.Find(hit) ?? (owner == null ? null : owner.GetCurrentWeapon());
    }

    sealed class HandProvider : IHandEquipmentProvider
    {
        public bool Enabled => DualWield.Enabled;
        public bool OffhandKind(ItemDrop.ItemData item) => HandEquipRules.OffhandKind(item);
        /// <summary>
        /// Only the off-hand role is changed. For equipping, the native answer stands unless it
        /// refuses a one-handed weapon while dual wield is on; other uses go to
        /// HandEquipRules.Fits.
        /// </summary>
        public bool Fits(HandRole role, ItemDrop.ItemData main, ItemDrop.ItemData item, HandFitUse use, bool nativeFits)
        {
            if (role != HandRole.Off || _patchFailed || TranspileGuard.Off(typeof(DualWield))) return nativeFits;
            if (use == HandFitUse.Equip && (nativeFits || !Enabled || item?.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon))
                return nativeFits;
            return HandEquipRules.Fits(role, main, item, use, nativeFits, Enabled, DualWield.Animation() != null);
        }
        public IDisposable Request(Player player, HandRole role) => DualWield._hands.GetOrCreateValue(player).Request(role);
        public IDisposable Restoring(Player player) => DualWield._hands.GetOrCreateValue(player).Restoring();
    }

    sealed class HandScope : IDisposable
    {
        Action _restore;
        internal HandScope(Action restore) { _restore = restore; }
        /// <summary>
        /// The action is cleared before it runs, so a second Dispose does nothing and cannot put
        /// back an outer scope's value again.
        /// </summary>
        public void Dispose() { var r = _restore; _restore = null; r?.Invoke(); }
    }

    static class Patches
    {
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        [HarmonyPostfix]
        static void RememberShot(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            var player = owner as Player;
            var totals = player != null ? Inscriptions.EquippedTotals(player) : new InscriptionTotals();
            RememberFlight(__instance, item,
                ProjectileCarryRules.Clamp(totals.RangedDamagePercent, InscriptionCapRules.Caps.RangedDamagePercent),
                ProjectileCarryRules.Clamp(totals.UnarmedDamagePercent, InscriptionCapRules.Caps.UnarmedDamagePercent));
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        [HarmonyPrefix]
        static void OpenImpact(Projectile __instance) { BeginImpact(__instance); }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        [HarmonyFinalizer]
        static void CloseImpact() { EndImpact(); }

        [HarmonyPatch(typeof(Attack), nameof(Attack.ModifyDamage))]
        [HarmonyPostfix]
        static void HitSource(Attack __instance, HitData hitData)
        {
            _hitWeapons.Record(hitData, __instance.GetWeapon());
        }

        /// <summary>
        /// Snapshots both hands and raises Preserve; the returned flag travels in __state so the
        /// matching finalizer lowers only a counter it raised.
        /// </summary>
        static bool Preserve(Humanoid owner)
        {
            if (!Enabled || owner is not Player) return false;
            HandEquipRules.Remember(owner.RightItem, owner.LeftItem);
            _hands.GetOrCreateValue(owner).Preserve++;
            return true;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.HideHandItems))]
        [HarmonyFinalizer]
        static void Preserved(Humanoid __instance, bool __state)
        {
            if (__state) _hands.GetOrCreateValue(__instance).Preserve--;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.HideHandItems))]
        [HarmonyPrefix]
        static void Hiding(Humanoid __instance, out bool __state) { __state = Preserve(__instance); }

        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        [HarmonyPrefix]
        static void Dying(Player __instance, out bool __state) { __state = Preserve(__instance); }

        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        [HarmonyFinalizer]
        static void Died(Player __instance, bool __state) { Preserved(__instance, __state); }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.ShowHandItems))]
        [HarmonyPrefix]
        static void RestoringHands(Humanoid __instance, out bool __state) { Restoring(__instance, out __state); }

        [HarmonyPatch(typeof(Player), nameof(Player.EquipInventoryItems))]
        [HarmonyPrefix]
        static void RestoringInventory(Humanoid __instance, out bool __state) { Restoring(__instance, out __state); }

        /// <summary>
        /// Collects equipped or hidden items whose saved hand is Main or Off; when several claim
        /// one hand, the last one in inventory order wins. Restore is raised only for a compatible
        /// saved pair, and EquipHands passes Restore &gt; 0 to HandEquipRules.Choose during the
        /// native call.
        /// </summary>
        static void Restoring(Humanoid __instance, out bool __state)
        {
            __state = false;
            if (!Enabled || __instance is not Player) return;
            ItemDrop.ItemData main = null, off = null;
            foreach (var item in __instance.GetInventory().GetAllItems())
                if (item.m_equipped || ReferenceEquals(item, __instance.m_hiddenLeftItem) || ReferenceEquals(item, __instance.m_hiddenRightItem))
                {
                    if (HandEquipRules.SavedHand(item) == EquipHand.Main) main = item;
                    if (HandEquipRules.SavedHand(item) == EquipHand.Off) off = item;
                }
            if (!HandEquipRules.Compatible(main, off, DualWield.Animation() != null)) return;
            _hands.GetOrCreateValue(__instance).Restore++;
            __state = true;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.ShowHandItems))]
        [HarmonyFinalizer]
        static void RestoredHands(Humanoid __instance, bool __state) { Restored(__instance, __state); }

        [HarmonyPatch(typeof(Player), nameof(Player.EquipInventoryItems))]
        [HarmonyFinalizer]
        static void RestoredInventory(Humanoid __instance, bool __state) { Restored(__instance, __state); }

        static void Restored(Humanoid __instance, bool __state)
        {
            if (__state) _hands.GetOrCreateValue(__instance).Restore--;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupEquipment))]
        [HarmonyPostfix]
        static void Remember(Humanoid __instance)
        {
            if (Enabled && __instance is Player) HandEquipRules.Remember(__instance.RightItem, __instance.LeftItem);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupAnimationState))]
        [HarmonyPostfix]
        static void Stance(Humanoid __instance) { if (Enabled && Paired(__instance)) __instance.SetAnimationState(ItemDrop.ItemData.AnimationState.DualAxes); }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Equip(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            return TranspileGuard.Required(typeof(DualWield), instructions, code => RewriteEquip(code, generator));
        }

        /// <summary>
        /// HandEquipPatchRules.Route performs the IL rewrite; Tool is passed as a raw int because
        /// IL holds enum values as their underlying integers.
        /// </summary>
        static List<CodeInstruction> RewriteEquip(List<CodeInstruction> code, ILGenerator generator)
        {
            return HandEquipPatchRules.Route(code, generator,
                AccessTools.Field(typeof(ItemDrop.ItemData), "m_shared"),
                AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_itemType"),
                (int)ItemDrop.ItemData.ItemType.Tool,
                AccessTools.Method(typeof(Humanoid), "IsItemEquiped"),
                AccessTools.Method(typeof(DualWield), "EquipHands"));
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        [HarmonyPostfix]
        static void Unequip(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Forgets the saved hand only when the item has really left the character; while
            // Preserve is above zero, as during hiding or death, Forget is told so.
            if (item != null && !__instance.IsItemEquiped(item))
                HandEquipRules.Forget(item, _hands.TryGetValue(__instance, out var hands) && hands.Preserve > 0);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.EquipInventoryItems))]
        [HarmonyPostfix]
        static void Load(Player __instance)
        {
            if (!Enabled) return;
            foreach (var item in __instance.GetInventory().GetAllItems())
                if (item.m_customData.ContainsKey("mw.equipment.offhand") && !__instance.IsItemEquiped(item) && Pair(__instance.RightItem, item))
                {
                    var hands = _hands.GetOrCreateValue(__instance);
                    var old = hands.Requested;
                    try { hands.Requested = EquipHand.Off; __instance.EquipItem(item, false); return; }
                    finally { hands.Requested = old; }
                }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetCurrentBlocker))]
        [HarmonyPostfix]
        static void Block(Humanoid __instance, ref ItemDrop.ItemData __result)
        {
            // Paired players block with the main-hand weapon.
            if (Enabled && Paired(__instance)) __result = __instance.RightItem;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> AttackWeapon(IEnumerable<CodeInstruction> instructions) =>
            TranspileGuard.Required(typeof(DualWield), instructions, RewriteAttack);

        static List<CodeInstruction> RewriteAttack(List<CodeInstruction> instructions)
        {
            var original = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.GetCurrentWeapon));
            // The rewrite is rejected unless exactly the expected single GetCurrentWeapon call is
            // found.
            TranspileGuard.RequireSites(instructions, i => i.Calls(original), 1, "Dual wield weapon");
            var result = new List<CodeInstruction>();
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(original))
                {
                    // Ldarg_2 loads StartAttack's argument at index 2, with index 0 being the
                    // instance, as ChooseWeapon's secondaryAttack; the owner already pushed for
                    // the instance call becomes the first argument. Labels move here so branches
                    // that targeted the call still push both arguments.
                    result.Add(new CodeInstruction(OpCodes.Ldarg_2).MoveLabelsFrom(instruction));
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(DualWield), nameof(ChooseWeapon));
                }
                result.Add(instruction);
            }
            return result;
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        [HarmonyPrefix]
        static void Animate(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
        {
            // Runs after ChooseWeapon within the same StartAttack, so Swings.Secondary belongs to
            // this attack.
            if (!Enabled || !Paired(character) || __instance.m_attackAnimation == null) return;
            if (_swings.GetOrCreateValue(character).Secondary) return;
            var paired = Animation();
            if (paired == null) return;
            // Example: if the DualAxes attack's animation is named X, a left-hand swing plays X1
            // and a right-hand swing plays X0; chain and random variants are switched off so each
            // swing plays that single clip.
            __instance.m_attackAnimation = paired.m_attackAnimation + (ReferenceEquals(weapon, character.LeftItem) ? "1" : "0");
            __instance.m_attackChainLevels = 1;
            __instance.m_attackRandomAnimations = 0;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        [HarmonyPostfix]
        static void Attacked(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            // Only successful primary attacks advance the rotation: a main-hand swing sets NextOff
            // and an off-hand swing clears it, so swings go main, off, main.
            if (Enabled && Paired(__instance) && __result && !secondaryAttack)
                _swings.GetOrCreateValue(__instance).NextOff = !ReferenceEquals(__instance.m_currentAttack.GetWeapon(), __instance.LeftItem);
        }
    }
}

public static class DualWieldRules
{
    /// <summary>
    /// Names are matched exactly and case-sensitively; only one-handed swords, axes, clubs and
    /// knives qualify.
    /// </summary>
    public static bool Eligible(string itemType, string skill) =>
        itemType == "OneHandedWeapon" && (skill == "Swords" || skill == "Axes" || skill == "Clubs" || skill == "Knives");

    public static bool CanPair(bool enabled, string mainType, string mainSkill, string offType, string offSkill) =>
        enabled && Eligible(mainType, mainSkill) && Eligible(offType, offSkill);

    /// <summary>
    /// Example: DamageSource(true, true, sword, knife) returns knife; if either flag is false,
    /// mainHand is returned.
    /// </summary>
    public static T DamageSource<T>(bool paired, bool offHandSwing, T mainHand, T offHand) =>
        paired && offHandSwing ? offHand : mainHand;
}
