/*
 * Turns registered wand items into hold-to-charge casters by patching the game's attack, draw,
 * eitr, projectile and animation code through Harmony. Configure and Recognise record each wand's
 * shared data and prefab so that IsWand can recognise it. Init applies the patch sets and
 * registers ClearState. A cast begins in the Attack.Start prefix, which checks the spell, cooldown
 * and eitr and then stores a Cast in the casts dictionary under its Attack. The later patches look
 * that Cast up to charge eitr, defer projectile setup, scale damage and hold the animator speed.
 * Stop, unequip, death, destroy, failures and ClearState all go through RestoreSpeed and remove
 * the entry.
 */
using HarmonyLib;
using CyriBex.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CyriBex.Equipment
{
    /// <summary>
    /// All state is static and shared by every character. The ConditionalWeakTables are keyed by
    /// character, and the casts dictionary is keyed by Attack object.
    /// </summary>
    public static class WandPrototype
    {
        /// <summary>Per-cast damage factor, stamped on each green-root shot.</summary>
        internal const string RootChargeKey = "cyribex.wand.rootdamage";
        /// <summary>
        /// Becomes true only when both patch sets apply. While it is false, Start refuses any cast
        /// that would fire a green-root shot without its charge stamp.
        /// </summary>
        private static bool rootsReady;
        /// <summary>
        /// Returns the seconds left on the selected spell's cooldown and puts the full cooldown in
        /// total. Both stay 0 when there is no player, no selection, no matching spell, no positive
        /// cooldown, or no clock yet for this player.
        /// </summary>
        internal static float SpellCooldown(Player player, out float total)
        {
            total = 0f;
            if (player == null || !player.m_customData.TryGetValue("MW_ActiveSpell", out string selected)
                || string.IsNullOrEmpty(selected)) return 0f;
            player.m_customData.TryGetValue("MW_LearnedSpells", out string learned);
            // The check compares string instances, not their text. SpellRules.Find runs again only
            // when either custom-data string is replaced, so the HUD does not look the spell up
            // every frame.
            if (!ReferenceEquals(learned, hudLearned) || !ReferenceEquals(selected, hudSelected))
            {
                hudLearned = learned;
                hudSelected = selected;
                hudSpell = SpellRules.Find(WandRules.CastSelection(learned, selected));
            }
            // A clock exists only after Start or Started has created one for this player, so
            // before the first cast attempt this returns 0.
            if (hudSpell == null || hudSpell.Cooldown <= 0f || !spellClocks.TryGetValue(player, out SpellCastRules clock)) return 0f;
            total = hudSpell.Cooldown;  // the seconds one cast must wait
            return clock.Remaining(hudSpell.Id, Time.time);
        }
        /// <summary>Tells us apart by the cloned prefab, or when that lost its data.</summary>
        public static bool IsWand(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || TranspileGuard.Off(typeof(WandPrototype))) return false;
            if (item.m_dropPrefab != null && wandPrefabs.Contains(item.m_dropPrefab)) return true;
            foreach (KeyValuePair<string, ItemDrop.ItemData.SharedData> wand in wandShared)
                if (WandRules.IsWand(item.m_shared, wand.Value)) return true;
            return false;
        }
        /// <summary>
        /// Records a wand without changing its shared data, and skips null shared data.
        /// </summary>
        internal static void Recognise(ItemDef row, ItemDrop.ItemData.SharedData shared,
            GameObject prefab)
        {
            if (row.Family != "wand" || shared == null || TranspileGuard.Off(typeof(WandPrototype)))
                return;
            wandShared[row.Prefab] = shared;
            wandPrefabs.Add(prefab);
        }

        /// <summary>
        /// Records the wand and rewrites its shared data in place. A second call with the same
        /// prefab name replaces the dictionary entry, and the prefab set ignores a duplicate.
        /// </summary>
        public static void Configure(ItemDef row, ItemDrop.ItemData.SharedData shared,
            GameObject prefab)
        {
            if (row.Family != "wand" || TranspileGuard.Off(typeof(WandPrototype))) return;
            wandShared[row.Prefab] = shared;
            wandPrefabs.Add(prefab);
            // A cinder wand borrows the fire staff's attack and effects.
            if (row.Prefab == "MW_WandCinder")
            {
                // This needs ObjectDB loaded with the fire staff prefab; without it, this line
                // throws after the wand has already been recorded.
                ItemDrop.ItemData.SharedData source = ObjectDB.instance.GetItemPrefab("StaffFireball")
                    .GetComponent<ItemDrop>().m_itemData.m_shared;
                // The attack is cloned so that later edits to the wand never reach the fire
                // staff's own attack.
                shared.m_attack = source.m_attack.Clone();
                shared.m_skillType = source.m_skillType;
                shared.m_spawnOnHit = source.m_spawnOnHit;
                shared.m_spawnOnHitTerrain = source.m_spawnOnHitTerrain;
                shared.m_attackStatusEffect = source.m_attackStatusEffect;
            }
            shared.m_description = "";
            shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            shared.m_animationState = ItemDrop.ItemData.AnimationState.MagicItem;
            // Hold-to-charge rides the native bow draw, without its drain or
            // draw animation.
            shared.m_attack = shared.m_attack.Clone();
            // An empty Attack replaces the secondary attack.
            shared.m_secondaryAttack = new Attack();
            shared.m_attack.m_bowDraw = true;
            // The native draw needs at least one second. The charge itself is worked out from the
            // tracked hold by WandRules.Charge.
            shared.m_attack.m_drawDurationMin = 1.0f;
            shared.m_attack.m_drawStaminaDrain = 0;
            shared.m_attack.m_drawEitrDrain = 0;
            shared.m_attack.m_drawAnimationState = "";
            shared.m_attack.m_perBurstResourceUsage = false;
            shared.m_attack.m_projectileBursts = 1;
            shared.m_attack.m_loopingAttack = false;
            shared.m_attack.m_requiresReload = false;
            shared.m_attack.m_reloadEitrDrain = 0;
        }

        public static void Init()
        {
            // The two Harmony ids let the root patches sit under their own instance inside the
            // same transaction.
            Harmony harmony = new Harmony("miteren.cyribex.equipment.wandprototype");
            Harmony rootHarmony = new Harmony("miteren.cyribex.equipment.wandroots");
            TranspileGuard.Transaction transaction = TranspileGuard.Begin("wand casts", harmony, rootHarmony);
            // The && short-circuits, so the root patches are tried only after the main set
            // succeeds. rootsReady is true only when both succeed.
            rootsReady = transaction.PatchAll(harmony, typeof(Patches)) && transaction.PatchAll(rootHarmony, typeof(RootPatches));
            // ClearState is registered under this name with Ledger.
            Ledger.Add("wand casts", ClearState);
        }

        /// <summary>
        /// Every live cast is first passed to RestoreSpeed, with ReportRestore given as the error
        /// handler. Then every table and the HUD cache are dropped. The weak tables are replaced
        /// rather than emptied, which discards all their entries at once.
        /// </summary>
        internal static void ClearState()
        {
            WandRules.Each(casts.Values.ToArray(), RestoreSpeed, ReportRestore);
            casts.Clear();
            wandShared.Clear();
            wandPrefabs.Clear();
            rootsReady = false;
            draws = new ConditionalWeakTable<Humanoid, Draw>();
            spellClocks = new ConditionalWeakTable<Player, SpellCastRules>();
            hudSelected = null;
            hudLearned = null;
            hudSpell = null;
        }

        /// <summary>
        /// The try/finally nesting makes sure the channel ends, the animator speed is stopped and
        /// the casting flag is cleared even when restoring the snapshot throws.
        /// </summary>
        private static void RestoreSpeed(Cast cast)
        {
            // Remove every recipe modifier even if the native animator has gone
            // away. Otherwise a half-consumed cast can leave later main attacks
            // scaled to the old selected spell.
            try
            {
                cast.Snapshot?.Restore();
            }
            finally
            {
                try
                {
                    // The abort trigger goes to the animator only while it still exists.
                    cast.State.EndChannel(cast.Rapidfire, () =>
                    {
                        if (cast.Animation != null) cast.Animation.SetTrigger("attack_abort");
                    });
                }
                finally
                {
                    if (cast.Animation != null) cast.State.Stop(cast.Animation.SetSpeed);
                    ZNetView view = cast.Owner == null ? null : cast.Owner.m_nview;
                    // Only the ZDO owner writes the flag. Clearing it stops observers in KeepSpeed
                    // from applying the relayed speed.
                    if (view != null && view.IsOwner()) view.GetZDO()?.Set(CastKey, false);
                }
            }
        }

        /// <summary>
        /// Drops the humanoid's draw timer and ends every cast it owns. ToArray takes a copy first
        /// because casts.Remove inside a live enumeration of the dictionary would throw.
        /// </summary>
        private static void Clear(Humanoid owner)
        {
            draws.Remove(owner);
            WandRules.Each(casts.Where(p => p.Value.Owner == owner).ToArray(), pair =>
            {
                // The finally removes the entry even when the restore throws, so a broken cast
                // cannot stay tracked.
                try { RestoreSpeed(pair.Value); }
                finally { casts.Remove(pair.Key); }
            }, ReportRestore);
        }

        private static void ReportRestore(Exception error)
        {
            // Every restore failure is logged under one fixed key.
            MwLog.WarnOnce("Equipment.wand.restore",
                "Wand cast restore failed: " + error.GetType().Name + ": " + error.Message);
        }

        // The spawned green-root carries the caster's charge factor on its ZDO,
        // so it hits for the caster's strength wherever it is simulated.
        private static void StampRoot(GameObject spawned, SpawnAbility carrier)
        {
            if (Utils.GetPrefabName(spawned) != "staff_greenroots_tentaroot") return;
            if (carrier.m_weapon == null || !carrier.m_weapon.m_customData.TryGetValue(RootChargeKey, out string text)
                || !WandRules.TryRootFactor(text, out float factor)) return;
            ZNetView view = spawned.GetComponent<ZNetView>();
            // Only the owner writes the ZDO. RootDamage then reads the factor wherever the root is
            // simulated.
            if (view != null && view.IsOwner()) view.GetZDO()?.Set(RootDamageKey, factor);
        }

        /// <summary>
        /// This stands in for the single IProjectile.Setup call in FireProjectileBurst and takes
        /// the same arguments, with the attack appended. For tracked casts, setup is handed to
        /// State.Release, so when it runs depends on WandCastRules. Untracked attacks are set up at
        /// once, as before.
        /// </summary>
        private static void ReleaseProjectile(IProjectile projectile, Character owner, Vector3 velocity,
            float noise, HitData hit, ItemDrop.ItemData item, ItemDrop.ItemData ammo, Attack attack)
        {
            if (casts.TryGetValue(attack, out Cast cast))
                cast.State.Release(() =>
                {
                    projectile.Setup(owner, velocity, noise, hit, item, ammo);
                    // A Projectile that matches the spell's projectile name is also configured for
                    // that spell after setup.
                    if (projectile is Projectile typed && cast.Spell != null
                        && WandRules.IsSpellProjectile(typed.name, cast.Spell.Projectile))
                        SpellCastSnapshot.ConfigureProjectile(typed, cast.Spell.Id);
                });
            else projectile.Setup(owner, velocity, noise, hit, item, ammo);
        }
        /// <summary>
        /// These are the hashed ZDO keys. RootPrefab is compared with a ZDO's prefab hash to spot
        /// spawned roots.
        /// </summary>
        private static readonly int RootDamageKey = RootChargeKey.GetStableHashCode();
        private static readonly int CastKey = "cyribex.wand.casting".GetStableHashCode();
        private static readonly int RootPrefab = "staff_greenroots_tentaroot".GetStableHashCode();
        /// <summary>
        /// A weak table, so an entry goes away with its humanoid. Only the local player's hold is
        /// tracked here.
        /// </summary>
        private static ConditionalWeakTable<Humanoid, Draw> draws = new ConditionalWeakTable<Humanoid, Draw>();
        /// <summary>
        /// A strong dictionary keyed by the running Attack. Entries are added in the Start prefix
        /// and leave through Stop, Clear, the failure paths or ClearState.
        /// </summary>
        private static readonly Dictionary<Attack, Cast> casts = new Dictionary<Attack, Cast>();
        /// <summary>
        /// Per-player cooldown state, created on first use by Start or Started.
        /// </summary>
        private static ConditionalWeakTable<Player, SpellCastRules> spellClocks = new ConditionalWeakTable<Player, SpellCastRules>();
        /// <summary>
        /// Keyed by prefab name, so each name keeps only its latest shared data.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop.ItemData.SharedData> wandShared =
            new Dictionary<string, ItemDrop.ItemData.SharedData>();
        private static readonly HashSet<GameObject> wandPrefabs = new HashSet<GameObject>();
        private sealed class Draw
        {
            public float Seconds;
        }
        /// <summary>
        /// Charge is the draw percentage at Start. Snapshot stays null when no spell is selected.
        /// Rapidfire changes how EndChannel ends the animation.
        /// </summary>
        private sealed class Cast
        {
            public Humanoid Owner;
            public ZSyncAnimation Animation;
            public WandCastRules State;
            public float Charge;
            public SpellDef Spell;
            public SpellCastSnapshot Snapshot;
            public bool Rapidfire;
        }
        /// <summary>
        /// These are the HUD cache used by SpellCooldown. They hold the last string instances seen
        /// and the spell they resolved to.
        /// </summary>
        private static string hudLearned, hudSelected;
        private static SpellDef hudSpell;

        private static class RootPatches
        {
            /// <summary>
            /// MethodType.Enumerator patches the body of the Spawn iterator, where the spawning
            /// really happens, instead of the method that only creates the iterator.
            /// </summary>
            [HarmonyPatch(typeof(SpawnAbility), "Spawn", MethodType.Enumerator), HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> RootBirth(
                IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
            {
                return TranspileGuard.Required(typeof(WandPrototype), instructions, code =>
                    RewriteRoot(code, __originalMethod));
            }

            private static List<CodeInstruction> RewriteRoot(List<CodeInstruction> instructions,
                MethodBase original)
            {
                // Matches the generic Object.Instantiate<GameObject> overload with three
                // parameters.
                Func<CodeInstruction, bool> birth = instruction =>
                    instruction.operand is MethodInfo method && method.Name == "Instantiate"
                    && method.DeclaringType == typeof(UnityEngine.Object) && method.IsGenericMethod
                    && method.GetGenericArguments()[0] == typeof(GameObject)
                    && method.GetParameters().Length == 3;
                // Exactly one such call must be present; otherwise the rewrite is refused.
                TranspileGuard.RequireSites(instructions, birth, 1, "Root carrier spawn");
                // The iterator stores its owning ability behind this field.
                FieldInfo owner = AccessTools.Field(original.DeclaringType, "<>4__this");
                // A missing field or a field of another type throws, so the patch fails instead of
                // loading the wrong object.
                if (owner?.FieldType != typeof(SpawnAbility))
                    throw new InvalidOperationException("Root carrier ability field changed");
                List<CodeInstruction> code = new List<CodeInstruction>();
                foreach (CodeInstruction instruction in instructions)
                {
                    code.Add(instruction);
                    if (!birth(instruction)) continue;
                    // After Instantiate the clone is on the stack. Dup keeps a copy, and the
                    // iterator's ability is then loaded from this. StampRoot consumes the copy and
                    // the ability and leaves the original result for the code that follows.
                    code.Add(new CodeInstruction(OpCodes.Dup));
                    code.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    code.Add(new CodeInstruction(OpCodes.Ldfld, owner));
                    code.Add(new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(WandPrototype), nameof(StampRoot))));
                }
                return code;
            }
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(Attack), "FireProjectileBurst"), HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> ReleaseAfterSetup(IEnumerable<CodeInstruction> instructions)
            {
                return TranspileGuard.Required(typeof(WandPrototype), instructions, WrapSetup);
            }

            /// <summary>
            /// Each IProjectile.Setup call is swapped for ldarg.0 followed by a call to
            /// ReleaseProjectile. The Setup arguments already on the stack become its first
            /// parameters, and the attack becomes the last.
            /// </summary>
            internal static List<CodeInstruction> WrapSetup(List<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = new List<CodeInstruction>();
                int releaseSites = 0;
                foreach (CodeInstruction instruction in instructions)
                {
                    if (instruction.Calls(
                            AccessTools.Method(typeof(IProjectile), nameof(IProjectile.Setup))))
                    {
                        releaseSites++;
                        CodeInstruction attackLoad = new CodeInstruction(OpCodes.Ldarg_0);
                        // Labels and exception blocks move to the new first instruction, so jumps
                        // that targeted the Setup call still land here.
                        attackLoad.labels.AddRange(instruction.labels);
                        attackLoad.blocks.AddRange(instruction.blocks);
                        code.Add(attackLoad);
                        code.Add(new CodeInstruction(OpCodes.Call,
                            AccessTools.Method(typeof(WandPrototype), nameof(ReleaseProjectile))));
                    }
                    else code.Add(instruction);
                }
                // Anything other than exactly one call site rejects the whole rewrite.
                if (releaseSites != 1)
                    throw new InvalidOperationException("Native projectile setup sites changed");
                return code;
            }

            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem)), HarmonyPostfix]
            private static void Unequip(Humanoid __instance, ItemDrop.ItemData item)
            {
                // Only unequipping a wand ends the humanoid's casts.
                if (IsWand(item)) Clear(__instance);
            }

            [HarmonyPatch(typeof(Player), "OnDeath"), HarmonyPostfix]
            private static void Death(Player __instance)
            {
                // Death and destroy always clear, whatever is held, so no cast outlives its
                // player.
                Clear(__instance);
            }

            [HarmonyPatch(typeof(Player), "OnDestroy"), HarmonyPostfix]
            private static void Destroy(Player __instance)
            {
                Clear(__instance);
            }

            [HarmonyPatch(typeof(Player), "UpdateAttackBowDraw"), HarmonyPrefix]
            private static void DrawTimer(Player __instance, ItemDrop.ItemData weapon)
            {
                // Only the local player's wand hold is timed.
                if (__instance != Player.m_localPlayer || !IsWand(weapon)) return;
                Draw draw = draws.GetOrCreateValue(__instance);
                bool interrupted = __instance.m_attackDrawTime < 0f || __instance.IsDead() ||
                    __instance.m_blocking || __instance.InMinorAction() || __instance.IsAttached();
                // The hold advances by the fixed step while the button is held.
                // WandRules.AdvanceDraw receives interrupted when the native draw time is
                // negative, or when the player is dead, blocking, in a minor action or attached.
                draw.Seconds = WandRules.AdvanceDraw(draw.Seconds, Time.fixedDeltaTime,
                    __instance.m_attackHold, interrupted);
            }

            [HarmonyPatch(typeof(Player), "UpdateAttackBowDraw"), HarmonyPostfix]
            private static void DrawEnded(Player __instance, ItemDrop.ItemData weapon)
            {
                // The timer is dropped once the button is released, unless Started has already
                // reset it.
                if (__instance == Player.m_localPlayer && IsWand(weapon) && !__instance.m_attackHold)
                    draws.Remove(__instance);
            }

            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAttackDrawPercentage)), HarmonyPostfix]
            private static void DrawPercentage(Humanoid __instance, ref float __result)
            {
                // The native draw time is used whenever it is above zero. Only when it is zero or
                // below does the tracked hold stand in before WandRules.Charge converts the
                // seconds.
                if (!IsWand(__instance.GetCurrentWeapon())) return;
                // The native draw time wins; the tracked hold fills in while it
                // reads zero.
                float seconds = __instance.m_attackDrawTime;
                if (seconds <= 0f && draws.TryGetValue(__instance, out Draw draw)) seconds = draw.Seconds;
                __result = WandRules.Charge(seconds);
            }

            [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackEitr), typeof(Character), typeof(ItemDrop.ItemData)), HarmonyPrefix]
            private static bool NativeEitr(Attack __instance, ItemDrop.ItemData weapon, ref float __result, bool __runOriginal = true)
            {
                // If an earlier prefix already skipped the original, this one keeps it skipped.
                if (!__runOriginal) return false;
                // A running cast pays its own eitr; the native cost would drain
                // it a second time.
                if (!IsWand(weapon) || !casts.ContainsKey(__instance)) return true;
                // This applies only after the Start prefix has registered the cast. Any eitr
                // lookup for that attack from then on returns 0.
                __result = 0f;
                return false;
            }

            [HarmonyPatch(typeof(Attack), nameof(Attack.Start)), HarmonyPrefix]
            private static bool Start(Attack __instance, Humanoid character, ItemDrop.ItemData weapon, ZSyncAnimation zanim,
                                      CharacterAnimEvent animEvent, float attackDrawPercentage, ref bool __result, out Cast __state, bool __runOriginal = true)
            {
                __state = null;
                if (!__runOriginal) return false;
                if (!IsWand(weapon))
                {
                    return true;
                }

                // Wand casts are only run for the local player; other characters get a refused
                // start.
                if (character != Player.m_localPlayer)
                {
                    __result = false;
                    return false;
                }
                Player player = (Player)character;
                player.m_customData.TryGetValue("MW_ActiveSpell", out string selected);
                player.m_customData.TryGetValue("MW_LearnedSpells", out string learned);
                // The raw selection is replaced by whatever WandRules.CastSelection allows from
                // the learned list, so it may come back empty.
                selected = WandRules.CastSelection(learned, selected);
                SpellDef selectedSpell = string.IsNullOrEmpty(selected) ? null : SpellRules.Find(selected);
                // Without the root patch a root cast would fire unstamped, so it
                // is refused instead.
                if (!rootsReady && (selectedSpell?.Id == "BriarSnare"
                    || (selectedSpell == null && weapon.m_shared.m_attack.m_attackProjectile?.name == "staff_greenroots_projectile")))
                {
                    character.Message(MessageHud.MessageType.Center, Lang.T("equipment.cannot_cast", "Cannot cast"));
                    __result = false;
                    return false;
                }
                ItemDrop.ItemData.SharedData donorShared = null;
                GameObject projectile = null;
                if (!string.IsNullOrEmpty(selected))
                {
                    // Any failed step refuses the cast: a spell the clock will not allow, a
                    // missing donor, a missing projectile prefab, or a prefab without the right
                    // component. Support spells need an Aoe and an effect, and other spells need a
                    // Projectile. The assignments inside the condition fill donorShared and
                    // projectile for later use.
                    if (selectedSpell == null
                        || !spellClocks.GetOrCreateValue(player).CanCast(learned, selected,
                            player.GetSkillLevel(Skills.SkillType.ElementalMagic), Time.time)
                        || (donorShared = SpellCastSnapshot.Donor(selectedSpell)) == null
                        || (projectile = ZNetScene.instance?.GetPrefab(selectedSpell.Projectile)) == null
                        || (SupportSpells.IsSupport(selectedSpell.Id)
                            ? projectile.GetComponent<Aoe>() == null || SupportSpells.Effect(selectedSpell.Id) == null
                            : projectile.GetComponent<Projectile>() == null))
                    {
                        // The message shown comes from the same clock's Refusal, given the same
                        // inputs as CanCast.
                        character.Message(MessageHud.MessageType.Center,
                            spellClocks.GetOrCreateValue(player).Refusal(learned, selected,
                                player.GetSkillLevel(Skills.SkillType.ElementalMagic), Time.time));
                        __result = false;
                        return false;
                    }
                }

                // The base eitr is either the spell's cost or the wand's own. WandRules.EitrCost
                // then scales it by the draw percentage and by the skill factor, taken from the
                // donor's skill when a spell is active.
                float eitr = WandRules.EitrCost(WandRules.SpellEitr(selected, weapon.m_shared.m_attack.m_attackEitr),
                    attackDrawPercentage,
                    character.GetSkillFactor(donorShared?.m_skillType ?? weapon.m_shared.m_skillType));
                // WandRules.CanRelease receives the player's current eitr, the cost and the eitr
                // rate; when it says no, the cast is refused with the HUD flash.
                if (!WandRules.CanRelease(player.GetEitr(), eitr, Game.m_eitrRate))
                {
                    character.Message(MessageHud.MessageType.Center, "$hud_eitrrequired");
                    Hud.instance?.EitrBarEmptyFlash();
                    __result = false;
                    return false;
                }

                // WandCastRules starts with the cost and the animator's current speed. Eitr is not
                // charged here; Started charges it once the native Start succeeds.
                __state = new Cast
                {
                    Owner = character,
                    Animation = zanim,
                    Spell = selectedSpell,
                    Charge = attackDrawPercentage,
                    State = new WandCastRules(eitr,
                        animEvent.GetComponent<Animator>().speed),
                };
                if (selectedSpell != null)
                {
                    // The snapshot is taken before Apply changes the weapon and attack for the
                    // spell, so that RestoreSpeed can undo those changes.
                    __state.Snapshot = new SpellCastSnapshot(weapon, __instance);
                    __state.Snapshot.Apply(selectedSpell, donorShared, projectile,
                        SupportSpells.IsSupport(selectedSpell.Id)
                            ? SupportSpells.Effect(selectedSpell.Id) : null);
                }
                // staff_rapidfire would loop while the button is still held.
                __state.Rapidfire = __instance.m_attackAnimation == "staff_rapidfire";
                // The charge scales the damage instead of the native bow draw.
                __instance.m_bowDraw = false;
                // Damage is multiplied in place on this attack by the charge-derived factor.
                __instance.m_damageMultiplier *= WandRules.DamageMultiplier(attackDrawPercentage);
                // The cast is registered before the original Start runs, so NativeEitr, Speed and
                // the other patches already see it during Start.
                casts[__instance] = __state;
                return true;
            }

            [HarmonyPatch(typeof(Attack), nameof(Attack.Start)), HarmonyPostfix]
            private static void Started(Attack __instance, bool __result, Cast __state)
            {
                // A null state means the prefix did not build a cast, for example for a non-wand
                // or a refused cast.
                if (__state == null) return;
                if (!__result)
                {
                    // When the native Start refuses, the cast is marked failed, restored and
                    // forgotten without charging eitr.
                    __state.State.Failed();
                    try { RestoreSpeed(__state); }
                    finally { casts.Remove(__instance); }
                    return;
                }
                // On success, the callback charges the cost and starts the spell's cooldown. If
                // Succeeded returns false, the casting flag and the draw reset are skipped.
                if (!__state.State.Succeeded(cost =>
                {
                    __state.Owner.UseEitr(cost);
                    if (__state.Spell != null)
                        spellClocks.GetOrCreateValue((Player)__state.Owner)
                            .Released(__state.Spell.Id, Time.time);
                }, __state.Animation.SetSpeed))
                    return;
                ZNetView view = __state.Owner.m_nview;
                if (view != null && view.IsOwner()) view.GetZDO()?.Set(CastKey, true);
                // The hold restarts from zero, so the next cast needs a fresh charge.
                if (draws.TryGetValue(__state.Owner, out Draw draw)) draw.Seconds = 0f;
            }

            [HarmonyPatch(typeof(Attack), nameof(Attack.Start)), HarmonyFinalizer]
            private static Exception StartFailed(Attack __instance, Exception __exception, Cast __state)
            {
                // Returning the exception unchanged rethrows it after the cast has been restored
                // and removed.
                if (__exception == null || __state == null) return __exception;
                try { RestoreSpeed(__state); }
                finally { casts.Remove(__instance); }
                return __exception;
            }

            [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate"), HarmonyPostfix]
            private static void KeepSpeed(CharacterAnimEvent __instance, Character ___m_character)
            {
                // The native update keeps resetting the animator speed. The cast's
                // speed wins on the caster; observers take the relayed speed while
                // the caster's ZDO marks a cast.
                Player player = ___m_character as Player;
                // Non-player characters, a missing animator and a paused animator are all left
                // alone.
                if (player == null || player.m_animator == null || __instance.m_pauseTimer > 0f) return;

                if (player == Player.m_localPlayer)
                {
                    // On the caster, the cast's target speed overrides the native reset each
                    // update, unless the speed is already below 0.01.
                    if (player.m_currentAttack != null
                        && casts.TryGetValue(player.m_currentAttack, out Cast ownCast)
                        && player.m_animator.speed >= 0.01f)
                        player.m_animator.speed = ownCast.State.TargetSpeed;
                    return;
                }
                ZNetView view = player.m_nview;
                // Only copies owned elsewhere read the relayed speed, and only while the owner's
                // ZDO marks a cast.
                if (view == null || view.IsOwner()) return;
                ZDO zdo = view.GetZDO();
                bool casting = zdo != null && zdo.GetBool(CastKey, false);
                if (!casting) return;
                float relayed = zdo != null ? zdo.GetFloat(ZDOVars.s_animationSpeed, 1f) : 0f;
                if (WandRules.ObservedSpeed(false, view.HasOwner(), casting,
                        player.m_animator.speed, relayed))
                    player.m_animator.speed = relayed;
            }

            [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.Speed)), HarmonyPrefix]
            private static void Speed(CharacterAnimEvent __instance, ref float speedScale)
            {
                // The empty check skips the GetComponentInParent lookup whenever nothing is
                // casting.
                if (casts.Count == 0) return;
                Humanoid owner = __instance.GetComponentInParent<Humanoid>();
                if (owner != null && owner.m_currentAttack != null && casts.ContainsKey(owner.m_currentAttack))
                    speedScale = speedScale / WandRules.CastTimeRatio;
            }

            [HarmonyPatch(typeof(Attack), nameof(Attack.GetLevelDamageFactor)), HarmonyPostfix]
            private static void RootDamage(Humanoid ___m_character, ref float __result)
            {
                // The attacker here is the spawned root itself. Its ZDO prefab hash identifies it,
                // and StampRoot left its factor on that ZDO.
                ZDO zdo = ___m_character != null ? ___m_character.m_nview?.GetZDO() : null;
                if (zdo == null || zdo.GetPrefab() != RootPrefab) return;
                // A root that was never stamped reads a factor of 1.
                float factor = zdo.GetFloat(RootDamageKey, 1f);
                __result = WandRules.RootDamage(__result, factor);
            }

            [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup)), HarmonyPrefix]
            private static void RootProjectile(Character owner, ref ItemDrop.ItemData item)
            {
                // Only projectiles of a tracked wand cast are touched.
                if (!IsWand(item) || item.m_shared.m_attack?.m_attackProjectile == null
                    || !(owner is Humanoid humanoid) || humanoid.m_currentAttack == null
                    || !casts.TryGetValue(humanoid.m_currentAttack, out Cast cast)) return;
                // The item is cloned for every tracked cast, so writing custom data never changes
                // the equipped wand.
                item = item.Clone();
                // Only the root shot carries the charge.
                if (item.m_shared.m_attack.m_attackProjectile.name != "staff_greenroots_projectile") return;
                // The "R" format with the invariant culture writes text that
                // WandRules.TryRootFactor parses back in StampRoot. The cinder flag is passed as
                // well.
                item.m_customData[RootChargeKey] = WandRules.RootCharge(cast.Charge,
                        item.m_dropPrefab != null && item.m_dropPrefab.name == "MW_WandCinder")
                    .ToString("R", CultureInfo.InvariantCulture);
            }

            [HarmonyPatch(typeof(Attack), "ProjectileAttackTriggered"), HarmonyFinalizer]
            private static Exception ProjectileFailed(Attack __instance, Exception __exception)
            {
                // A throw during projectile firing ends the attack and the cast, and the exception
                // is then passed on.
                if (__exception != null && casts.TryGetValue(__instance, out Cast cast))
                {
                    // Stop the attack so no queued burst fires after the failure.
                    __instance.Stop();
                    try { RestoreSpeed(cast); }
                    finally { casts.Remove(__instance); }
                }
                return __exception;
            }

            [HarmonyPatch(typeof(Attack), "ProjectileAttackTriggered"), HarmonyPrefix]
            private static bool OneBurst(Attack __instance, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                // A queued burst must not release once the eitr for the cast is
                // no longer there.
                casts.TryGetValue(__instance, out Cast cast);
                // The cost is checked again before every burst. Casts are only created for the
                // local player, so the owner is a Player.
                if (cast != null && !WandRules.CanRelease(((Player)cast.Owner).GetEitr(), cast.State.Cost,
                        Game.m_eitrRate))
                {
                    cast.Owner.Message(MessageHud.MessageType.Center, "$hud_eitrrequired");
                    __instance.Stop();
                    return false;
                }
                // With the eitr check passed, WandCastRules.AllowBurst decides from whether the
                // weapon is a wand and from the cast state, which is null for untracked attacks.
                return WandCastRules.AllowBurst(IsWand(__instance.GetWeapon()), cast != null ? cast.State : null);
            }

            [HarmonyPatch(typeof(Attack), "ProjectileAttackTriggered"), HarmonyPostfix]
            private static void EndChannel(Attack __instance)
            {
                if (!casts.TryGetValue(__instance, out Cast cast)) return;
                // The burst is over; end the held channel.
                cast.State.EndChannel(cast.Rapidfire, () =>
                {
                    if (cast.Animation != null) cast.Animation.SetTrigger("attack_abort");
                });
            }

            [HarmonyPatch(typeof(Attack), nameof(Attack.Stop)), HarmonyPostfix]
            private static void Stop(Attack __instance)
            {
                // Stopping the attack is the usual end of a cast. The restore runs, and the
                // finally drops the entry even when it throws.
                if (!casts.TryGetValue(__instance, out Cast cast)) return;
                try { RestoreSpeed(cast); }
                finally { casts.Remove(__instance); }
            }
        }
    }
}
