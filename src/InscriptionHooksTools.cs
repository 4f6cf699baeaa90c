/*
 * Changes how fishing, building, farming, fireplaces and beehives behave in the game, using the
 * inscription totals on the tools a player has equipped. Init installs every Harmony hook in the
 * nested Hooks class once, and hands Ledger an action that clears the static state shared between
 * the hooks. For the span of PlacePiece, placingPlayer and placementFirstId say who is placing and
 * where the new ZDO ids begin, so the SetCreator, OnPlaced and GetMaterialProperties hooks can
 * stamp values onto the new objects' ZDOs. Patched game methods read those stamps back later for
 * crop growth, fuel burn and structural support. Twin placement runs in order: BeginMirror opens
 * an attempt, PrepareMirror checks a mirrored pose by rerunning the ghost update with validating
 * set, and FinishMirror places the twin once the first piece has been placed.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CyriBex.Equipment {
    internal static class InscriptionHooksTools {
        /// <summary>
        /// A candidate twin placement. Position and Rotation are the pose the ghost is pinned to
        /// while it is checked. Contact and Normal are the surface hit of the main ghost, shifted
        /// by the same offset, which TwinRay casts against instead of the player's view ray.
        /// </summary>
        private sealed class Mirror {
            internal Player Player;
            internal Vector3 Position, Contact, Normal;
            internal Quaternion Rotation;
        }
        /// <summary>
        /// Held in the static attempt field for one TryPlacePiece call. BeginMirror creates it,
        /// PrepareMirror sets Twin only after the twin passes every check, and FinishMirror places
        /// Twin when the first placement succeeded.
        /// </summary>
        private sealed class PlacementAttempt {
            internal Player Player;
            internal Piece Piece;
            internal Mirror Twin;
        }
        /// <summary>
        /// Cached affordability answer for twin placement. It is keyed by player, piece and tool,
        /// and it expires at CheckAfter, which is measured in unscaled time.
        /// </summary>
        private struct MirrorPricePreview {
            internal Player Player;
            internal Piece Piece;
            internal ItemDrop.ItemData Tool;
            internal float CheckAfter;
            internal bool CanPay;
        }
        /// <summary>
        /// Carried as Harmony __state from a prefix to its finalizer. Applied means the player's
        /// fields were changed and must be put back. Previous is the placementFieldPlayer value to
        /// restore, and Price is the BuildPrice.Active value to hand to BuildPrice.End.
        /// </summary>
        private struct PlacementFields {
            internal Player Previous;
            internal BuildPrice Price;
            internal bool Applied;
            internal float Range, Rotation, PlaceDelay, RemoveDelay;
        }
        /// <summary>
        /// Player whose range, rotation and delay fields are changed right now. Both
        /// UpdatePlacementPrefix and ScopeGhostFields skip when it matches the instance, so a ghost
        /// update nested inside UpdatePlacement does not add the range bonus a second time.
        /// </summary>
        private static Player placementFieldPlayer;
        /// <summary>
        /// True only while FinishMirror calls PlacePiece for the twin. CanMirror returns false
        /// during that time, so the twin cannot open a twin of its own.
        /// </summary>
        private static bool mirrorPlacing;
        /// <summary>
        /// Vertical offset the height dial adds to the ghost. It keeps its value across frames and
        /// pieces, moves in steps of 0.25 and stays within [-2, 2].
        /// </summary>
        private static float heightNudge;
        /// <summary>
        /// The owned player running PlacePiece right now, or null. BeginPlacement sets it and
        /// EndPlacement restores the outer value.
        /// </summary>
        private static Player placingPlayer;
        /// <summary>
        /// Non-null only inside ValidateTwin. While it is set, GhostPosition and GhostRotation pin
        /// the ghost to the twin pose, and TwinRay answers the placement ray test for the twin.
        /// </summary>
        private static Mirror validating;
        /// <summary>
        /// Set true only after RedirectPose has rewritten UpdatePlacementGhost. Without that
        /// rewrite the ghost cannot be pinned to a twin pose, so CanMirror and the price preview
        /// stay off.
        /// </summary>
        private static bool twinPose;
        /// <summary>
        /// The open twin attempt of the innermost TryPlacePiece call. BeginMirror saves the outer
        /// value and EndMirror puts it back.
        /// </summary>
        private static PlacementAttempt attempt;
        private static MirrorPricePreview mirrorPreview;
        /// <summary>
        /// Line-laying state. Observe is fed on every UpdatePlacement, and Placed is called after
        /// each PlacePiece. CanPlace is asked for 1 piece for a normal placement and for 2 when a
        /// twin would be placed as well.
        /// </summary>
        private static readonly PlacementRules.LineHold LineLayer = new PlacementRules.LineHold();

        /// <summary>
        /// Can be called more than once: patching happens only while registered is false. After the
        /// Ledger action runs, a later Init patches again.
        /// </summary>
        internal static void Init() {
            if (registered) return;
            TranspileGuard.PatchAll(new Harmony("miteren.cyribex.equipment.inscription.tools"),
                typeof(Hooks), "equipment inscription tools");
            // Set only after PatchAll returns, so if patching throws, registered stays false.
            registered = true;
            // The reset action puts every placement, mirror, line-layer and preview field back to
            // the value it has outside any placement. placementFirstId returns to uint.MaxValue,
            // the same fallback BeginPlacement uses when ZDOMan has no instance.
            Ledger.Add("equipment inscription tools state", () => {
                registered = false;
                twinPose = false; mirrorPlacing = false; validating = null; placingPlayer = null;
                placementFirstId = uint.MaxValue; attempt = null; placementFieldPlayer = null;
                // This is the same Observe call UpdatePlacementPrefix makes when the local player
                // leaves place mode.
                LineLayer.Observe(null, false, 0); mirrorPreview = default;
                RipeCropMarkers.Clear();
            });
        }

        private static bool registered;

        /// <summary>
        /// The mirrorPlacing test stops recursion: FinishMirror places the twin through PlacePiece,
        /// which reaches TryPlacePiece hooks and ghost updates again. Repair and remove tools are
        /// excluded because they do not create a piece to copy. MirrorPlan is read from the
        /// right-hand item directly, not from EquippedTotals.
        /// </summary>
        private static bool CanMirror(Player player, Piece piece) =>
            twinPose && !mirrorPlacing && player == Player.m_localPlayer && Owned(player) && piece != null &&
            !piece.m_repairPiece && !piece.m_removePiece && Inscriptions.Totals(player.GetRightItem()).MirrorPlan;

        /// <summary>
        /// Answers whether the original piece and its twin can both be paid for. Free builds pass
        /// at once. Otherwise both BuildPrice.HasPair and the game's CanBuild requirement check
        /// must be true.
        /// </summary>
        private static bool BothCosts(Player player, Piece piece) =>
            BuildPrice.IsFree(player, piece) ||
            (BuildPrice.HasPair(player, piece) && player.HaveRequirements(piece, Player.RequirementMode.CanBuild));

        /// <summary>
        /// Marks the whole placement invalid, so when the twin fails the first piece cannot be
        /// placed either, and the ghost shows as invalid.
        /// </summary>
        private static void InvalidateMirror(Player player) {
            player.m_placementStatus = Player.PlacementStatus.Invalid;
            player.SetPlacementGhostValid(false);
        }

        /// <summary>
        /// Runs on ordinary ghost updates, when no placement attempt is open. The cost check is
        /// redone only when the player, piece or tool changed, or when 0.2 s of unscaled time has
        /// passed. For example, a check at 10.0 s is reused until 10.2 s, but switching pieces at
        /// 10.1 s forces a new check.
        /// </summary>
        private static void UpdateMirrorPricePreview(Player player) {
            if (!twinPose || player != Player.m_localPlayer || !Owned(player)) return;
            Piece piece = player.GetSelectedPiece();
            ItemDrop.ItemData tool = player.GetRightItem();
            float now = Time.unscaledTime;
            if (mirrorPreview.Player != player || mirrorPreview.Piece != piece || mirrorPreview.Tool != tool ||
                now >= mirrorPreview.CheckAfter) {
                // Stays true when mirroring is not possible for this piece, so the preview never
                // invalidates a plain, single placement.
                bool ok = true;
                if (CanMirror(player, piece)) {
                    // BuildPrice.Active is read before Begin and given back to End in the finally
                    // block. The preview's pricing scope therefore ends even if BothCosts throws.
                    BuildPrice price = BuildPrice.Active;
                    BuildPrice.Begin(piece, player, true);
                    try { ok = BothCosts(player, piece); }
                    finally { BuildPrice.End(price); }
                }
                mirrorPreview = new MirrorPricePreview {
                    Player = player, Piece = piece, Tool = tool, CheckAfter = now + .2f, CanPay = ok
                };
            }
            // Runs on every call, whether the answer is cached or fresh, so a cached false keeps
            // the ghost invalid until the next recheck.
            if (!mirrorPreview.CanPay) InvalidateMirror(player);
        }

        /// <summary>
        /// Checks the twin pose by running the game's own ghost update with validating set: the
        /// patched pose setters pin the ghost to the twin, and TwinRay supplies the surface hit.
        /// Before the run it saves the ghost pose and active flag, the placement status, the manual
        /// snap point, and the marker's pose and active flag. The finally block restores all of
        /// them, so after the call the real ghost looks exactly as it did before. The return value
        /// is only whether the game judged the twin pose Valid.
        /// </summary>
        private static bool ValidateTwin(Mirror mirror) {
            Player player = mirror.Player;
            var ghost = player.m_placementGhost;
            if (ghost == null) return false;
            var pose = ghost.transform;
            Vector3 position = pose.position;
            Quaternion rotation = pose.rotation;
            bool active = ghost.activeSelf;
            Player.PlacementStatus status = player.m_placementStatus;
            int manualSnap = player.m_manualSnapPoint;
            var marker = player.m_placementMarkerInstance;
            Vector3 markerPosition = marker != null ? marker.transform.position : Vector3.zero;
            Quaternion markerRotation = marker != null ? marker.transform.rotation : Quaternion.identity;
            bool markerActive = marker != null && marker.activeSelf;
            try {
                // PrepareMirror and UpdatePlacementGhostPostfix return early while this is set.
                // The nested update therefore neither starts another twin nor applies grid
                // snapping or height changes to the twin pose.
                validating = mirror;
                pose.SetPositionAndRotation(mirror.Position, mirror.Rotation);
                // Player internals can consume an already-used wall snap on its own. Do not rely on a prior ghost pass.
                player.UpdatePlacementGhost(false);
                // The status is read here, before the finally block puts back the status the real
                // ghost had.
                return player.m_placementStatus == Player.PlacementStatus.Valid;
            } finally {
                // Cleared even when the nested update throws, so later ghost updates move the
                // ghost normally again.
                validating = null;
                pose.SetPositionAndRotation(position, rotation);
                ghost.SetActive(active);
                player.m_placementStatus = status;
                player.m_manualSnapPoint = manualSnap;
                if (marker != null) {
                    marker.transform.SetPositionAndRotation(markerPosition, markerRotation);
                    marker.SetActive(markerActive);
                }
            }
        }

        /// <summary>
        /// Replaces every Transform.position setter inside UpdatePlacementGhost. Only the ghost's
        /// own transform, and only during validation, is forced to the twin position. Any other
        /// transform, such as the marker, receives the value the game computed.
        /// </summary>
        private static void GhostPosition(Transform transform, Vector3 position) {
            transform.position = validating != null && transform == validating.Player.m_placementGhost.transform
                ? validating.Position : position;
        }

        /// <summary>
        /// The rotation counterpart of GhostPosition, with the same rule: the twin rotation is
        /// forced only onto the ghost's transform while validating is set.
        /// </summary>
        private static void GhostRotation(Transform transform, Quaternion rotation) {
            transform.rotation = validating != null && transform == validating.Player.m_placementGhost.transform
                ? validating.Rotation : rotation;
        }

        /// <summary>
        /// Effects apply only when inscriptions are enabled and this peer owns the character's
        /// network view. Non-player characters pass the cast as null and are rejected.
        /// </summary>
        private static bool Owned(Character player) => Inscriptions.Enabled && player != null &&
            player.m_nview != null && player.m_nview.IsValid() && player.m_nview.IsOwner();

        /// <summary>
        /// Finds the player who cast a float by the rod-owner user id stored in the float's ZDO.
        /// The local player is tried first, then the first matching entry in the network player
        /// list; that entry gives a null player when its character is not loaded. If nothing
        /// matches, or networking is not up, the local player is returned, and callers then gate
        /// the result through Owned.
        /// </summary>
        private static Player GetRodOwner(FishingFloat f) {
            if (f == null || f.m_nview == null || !f.m_nview.IsValid()) return null;
            long userId = f.m_nview.GetZDO().GetLong(ZDOVars.s_rodOwner);
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetZDOID().UserID == userId)
                return Player.m_localPlayer;
            if (ZNet.instance != null && ZNetScene.instance != null) {
                foreach (var info in ZNet.instance.GetPlayerList()) {
                    if (info.m_characterID.UserID != userId) continue;
                    var shell = ZNetScene.instance.FindInstance(info.m_characterID);
                    // The first entry with a matching UserID ends the search, even when its
                    // character instance cannot be found.
                    return shell ? shell.GetComponent<Player>() : null;
                }
            }
            return Player.m_localPlayer;
        }

        /// <summary>
        /// ZDO keys are hashed once from fixed names. The two internal keys are shared with code
        /// outside this class, and the crop keys are used only by the hooks below.
        /// </summary>
        internal static readonly int SupportKey = "cyribex.keystone.support".GetStableHashCode();
        internal static readonly int SlowBurnKey = "cyribex.inscriptions.slowBurn".GetStableHashCode();
        private static readonly int CropGrowthKey = "cyribex.crop.growth".GetStableHashCode();
        private static readonly int CropRainKey = "cyribex.crop.rainGrowth".GetStableHashCode();
        private static readonly int CropMoonKey = "cyribex.crop.moonGrowth".GetStableHashCode();
        private static readonly int CropWeatherAtKey = "cyribex.crop.weatherAt".GetStableHashCode();
        private static readonly int CropWeatherRateKey = "cyribex.crop.weatherRate".GetStableHashCode();
        private static readonly int CropEvenKey = "cyribex.crop.evenStand".GetStableHashCode();
        private static readonly int CropSpacingKey = "cyribex.crop.spacing".GetStableHashCode();
        private static readonly int CropHardyKey = "cyribex.crop.hardy".GetStableHashCode();
        private static readonly int CropCreatorKey = "cyribex.crop.creator".GetStableHashCode();
        /// <summary>
        /// ZDOMan's next uid, captured when PlacePiece starts. It is passed to
        /// PlacementRules.IsNewPlacement together with each ZDO's id, so stamps are written only
        /// for objects created by the current placement. Outside a placement it holds
        /// uint.MaxValue.
        /// </summary>
        private static uint placementFirstId = uint.MaxValue;

        private static class Hooks {
            /// <summary>
            /// Lowers the splash noise of a cast before Setup uses it. For example, a reduction of
            /// 0.3 leaves 70% of hitNoise, and any reduction of 1 or more makes it 0.
            /// </summary>
            [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.Setup))]
            [HarmonyPrefix] private static void FloatSetupPrefix(Character owner, ref float hitNoise) {
                if (!Owned(owner as Player)) return;
                InscriptionTotals totals = Inscriptions.EquippedTotals((Player)owner, InscriptionKind.FishingRod);
                if (totals.SplashNoiseReduction > 0f)
                    hitNoise *= Math.Max(0f, 1f - totals.SplashNoiseReduction);
            }

            /// <summary>
            /// Tunes the float's fields right after Setup, only on the peer that owns the float. A
            /// ReelSpeedPercent of 0.25 multiplies both pull speeds by 1.25. Break distance is
            /// divided by (1 - LineBreakReduction) with a floor of 0.1, so 0.5 doubles it and
            /// anything from 0.9 upward gives at most ten times the distance.
            /// </summary>
            [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.Setup))]
            [HarmonyPostfix] private static void FloatSetup(FishingFloat __instance, Character owner) {
                if (!Owned(owner as Player) || __instance == null || __instance.m_nview == null ||
                    !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
                InscriptionTotals t = Inscriptions.EquippedTotals((Player)owner, InscriptionKind.FishingRod);
                __instance.m_pullLineSpeed *= 1f + t.ReelSpeedPercent;
                __instance.m_pullLineSpeedMaxSkill *= 1f + t.ReelSpeedPercent;
                __instance.m_pullStaminaUse *= 1f - t.FishingStaminaReduction;
                __instance.m_hookedStaminaPerSec *= 1f - t.FishingStaminaReduction;
                __instance.m_hookedStaminaPerSecMaxSkill *= 1f - t.FishingStaminaReduction;
                __instance.m_range *= 1f + t.BiteRadiusPercent;
                __instance.m_maxDistance *= 1f + t.CastDistancePercent;
                __instance.m_breakDistance *= 1f / Math.Max(0.1f, 1f - t.LineBreakReduction);
                var body = __instance.GetComponent<Rigidbody>();
                // The launch velocity grows by the same factor as m_maxDistance, so the float
                // really travels farther instead of only being allowed to.
                if (body != null && t.CastDistancePercent > 0f) body.linearVelocity *= 1f + t.CastDistancePercent;
                // Dividing by 0.6 raises both pull speeds by about 67%, on top of the reel bonus
                // applied above.
                if (t.SteadyDeck) {
                    __instance.m_pullLineSpeed /= 0.6f;
                    __instance.m_pullLineSpeedMaxSkill /= 0.6f;
                }
                // Adds a light to the float, or reuses the one it has, so it can be seen from a
                // distance.
                if (t.BrightFloat) {
                    var light = __instance.gameObject.GetComponent<Light>() ?? __instance.gameObject.AddComponent<Light>();
                    light.color = Color.yellow;
                    light.range = 8f;
                    light.intensity = 1.5f;
                    light.enabled = true;
                }
            }

            [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.Catch))]
            [HarmonyPrefix] private static void FloatCatchPrefix(Fish fish, Character owner) {
                Player player = owner as Player;
                if (!Owned(player) || fish == null) return;
                InscriptionTotals t = Inscriptions.EquippedTotals(player, InscriptionKind.FishingRod);
                var drop = fish.GetComponent<ItemDrop>();
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null && t.FishWeightPercent > 0f) {
                    // The shared data is copied first so only this fish gets the heavier weight.
                    drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone")
                        .Invoke(drop.m_itemData.m_shared, null);
                    drop.m_itemData.m_shared.m_weight *= 1f + t.FishWeightPercent;
                    // The same percent is also the chance of one extra fish. A FishWeightPercent
                    // of 0.2 gives +20% weight and a 20% chance that the stack grows by one.
                    if (UnityEngine.Random.value < t.FishWeightPercent) drop.m_itemData.m_stack++;
                }
                float rareChance = t.RareCatchChancePercent;
                EnvSetup environment = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
                // Storm fishing counts in wet weather or when the current environment's name
                // contains "thunder", compared without regard to case.
                bool wantedWeather = EnvMan.IsWet() || environment != null && environment.m_name != null &&
                    environment.m_name.IndexOf("thunder", StringComparison.OrdinalIgnoreCase) >= 0;
                if (t.StormCatchChancePercent > 0f && wantedWeather) rareChance += t.StormCatchChancePercent;
                // The same total is used both as the roll threshold and as the increase. For
                // example, a rare chance of 0.1 plus a storm chance of 0.15 in rain gives 0.25: on
                // a roll below 0.25, the extra drop chance rises by 0.25, capped at 1.
                if (rareChance > 0f && fish.m_extraDrops != null && UnityEngine.Random.value < rareChance)
                    fish.m_extraDrops.m_dropChance = Math.Min(1f, fish.m_extraDrops.m_dropChance + rareChance);
                // On success, one item of the float's bait prefab is added to the player's
                // inventory, if the bait name resolves to a prefab.
                if (t.BaitPreserveChance > 0f && UnityEngine.Random.value < t.BaitPreserveChance) {
                    FishingFloat bobber = FishingFloat.FindFloat(fish);
                    string bait = bobber != null ? bobber.GetBait() : null;
                    if (!string.IsNullOrEmpty(bait) && (bool)ZNetScene.instance) {
                        GameObject prefab = ZNetScene.instance.GetPrefab(bait);
                        if (prefab != null) player.GetInventory()?.AddItem(prefab, 1);
                    }
                }
            }

            [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.TryToHook))]
            [HarmonyPrefix] private static void TryToHookPrefix(FishingFloat __instance, Fish ___m_nibbler, ref float ___m_nibbleTime) {
                if (___m_nibbler == null || __instance == null || !__instance.m_nview || !__instance.m_nview.IsOwner()) return;
                Player owner = GetRodOwner(__instance);
                if (!Owned(owner)) return;
                InscriptionTotals t = Inscriptions.EquippedTotals(owner, InscriptionKind.FishingRod);
                if (t.HookWindowAdd > 0f && Time.time - ___m_nibbleTime < 0.5f + t.HookWindowAdd) ___m_nibbleTime = Time.time;
            }

            [HarmonyPatch(typeof(FishingFloat), "RPC_Nibble")]
            [HarmonyPostfix] private static void NibblePostfix(FishingFloat __instance, bool correctBait) {
                if (!correctBait || __instance == null || !__instance.m_nview || !__instance.m_nview.IsOwner()) return;
                Player owner = GetRodOwner(__instance);
                if (Owned(owner) && Inscriptions.EquippedTotals(owner, InscriptionKind.FishingRod).BrightFloat)
                    owner.Message(MessageHud.MessageType.Center, Lang.T("equipment.bite", "Bite!"));
            }

            [HarmonyPatch(typeof(Fish), nameof(Fish.FindFloat))]
            [HarmonyPrefix] private static bool FindFloatPrefix(Fish __instance, float ___m_baseHookChance,
                ref FishingFloat __result, bool __runOriginal = true) {
                if (!__runOriginal) return false;
                foreach (FishingFloat floater in FishingFloat.GetAllInstances()) {
                    // The range test uses the float's m_range, which FloatSetup has already scaled
                    // by BiteRadiusPercent.
                    if (floater == null || !floater.IsInWater() || Vector3.Distance(__instance.transform.position, floater.transform.position) > floater.m_range || floater.GetCatch() != null) continue;
                    Player owner = GetRodOwner(floater);
                    float chance = ___m_baseHookChance;
                    if (Owned(owner)) {
                        InscriptionTotals t = Inscriptions.EquippedTotals(owner, InscriptionKind.FishingRod);
                        // A base chance of 0.5 with a wait reduction of 0.2 becomes 0.5 / 0.8 =
                        // 0.625. At night, a NightBiteRatePercent of 0.4 raises that to 0.875. The
                        // divisor never drops below 0.1.
                        if (t.FishBiteWaitReduction > 0f) chance /= Math.Max(.1f, 1f - t.FishBiteWaitReduction);
                        if (t.NightBiteRatePercent > 0f && !EnvMan.IsDay()) chance *= 1f + t.NightBiteRatePercent;
                    }
                    if (UnityEngine.Random.value < chance) { __result = floater; return false; }
                }
                __result = null;
                return false;
            }

            [HarmonyPatch(typeof(Fish), nameof(Fish.Escape))]
            [HarmonyPostfix] private static void EscapePostfix(Fish __instance, ref float ___m_escapeTime) {
                // Shortens the fish's escape time after the game sets it, with a floor of 10%, and
                // writes the new value to the fish's ZDO escape entry so the stored value matches
                // the shortened one.
                Player owner = GetRodOwner(FishingFloat.FindFloat(__instance));
                if (!Owned(owner)) return;
                InscriptionTotals t = Inscriptions.EquippedTotals(owner, InscriptionKind.FishingRod);
                if (t.LineEscapeReduction > 0f) {
                    ___m_escapeTime *= Math.Max(.1f, 1f - t.LineEscapeReduction);
                    __instance.m_nview?.GetZDO()?.Set(ZDOVars.s_escape, ___m_escapeTime);
                }
            }

            [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSeeTarget), typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Character))]
            [HarmonyPrefix] private static void SeaSight(Transform me, Character target, ref float viewRange) {
                if (!Inscriptions.Enabled || me == null || !(target is Player player) || player.m_nview == null || !player.m_nview.IsValid()) return;
                float value = player.m_nview.GetZDO().GetFloat(PlayerGearEffects.SeaDetection);
                if (value > 0f && (Heightmap.FindBiome(me.position) == Heightmap.Biome.Ocean ||
                    me.TryGetComponent(out Character creature) && creature.IsSwimming())) {
                    viewRange *= PlayerGearEffectRules.DetectionFactor(value, 0f, false);
                }
            }

            [HarmonyPatch(typeof(Player), "FixedUpdate")] [HarmonyPostfix]
            private static void PlayerFixedUpdatePostfix(Player __instance) {
                if (!Owned(__instance)) return;
                if (Inscriptions.EquippedTotals(__instance, InscriptionKind.FishingRod).HearthAngler &&
                    (__instance.m_nearFireTimer < 2f || EffectArea.IsPointInsideArea(__instance.transform.position, EffectArea.Type.Fire, 6f))) {
                    __instance.GetSEMan()?.RemoveStatusEffect(SEMan.s_statusEffectCold);
                    __instance.GetSEMan()?.RemoveStatusEffect(SEMan.s_statusEffectFreezing);
                }
            }

            [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))] [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void SaveSeedAfterPlacement(Player __instance, Piece piece, bool __result) {
                // Use the object only after the game accepted it; other mods may extend or reject this path.
                if (__result) BuildPrice.PreserveSeed(__instance, piece);
            }

            [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))] [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> ScopeBuildCost(IEnumerable<CodeInstruction> instructions) =>
                TranspileGuard.Optional(instructions, code => {
                    var select = AccessTools.Method(typeof(PieceTable), "GetSelectedPiece");
                    // Exactly one matching call is required; a different count stops this rewrite
                    // through TranspileGuard.
                    TranspileGuard.RequireSites(code, i => i.Calls(select), 1, "Build requirement selection");
                    int selectedPiece = code.FindIndex(i => i.Calls(select)) + 1;
                    code.InsertRange(selectedPiece, new[] {
                        new CodeInstruction(OpCodes.Ldarg_0),
                        new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Hooks), nameof(BeginBuildPrice)))
                    });
                    return code;
                });

            /// <summary>
            /// Opens the pricing scope for the selected piece, and passes whether twin placement
            /// would apply. RestorePlacementFields closes the scope with the Active value that
            /// UpdatePlacementPrefix saved before the method body ran.
            /// </summary>
            private static Piece BeginBuildPrice(Piece piece, Player player) =>
                BuildPrice.Begin(piece, player, CanMirror(player, piece));

            [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))] [HarmonyFinalizer]
            private static void RestorePlacementFields(
                ref float ___m_maxPlaceDistance, ref float ___m_placeRotationDegrees,
                ref float ___m_placeDelay, ref float ___m_removeDelay, PlacementFields __state) {
                BuildPrice.End(__state.Price);
                if (!__state.Applied) return;
                ___m_placeDelay = __state.PlaceDelay;
                ___m_removeDelay = __state.RemoveDelay;
                RestoreGhostFields(ref ___m_maxPlaceDistance, ref ___m_placeRotationDegrees, __state);
            }

            [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))] [HarmonyPrefix]
            private static void ScopeGhostFields(Player __instance,
                ref float ___m_maxPlaceDistance, ref float ___m_placeRotationDegrees,
                out PlacementFields __state) {
                __state = default;
                if (!Owned(__instance) || !__instance.InPlaceMode() ||
                    placementFieldPlayer == (Object)__instance) return;
                InscriptionTotals hammer = Inscriptions.Totals(__instance.GetRightItem());
                __state = ApplyGhostFields(__instance, hammer, ref ___m_maxPlaceDistance, ref ___m_placeRotationDegrees);
            }

            [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))] [HarmonyFinalizer]
            private static void RestoreGhostFields(
                ref float ___m_maxPlaceDistance, ref float ___m_placeRotationDegrees, PlacementFields __state) {
                if (!__state.Applied) return;
                ___m_maxPlaceDistance = __state.Range;
                ___m_placeRotationDegrees = __state.Rotation;
                placementFieldPlayer = __state.Previous;
            }

            /// <summary>
            /// Saves the current range, rotation and placementFieldPlayer in the returned state,
            /// then marks this player as modified. BuildRangeAdd is added to the range.
            /// RotationStepDegrees replaces the step rather than scaling it, so a value of 15 makes
            /// every turn 15 degrees.
            /// </summary>
            private static PlacementFields ApplyGhostFields(Player player, InscriptionTotals hammer,
                ref float range, ref float rotation) {
                PlacementFields state = new PlacementFields {
                    Applied = true, Previous = placementFieldPlayer, Range = range, Rotation = rotation
                };
                placementFieldPlayer = player;
                if (hammer.BuildRangeAdd > 0f) range += hammer.BuildRangeAdd;
                if (hammer.RotationStepDegrees > 0f) rotation = hammer.RotationStepDegrees;
                return state;
            }

            [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))] [HarmonyPostfix]
            private static void RecordPlacedPiece(Piece __instance, long uid) {
                BuildPrice.Record(__instance, uid);
                var view = __instance.m_nview;
                // SetCreator also runs on every loaded legacy crop; keep archived stamp bytes untouched.
                if (placingPlayer == null || uid != placingPlayer.GetPlayerID() || uid != __instance.GetCreator() ||
                    view == null || !view.IsValid() || !view.IsOwner()) return;
                ZDO zdo = view.GetZDO();
                // The ZDO's user id and id, the session id and placementFirstId decide whether
                // this object comes from the current PlacePiece rather than an older load.
                if (!PlacementRules.IsNewPlacement(true, zdo.m_uid.UserID, ZDOMan.GetSessionID(),
                    zdo.m_uid.ID, placementFirstId)) return;
                // Crop stamps come from the Cultivator totals. Only effects that are positive or
                // switched on are written, so an unset key means that effect is absent.
                if (__instance.TryGetComponent(out Plant plant) && CropEffectTargets.IsCrop(plant)) {
                    InscriptionTotals totals = Inscriptions.EquippedTotals(placingPlayer, InscriptionKind.Cultivator);
                    if (totals.CropGrowthSpeedPercent > 0f) zdo.Set(CropGrowthKey, totals.CropGrowthSpeedPercent);
                    if (totals.RainGrowthSpeedPercent > 0f) zdo.Set(CropRainKey, totals.RainGrowthSpeedPercent);
                    if (totals.MoonGrowthSpeedPercent > 0f) zdo.Set(CropMoonKey, totals.MoonGrowthSpeedPercent);
                    if (totals.EvenStand) zdo.Set(CropEvenKey, true);
                    if (totals.PlantSpacing > 0f) zdo.Set(CropSpacingKey, totals.PlantSpacing);
                    if (totals.HardySeedbed) zdo.Set(CropHardyKey, true);
                }
                // Only fireplaces continue. Their slow-burn value comes from the right-hand item's
                // totals, not from EquippedTotals, and SlowBurnFuel reads it back when fuel is
                // burned.
                if (__instance.GetComponent<Fireplace>() == null) return;
                float value = Inscriptions.Totals(placingPlayer.GetRightItem()).FuelBurnRateReduction;
                if (value > 0f) zdo.Set(SlowBurnKey, value);
            }

            [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))] [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static void ReadRefundCost(Piece __instance, out Piece.Requirement[] __state) =>
                __state = BuildPrice.UseRefund(__instance);

            [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))] [HarmonyFinalizer]
            [HarmonyPriority(Priority.Last)]
            private static void RestoreRefundCost(Piece __instance, Piece.Requirement[] __state) {
                if (__state != null) __instance.m_resources = __state;
            }

            [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))] [HarmonyPrefix]
            private static void UpdatePlacementPrefix(Player __instance, bool takeInput,
                ref float ___m_maxPlaceDistance, ref float ___m_placeDelay, ref float ___m_removeDelay,
                ref float ___m_placeRotationDegrees, out PlacementFields __state) {
                __state = new PlacementFields { Price = BuildPrice.Active };
                // An outer UpdatePlacement for this player has already applied the fields;
                // applying them again would stack the bonuses.
                if (placementFieldPlayer == (Object)__instance) return;
                if (!Owned(__instance) || !__instance.InPlaceMode()) {
                    if (__instance == Player.m_localPlayer) LineLayer.Observe(null, false, 0);
                    return;
                }
                ItemDrop.ItemData hammer = __instance.GetRightItem();
                InscriptionTotals t = Inscriptions.Totals(hammer);
                __state = ApplyGhostFields(__instance, t, ref ___m_maxPlaceDistance, ref ___m_placeRotationDegrees);
                __state.Price = BuildPrice.Active;
                __state.PlaceDelay = ___m_placeDelay;
                __state.RemoveDelay = ___m_removeDelay;
                // The factor never drops below 0.1. A BuildTimeReduction of 0.4 turns a 0.5 s
                // delay into 0.3 s.
                if (t.BuildTimeReduction > 0f) ___m_placeDelay *= Math.Max(.1f, 1f - t.BuildTimeReduction);
                if (t.RemovalTimeReduction > 0f) ___m_removeDelay *= Math.Max(.1f, 1f - t.RemovalTimeReduction);
                if (__instance == Player.m_localPlayer) {
                    // Line laying is held while Attack or JoyPlace is pressed and the tool allows
                    // at least one line piece. Observe is fed every frame so the layer can follow
                    // press and release.
                    bool held = t.LineLayerMax > 0 && (ZInput.GetButton("Attack") || ZInput.GetButton("JoyPlace"));
                    LineLayer.Observe(hammer, held, t.LineLayerMax);
                    // While another line piece fits, the place delay is capped at 0.3 s. When more
                    // than 0.3 s has passed since the last tool use, m_placePressedTime is set to
                    // now, so a held button keeps registering as a press.
                    if (takeInput && LineLayer.CanPlace(1) && !Hud.InRadial() && !ZInput.GetButton("JoyAltKeys")) {
                        Piece selected = __instance.GetSelectedPiece();
                        if (selected != null && !selected.m_repairPiece && !selected.m_removePiece) {
                            ___m_placeDelay = Math.Min(___m_placeDelay, .3f);
                            if (Time.time - __instance.m_lastToolUseTime > .3f) __instance.m_placePressedTime = Time.time;
                        }
                    }
                }
                // Planting reduction is computed from the saved original delay, so it replaces
                // both the build-time reduction and the 0.3 s line cap. An original 0.5 s with a
                // reduction of 0.5 becomes 0.25 s.
                if (t.PlantingTimeReduction > 0f) ___m_placeDelay = __state.PlaceDelay * Math.Max(.1f, 1f - t.PlantingTimeReduction);
            }

            [HarmonyPatch(typeof(Player), nameof(Player.FindClosestSnapPoints))]
            [HarmonyPrefix] private static void FindClosestSnapPointsPrefix(Player __instance, ref float maxSnapDistance) {
                if (Owned(__instance)) {
                    InscriptionTotals t = Inscriptions.EquippedTotals(__instance, InscriptionKind.Hammer);
                    if (t.SnapRangePercent > 0f) maxSnapDistance *= 1f + t.SnapRangePercent;
                }
            }

            [HarmonyPatch(typeof(Player), "UpdateWearNTearHover")] [HarmonyPostfix]
            private static void UpdateWearNTearHoverPostfix(Player __instance) {
                if (!Owned(__instance)) return;
                InscriptionTotals t = Inscriptions.EquippedTotals(__instance, InscriptionKind.Hammer);
                if (t.StressSightRange > 0f && GameCamera.instance != null &&
                    Physics.Raycast(GameCamera.instance.transform.position, GameCamera.instance.transform.forward,
                        out RaycastHit hit, t.StressSightRange, __instance.m_removeRayMask))
                    hit.collider.GetComponentInParent<Piece>()?.GetComponent<WearNTear>()?.Highlight();
            }

            [HarmonyPatch(typeof(Player), nameof(Player.Repair))] [HarmonyPostfix]
            private static void RepairPostfix(Player __instance) {
                if (!Owned(__instance)) return;
                Piece anchor = __instance.GetHoveringPiece();
                if (!anchor) return;
                if (Inscriptions.EquippedTotals(__instance, InscriptionKind.Hammer).RepairSplashPercent > 0f) {
                    foreach (Collider c in Physics.OverlapSphere(anchor.transform.position, 2f, LayerMask.GetMask("piece"))) {
                        Piece piece = c.GetComponentInParent<Piece>();
                        if (piece != null && piece != anchor) piece.GetComponent<WearNTear>()?.Repair();
                    }
                }
            }

            [HarmonyPatch(typeof(WearNTear), "UpdateWear")] [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> WeatherWear(IEnumerable<CodeInstruction> instructions) =>
                TranspileGuard.Optional(instructions, code => {
                    var rainTimer = AccessTools.Field(typeof(WearNTear), "m_rainTimer");
                    var snow = AccessTools.Field(typeof(Game), "m_snowDamage");
                    var ash = AccessTools.Field(typeof(Game), "m_ashDamage");
                    var scale = AccessTools.Method(typeof(Hooks), nameof(ScaleWeatherWear));
                    int rainSites = 0, snowSites = 0, ashSites = 0;
                    // The scan runs backward, so instructions inserted after index i never move
                    // entries that are still to be checked. It stops at 2 because the rain test
                    // looks two instructions back.
                    for (int i = code.Count - 2; i >= 2; i--) {
                        if (code[i + 1].opcode != OpCodes.Add) continue;
                        // The rain site is the constant 5 added right after a store to
                        // m_rainTimer. The snow and ash sites are loads of Game's damage fields.
                        if (code[i].opcode == OpCodes.Ldc_R4 && object.Equals(code[i].operand, 5f)
                            && code[i - 2].StoresField(rainTimer)) rainSites++;
                        else if (code[i].LoadsField(snow)) snowSites++;
                        else if (code[i].LoadsField(ash)) ashSites++;
                        else continue;
                        code.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
                        code.Insert(i + 2, new CodeInstruction(OpCodes.Call, scale));
                    }
                    // Exactly one site of each kind is required; any other count throws, which
                    // stops the rewrite.
                    if (rainSites != 1 || snowSites != 1 || ashSites != 1)
                        throw new InvalidOperationException("WearNTear weather damage sites changed");
                    return code;
                });

            /// <summary>
            /// Only the piece owner scales, and only for pieces with a creator id. The
            /// WeatherProtection value is taken near the piece within 20 for the creator, and
            /// PlayerGearEffectRules.WeatherDamage turns it into the new damage.
            /// </summary>
            private static float ScaleWeatherWear(float damage, WearNTear wear) {
                if (!Inscriptions.Enabled || wear.m_piece == null || !wear.m_nview.IsOwner()) return damage;
                long creator = wear.m_nview.GetZDO().GetLong(ZDOVars.s_creator);
                if (creator == 0) return damage;
                float value = PlayerGearEffects.NearbyValue(Player.GetPlayer(creator), wear.transform.position,
                    PlayerGearEffects.WeatherProtection, 20f, 0);
                return PlayerGearEffectRules.WeatherDamage(damage, value);
            }

            [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.GetMaterialProperties))] [HarmonyPostfix]
            private static void GetMaterialPropertiesPostfix(WearNTear __instance, ref float maxSupport,
                ref float horizontalLoss, ref float verticalLoss) {
                ZDO zdo = __instance.m_nview != null && __instance.m_nview.IsValid() ? __instance.m_nview.GetZDO() : null;
                float percent = zdo?.GetFloat(SupportKey) ?? 0f;
                if (!PlacementRules.HasStamp(percent) && zdo != null &&
                    PlacementRules.IsNewPlacement(placingPlayer != null, zdo.m_uid.UserID,
                        ZDOMan.GetSessionID(), zdo.m_uid.ID, placementFirstId))
                    percent = Inscriptions.EquippedTotals(placingPlayer, InscriptionKind.Hammer).StructuralSupportPercent;
                float m = PlacementRules.SupportMultiplier(percent);
                maxSupport *= m; horizontalLoss /= m; verticalLoss /= m;
            }

            [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))] [HarmonyPrefix]
            private static void BeginPlacement(Player __instance, out (Player Old, uint FirstId) __state) {
                __state = (placingPlayer, placementFirstId);
                placingPlayer = Owned(__instance) ? __instance : null;
                placementFirstId = (uint?)ZDOMan.instance?.m_nextUid ?? uint.MaxValue;
            }
            [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))] [HarmonyFinalizer]
            private static void EndPlacement((Player Old, uint FirstId) __state) {
                placingPlayer = __state.Old;
                placementFirstId = __state.FirstId;
            }
            [HarmonyPatch(typeof(WearNTear), "OnPlaced")] [HarmonyPostfix]
            private static void SaveSupport(WearNTear __instance) {
                var view = __instance.m_nview;
                if (placingPlayer == null || view == null || !view.IsValid() || !view.IsOwner()) return;
                ZDO zdo = view.GetZDO();
                if (!PlacementRules.IsNewPlacement(true, zdo.m_uid.UserID, ZDOMan.GetSessionID(),
                    zdo.m_uid.ID, placementFirstId)) return;
                float percent = Inscriptions.EquippedTotals(placingPlayer, InscriptionKind.Hammer).StructuralSupportPercent;
                if (PlacementRules.HasStamp(percent) && !PlacementRules.HasStamp(zdo.GetFloat(SupportKey)))
                    zdo.Set(SupportKey, percent);
                __instance.m_support = __instance.GetMaxSupport();
                __instance.ClearCachedSupport();
            }

            /// <summary>
            /// True only for the local player while placementFieldPlayer is that player, which
            /// holds between the placement prefixes and their finalizers, and only while the line
            /// layer reports Active.
            /// </summary>
            private static bool LineLayerActive(Player player) =>
                player == Player.m_localPlayer && player == placementFieldPlayer && LineLayer.Active;

            [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))] [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool WithinLineLayerCap(Player __instance, bool __runOriginal = true)
                => __runOriginal && (!LineLayerActive(__instance) || LineLayer.CanPlace(1));

            [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))] [HarmonyPostfix]
            private static void LinePiecePlaced(Player __instance) {
                // Counts every PlacePiece during line laying, including the twin placed by
                // FinishMirror, which is why PrepareMirror asks for room for 2.
                if (LineLayerActive(__instance)) LineLayer.Placed();
            }

            // Twin support must be checked before PlacePiece schedules anything or spends resources.
            [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))] [HarmonyPrefix]
            private static void BeginMirror(Player __instance, Piece piece, out PlacementAttempt __state) {
                // Saves the outer attempt for EndMirror. A new attempt is opened only when
                // CanMirror allows mirroring of this piece.
                __state = attempt;
                attempt = CanMirror(__instance, piece) ? new PlacementAttempt { Player = __instance, Piece = piece } : null;
            }
            /// <summary>
            /// Restores the outer attempt even if TryPlacePiece throws, so a stale twin never
            /// reaches a later placement.
            /// </summary>
            [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))] [HarmonyFinalizer]
            private static void EndMirror(PlacementAttempt __state) { attempt = __state; }

            /// <summary>
            /// Priority Last makes it run after the other ghost postfixes, including grid snapping
            /// and the height dial, so the twin is built from the final ghost pose. It exits for
            /// the nested validation run, a missing ghost, or a status that is not Valid.
            /// </summary>
            [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))] [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void PrepareMirror(Player __instance) {
                if (validating != null || __instance.m_placementGhost == null ||
                    __instance.m_placementStatus != Player.PlacementStatus.Valid) return;
                // With no attempt open, this is an ordinary frame, so only the affordability
                // preview is updated.
                if (attempt == null) { UpdateMirrorPricePreview(__instance); return; }
                if (attempt.Player != __instance) return;
                Piece piece = attempt.Piece;
                Transform ghost = __instance.m_placementGhost.transform;
                // Repeats the placement ray test to get the surface point and normal under the
                // main ghost. When it fails, the placement is marked invalid.
                if (!__instance.PieceRayTest(out Vector3 point, out Vector3 normal, out _, out _, out _,
                        piece.m_waterPiece || piece.m_noInWater)) {
                    __instance.m_placementStatus = Player.PlacementStatus.Invalid;
                    return;
                }
                // The twin sits 2 units along the ghost's local left. At yaw 0 the offset is (-2,
                // 0, 0); at yaw 90 it is (0, 0, 2).
                Vector3 offset = ghost.rotation * Vector3.left * 2f;
                // Pitch and roll are kept and yaw is negated, so a ghost turned 30 degrees gives a
                // twin at -30, a mirror image rather than a copy.
                Mirror mirror = new Mirror {
                    Player = __instance, Position = ghost.position + offset, Contact = point + offset,
                    Normal = normal,
                    Rotation = Quaternion.Euler(ghost.rotation.eulerAngles.x, -ghost.rotation.eulerAngles.y,
                        ghost.rotation.eulerAngles.z)
                };
                // && binds tighter than ||, so the placement is invalid when the line layer has no
                // room for two pieces, or when MirrorAllowed rejects the twin. If the first part
                // is already true, ValidateTwin and BothCosts are not evaluated at all.
                if (LineLayerActive(__instance) && !LineLayer.CanPlace(2) || !PlacementRules.MirrorAllowed(true, true,
                    ValidateTwin(mirror), BothCosts(__instance, piece))) {
                    InvalidateMirror(__instance);
                    return;
                }
                attempt.Twin = mirror;
            }

            [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))] [HarmonyPostfix]
            private static void FinishMirror(Player __instance, Piece piece, bool __result) {
                Mirror mirror = attempt?.Twin;
                if (!__result || mirror == null || attempt.Player != __instance) return;
                mirrorPlacing = true;
                try {
                    // The cheat flag is true when the inventory reports the piece's resources as
                    // cheated, or when no-cost cheat is on, unless the profile bypasses cheat
                    // checks.
                    bool cheat = (__instance.GetInventory().ItemCheated(piece.m_resources, -1) || __instance.NoCostCheat()) &&
                        !PlayerProfile.s_bypassCheatChecks;
                    __instance.PlacePiece(piece, mirror.Position, mirror.Rotation, false, cheat);
                } finally { mirrorPlacing = false; }
            }

            [HarmonyPatch(typeof(Player), nameof(Player.PieceRayTest))] [HarmonyPrefix]
            private static bool TwinRay(Player __instance, ref Vector3 point, ref Vector3 normal,
                ref Piece piece, ref Heightmap heightmap, ref Collider waterSurface, bool water, ref bool __result,
                bool __runOriginal = true) {
                if (!__runOriginal) return false;
                if (validating == null || validating.Player != __instance) return true;
                point = normal = Vector3.zero;
                piece = null; heightmap = null; waterSurface = null; __result = false;
                int rays = water ? __instance.m_placeWaterRayMask : __instance.m_placeRayMask;
                // m_maxPlaceDistance here already includes BuildRangeAdd when the placement fields
                // are scoped for this player.
                if (Physics.Raycast(validating.Contact + validating.Normal * .25f, -validating.Normal,
                        out RaycastHit hit, .5f, rays) && hit.collider != null &&
                    hit.collider.attachedRigidbody == null && Vector3.Distance(__instance.m_eye.position, validating.Position) <
                    __instance.m_maxPlaceDistance + __instance.m_placementGhost.GetComponent<Piece>().m_extraPlacementDistance) {
                    point = hit.point; normal = hit.normal;
                    piece = hit.collider.GetComponentInParent<Piece>();
                    heightmap = hit.collider.GetComponent<Heightmap>();
                    if (hit.collider.gameObject.layer == LayerMask.NameToLayer("Water")) waterSurface = hit.collider;
                    __result = true;
                }
                return false;
            }

            [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))] [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> TwinPose(IEnumerable<CodeInstruction> instructions) {
                twinPose = false;
                return TranspileGuard.Optional(instructions, RedirectPose);
            }

            /// <summary>
            /// Swaps each call to the position and rotation setters of Transform for static calls
            /// to GhostPosition and GhostRotation. The static methods take the transform and the
            /// value in the same stack order as the instance setters, so only the opcode and the
            /// operand change.
            /// </summary>
            internal static List<CodeInstruction> RedirectPose(List<CodeInstruction> instructions) {
                var position = AccessTools.PropertySetter(typeof(Transform), nameof(Transform.position));
                var rotation = AccessTools.PropertySetter(typeof(Transform), nameof(Transform.rotation));
                int moved = 0, turned = 0;
                foreach (CodeInstruction instruction in instructions) {
                    if (instruction.Calls(position)) {
                        moved++; instruction.opcode = OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(InscriptionHooksTools), nameof(GhostPosition));
                    } else if (instruction.Calls(rotation)) {
                        turned++; instruction.opcode = OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(InscriptionHooksTools), nameof(GhostRotation));
                    }
                }
                // At least one setter of each kind must have been replaced; otherwise the ghost
                // could not be pinned to both position and rotation.
                if (moved == 0 || turned == 0) throw new InvalidOperationException("Placement ghost pose changed");
                twinPose = true;
                return instructions;
            }

            [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UpdateFireplace))]
            [HarmonyTranspiler] [HarmonyPriority(Priority.Low)]
            private static IEnumerable<CodeInstruction> ApplySlowBurn(IEnumerable<CodeInstruction> instructions) =>
                TranspileGuard.Optional(instructions, code => {
                    var secPerFuel = AccessTools.Field(typeof(Fireplace), "m_secPerFuel");
                    int sites = 0, insertAt = -1;
                    // The bound i + 3 < Count keeps all four pattern reads inside the list. A
                    // second match throws, so the insertion point is never ambiguous.
                    for (int i = 0; i + 3 < code.Count; i++) {
                        if (!code[i].LoadsField(secPerFuel)) continue;
                        if (code[i + 1].opcode != OpCodes.Conv_R8) continue;
                        if (code[i + 2].opcode != OpCodes.Div) continue;
                        if (code[i + 3].opcode != OpCodes.Conv_R4) continue;
                        if (++sites > 1) throw new InvalidOperationException("Multiple fireplace fuel calculations");
                        insertAt = i + 4;
                    }
                    if (insertAt < 0) throw new InvalidOperationException("Fireplace fuel calculation changed");
                    code.InsertRange(insertAt, new[] {
                        new CodeInstruction(OpCodes.Ldarg_0),
                        new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Hooks), nameof(SlowBurnFuel)))
                    });
                    return code;
                });

            /// <summary>
            /// Only the fireplace's owner changes consumption, using the SlowBurnKey value stamped
            /// when the fireplace was placed. Other peers pass the value through unchanged.
            /// </summary>
            private static float SlowBurnFuel(float consumed, Fireplace fire) {
                ZNetView view = fire.m_nview;
                if (view == null || !view.IsValid() || !view.IsOwner()) return consumed;
                return PlacementRules.FuelConsumed(consumed, view.GetZDO().GetFloat(SlowBurnKey));
            }

            [HarmonyPatch(typeof(Piece), nameof(Piece.GetComfort))] [HarmonyPostfix]
            private static void GetComfortPostfix(ref int __result) {
                if (__result <= 0 || !Owned(Player.m_localPlayer)) return;
                InscriptionTotals t = Inscriptions.EquippedTotals(Player.m_localPlayer, InscriptionKind.Hammer);
                if (t.ComfortAdd > 0f) __result = (int)Math.Round(__result * (1f + t.ComfortAdd));
            }

            [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))] [HarmonyPostfix]
            private static void UpdatePlacementGhostPostfix(Player __instance, GameObject ___m_placementGhost) {
                if (validating != null || !Owned(__instance) || ___m_placementGhost == null || !___m_placementGhost.activeSelf) return;
                InscriptionTotals t = Inscriptions.EquippedTotals(__instance, InscriptionKind.Hammer);
                if (t.GhostGrid) {
                    Vector3 pos = ___m_placementGhost.transform.position;
                    // Grid mode rounds x and z to whole units and leaves height alone; 3.6, 5.2
                    // becomes 4, 5.
                    ___m_placementGhost.transform.position = new Vector3(Mathf.Round(pos.x), pos.y, Mathf.Round(pos.z));
                }
                if (t.HeightDial) {
                    // Holding Alt or JoyAltKeys and scrolling moves the nudge by 0.25 per frame
                    // with scroll, within ±2. The nudge is applied every frame while it is not
                    // zero.
                    if (ZInput.GetButton("JoyAltKeys") || ZInput.GetKey(KeyCode.LeftAlt, true)) {
                        float scroll = ZInput.GetMouseScrollWheel();
                        if (Mathf.Abs(scroll) > .01f)
                            heightNudge = Mathf.Clamp(heightNudge + Mathf.Sign(scroll) * .25f, -2f, 2f);
                    }
                    if (Mathf.Abs(heightNudge) > .001f) ___m_placementGhost.transform.position += Vector3.up * heightNudge;
                }
                // At night the ghost gets a warm light, either one it already has or a new one, so
                // the build spot is lit.
                if (t.LanternGhost && !EnvMan.IsDay()) {
                    Light light = ___m_placementGhost.GetComponent<Light>() ?? ___m_placementGhost.AddComponent<Light>();
                    light.color = new Color(1f, .9f, .7f);
                    light.range = 6f;
                    light.intensity = 1.2f;
                    light.enabled = true;
                }
                // For a plant ghost over terrain, reports each frame whether the biome under it
                // matches the plant's allowed biome flags.
                if (Inscriptions.EquippedTotals(__instance, InscriptionKind.Cultivator).SeedSense) {
                    Plant plant = ___m_placementGhost.GetComponent<Plant>();
                    if (plant != null) {
                        Heightmap h = Heightmap.FindHeightmap(___m_placementGhost.transform.position);
                        if (h != null && (h.GetBiome(___m_placementGhost.transform.position) & plant.m_biome) != 0)
                            __instance.Message(MessageHud.MessageType.TopLeft, Lang.T("equipment.seed_sense_can_grow_here", "Seed Sense: Can grow here"));
                        else if (h != null)
                            __instance.Message(MessageHud.MessageType.TopLeft, Lang.T("equipment.seed_sense_cannot_grow_in_this_biome", "Seed Sense: Cannot grow in this biome"));
                    }
                }
            }

            [HarmonyPatch(typeof(Character), nameof(Character.AddNoise))] [HarmonyPrefix]
            private static void AddNoisePrefix(Character __instance, ref float range) {
                if (!Owned(__instance as Player)) return;
                InscriptionTotals t = Inscriptions.EquippedTotals((Player)__instance, InscriptionKind.Hammer);
                if (t.BuildNoiseReduction > 0f && __instance.InPlaceMode()) range *= Math.Max(0f, 1f - t.BuildNoiseReduction);
            }

            [HarmonyPatch(typeof(Plant), "GetGrowTime")] [HarmonyPostfix]
            private static void GetGrowTimePostfix(Plant __instance, ref float __result) {
                if (!Inscriptions.Enabled) return;
                ZDO stamp = CropStamp(__instance);
                if (stamp == null) return;
                __result = CropEffectRules.GrowTime(__result, __instance.m_growTime, __instance.m_growTimeMax,
                    stamp.GetBool(CropEvenKey), stamp.GetFloat(CropGrowthKey));
            }

            [HarmonyPatch(typeof(Plant), "UpdateHealth")]
            [HarmonyTranspiler] private static IEnumerable<CodeInstruction> CropHealth(IEnumerable<CodeInstruction> instructions) =>
                TranspileGuard.Optional(instructions, code => {
                    var cold = AccessTools.Field(typeof(Plant), nameof(Plant.m_tolerateCold));
                    var space = AccessTools.Method(typeof(Plant), nameof(Plant.HaveGrowSpace));
                    TranspileGuard.RequireSites(code, instruction => instruction.LoadsField(cold), 1, "Crop cold tolerance");
                    TranspileGuard.RequireSites(code, instruction => instruction.Calls(space), 1, "Crop spacing");
                    var credit = AccessTools.Method(typeof(Hooks), nameof(CreditCropWeather));
                    for (int i = code.Count - 1; i >= 0; i--) {
                        var item = code[i];
                        // Labels and exception blocks move from the ret to the inserted load, so
                        // every branch that jumps to the return also runs CreditCropWeather first.
                        if (item.opcode == OpCodes.Ret) {
                            var anchor = new CodeInstruction(OpCodes.Ldarg_0);
                            item.MoveLabelsTo(anchor);
                            item.MoveBlocksTo(anchor);
                            code.Insert(i, anchor);
                            code.Insert(i + 1, new CodeInstruction(OpCodes.Call, credit));
                        } else if (item.LoadsField(cold)) {
                            item.opcode = OpCodes.Call; item.operand = AccessTools.Method(typeof(Hooks), nameof(ToleratesCold));
                        } else if (item.Calls(space)) {
                            item.opcode = OpCodes.Call; item.operand = AccessTools.Method(typeof(Hooks), nameof(HasGrowSpace));
                        }
                    }
                    return code;
                });

            private static ZDO CropStamp(Plant plant) =>
                plant.m_nview != null && plant.m_nview.IsValid() ? plant.m_nview.GetZDO() : null;

            /// <summary>
            /// Credits extra growth for rain or night by moving the plant time back. The weather
            /// rate and the time it took effect are stored on the crop's ZDO. Only the owner does
            /// this, only for crops stamped with a rain or moon bonus, and only while the plant is
            /// Healthy.
            /// </summary>
            private static void CreditCropWeather(Plant plant) {
                ZDO crop = CropStamp(plant);
                if (crop == null || !plant.m_nview.IsOwner() || !ZNet.instance) return;
                float maximumRain = crop.GetFloat(CropRainKey), maximumMoon = crop.GetFloat(CropMoonKey);
                if (maximumRain <= 0f && maximumMoon <= 0f) return;
                long resetAt = crop.GetLong(CropWeatherAtKey);
                float percent = Inscriptions.Enabled && plant.m_status == Plant.Status.Healthy && EnvMan.instance != null
                    ? CropEffectRules.WeatherGrowthBonus(
                        EnvMan.IsWet() ? maximumRain : 0f, EnvMan.IsNight() ? maximumMoon : 0f) : 0f;
                // Outside bonus weather the stored start time is cleared. It is written only when
                // it is not already zero, so repeat calls leave the ZDO unchanged.
                if (percent <= 0f) {
                    if (resetAt != 0) crop.Set(CropWeatherAtKey, 0L);
                    return;
                }
                long now = ZNet.instance.GetTime().Ticks;
                float lastPercent = crop.GetFloat(CropWeatherRateKey);
                long elapsedTicks = now - resetAt;
                // The same rate within one second of the last update is skipped, so a ZDO write
                // happens at most once a second while the weather holds.
                if (resetAt != 0 && lastPercent == percent && elapsedTicks >= 0 && elapsedTicks < TimeSpan.TicksPerSecond) return;
                // Seconds are worked out from the stored start time up to now at the previous
                // rate. The new start time and rate are stored before the plant time is shifted.
                double grown = CropEffectRules.WeatherGrowthSeconds(resetAt, now, lastPercent, percent);
                crop.Set(CropWeatherAtKey, now);
                crop.Set(CropWeatherRateKey, percent);
                if (grown <= 0d) return;
                long planted = crop.GetLong(ZDOVars.s_plantTime);
                // A credit of 2.5 s moves the plant time back by 25,000,000 ticks, so the crop
                // counts as planted that much earlier.
                if (planted > 0) crop.Set(ZDOVars.s_plantTime, planted - (long)(grown * TimeSpan.TicksPerSecond));
            }

            /// <summary>
            /// A plant tolerates cold if its prefab says so, or if it was stamped Hardy while
            /// inscriptions are enabled.
            /// </summary>
            private static bool ToleratesCold(Plant plant) =>
                plant.m_tolerateCold || (Inscriptions.Enabled && CropStamp(plant)?.GetBool(CropHardyKey) == true);
            /// <summary>
            /// Temporarily sets m_growRadius to the radius CropEffectRules.Spacing gives for the
            /// stamped spacing. The finally block restores the original radius, even if the check
            /// throws. When the radius does not change, the plain check runs.
            /// </summary>
            private static bool HasGrowSpace(Plant plant) {
                if (!Inscriptions.Enabled) return plant.HaveGrowSpace();
                float original = plant.m_growRadius;
                float radius = CropEffectRules.Spacing(original, CropStamp(plant)?.GetFloat(CropSpacingKey) ?? 0f);
                if (radius == original) return plant.HaveGrowSpace();
                plant.m_growRadius = radius;
                try { return plant.HaveGrowSpace(); } finally { plant.m_growRadius = original; }
            }

            [HarmonyPatch(typeof(Player), "GetBuildStamina")] [HarmonyPostfix]
            private static void GetBuildStaminaPostfix(Player __instance, ref float __result) {
                if (!Owned(__instance)) return;
                InscriptionTotals t = Inscriptions.EquippedTotals(__instance, InscriptionKind.Cultivator);
                if (t.CultivateStaminaReduction > 0f) __result = __result * Math.Max(.1f, 1f - t.CultivateStaminaReduction);
            }

            [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))] [HarmonyPrefix]
            private static void PickableInteractPrefix(Pickable __instance, Humanoid character, ref int ___m_bonusYieldAmount) {
                if (!Owned(character as Player) || !__instance.CanBePicked()) return;
                InscriptionTotals t = Inscriptions.EquippedTotals((Player)character, InscriptionKind.Cultivator);
                if (t.ExtraHarvestChance > 0f && UnityEngine.Random.value < t.ExtraHarvestChance) ___m_bonusYieldAmount++;
            }

            /// <summary>
            /// Set while a sweep runs, because each nearby Interact call re-enters the postfix
            /// below.
            /// </summary>
            private static bool reaperSweeping;
            [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))] [HarmonyPostfix]
            private static void PickableInteractPostfix(Pickable __instance, Humanoid character) {
                // After a pick, ReaperSweep also picks every other ready pickable within 3 whose
                // item fits in the inventory. Each of those picks runs the prefix too, so each
                // rolls its own extra harvest.
                if (!Owned(character as Player) || reaperSweeping) return;
                if (Inscriptions.EquippedTotals((Player)character, InscriptionKind.Cultivator).ReaperSweep) {
                    reaperSweeping = true;
                    try {
                        foreach (Collider c in Physics.OverlapSphere(__instance.transform.position, 3f)) {
                            Pickable nearby = c.GetComponentInParent<Pickable>();
                            if (nearby != null && nearby != __instance && nearby.CanBePicked() &&
                                character.GetInventory() != null && character.GetInventory().CanAddItem(nearby.m_itemPrefab, nearby.m_amount))
                                nearby.Interact(character, false, false);
                        }
                    } finally { reaperSweeping = false; }
                }
            }

            [HarmonyPatch(typeof(Pickable), nameof(Pickable.ShouldRespawn))] [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> WildRespawn(IEnumerable<CodeInstruction> instructions) =>
                TranspileGuard.Optional(instructions, code => {
                    var timer = AccessTools.Field(typeof(Pickable), nameof(Pickable.m_respawnTimeMinutes));
                    TranspileGuard.RequireSites(code, instruction => instruction.LoadsField(timer), 1, "Wild respawn time");
                    int loaded = code.FindIndex(instruction => instruction.LoadsField(timer));
                    code.Insert(loaded + 1, new CodeInstruction(OpCodes.Ldarg_0));
                    code.Insert(loaded + 2, new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(Hooks), nameof(WildRespawnTime))));
                    return code;
                });
            /// <summary>
            /// Times of zero or less pass through unchanged. Otherwise, the largest WildRespawn
            /// value published within 20 of the pickable sets the new time through
            /// CropEffectRules.RespawnTime.
            /// </summary>
            private static float WildRespawnTime(float minutes, Pickable pickable) {
                if (minutes <= 0f || !Inscriptions.Enabled || pickable.m_nview == null || !pickable.m_nview.IsValid()) return minutes;
                float value = PlayerGearEffects.LargestNearbyValue(pickable.transform.position,
                    PlayerGearEffects.WildRespawn, 20f);
                return CropEffectRules.RespawnTime(minutes, value);
            }
            [HarmonyPatch(typeof(Plant), "Grow")] [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> GrowCrop(IEnumerable<CodeInstruction> instructions) =>
                TranspileGuard.Optional(instructions, code => {
                    var view = AccessTools.Method(typeof(GameObject), nameof(GameObject.GetComponent),
                        Type.EmptyTypes, new[] { typeof(ZNetView) });
                    TranspileGuard.RequireSites(code, instruction => instruction.Calls(view), 1, "Grown crop view");
                    int viewCall = code.FindIndex(instruction => instruction.Calls(view));
                    code.Insert(viewCall + 1, new CodeInstruction(OpCodes.Ldarg_0));
                    code.Insert(viewCall + 2, new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(Hooks), nameof(CarryPlanter))));
                    return code;
                });

            /// <summary>
            /// Copies the plant's creator id onto the grown pickable's ZDO, on the owning peer
            /// only. CropDamage can then still find the planter after the plant turns into a
            /// pickable.
            /// </summary>
            private static ZNetView CarryPlanter(ZNetView grown, Plant plant) {
                if (grown != null && grown.IsValid() && grown.IsOwner() && grown.GetComponent<Pickable>() != null &&
                    plant.m_nview != null && plant.m_nview.IsValid()) {
                    long creator = plant.m_nview.GetZDO().GetLong(ZDOVars.s_creator);
                    if (creator != 0) grown.GetZDO().Set(CropCreatorKey, creator);
                }
                return grown;
            }

            [HarmonyPatch(typeof(Destructible), "RPC_Damage")] [HarmonyPrefix]
            private static void CropDamage(Destructible __instance, HitData hit) {
                if (!Inscriptions.Enabled || hit == null || __instance.m_nview == null ||
                    !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
                ZDO zdo = __instance.m_nview.GetZDO();
                long owner = zdo.GetLong(CropCreatorKey);
                if (owner == 0) {
                    if (!__instance.TryGetComponent(out Plant plant) || !CropEffectTargets.IsCrop(plant)) return;
                    owner = zdo.GetLong(ZDOVars.s_creator);
                }
                if (owner == 0) return;
                Character attacker = hit.GetAttacker();
                if (attacker == null || attacker is Player) return;
                float value = PlayerGearEffects.PublishedValue(Player.GetPlayer(owner), PlayerGearEffects.CropProtection);
                if (value > 0f) hit.ApplyModifier(CropEffectRules.CreatureDamageFactor(value));
            }

            [HarmonyPatch(typeof(Hud), "Update")] [HarmonyPostfix]
            private static void RipeMarkers(Hud __instance) { RipeCropMarkers.Update(__instance); }

            [HarmonyPatch(typeof(Beehive), nameof(Beehive.GetTimeSinceLastUpdate))] [HarmonyPostfix]
            private static void BeehiveProduction(Beehive __instance, ref float __result) {
                if (!Inscriptions.Enabled || __result <= 0f || !__instance.m_nview.IsOwner()) return;
                Vector3 position = __instance.transform.position;
                float value = PlayerGearEffects.LargestNearbyValue(
                    position, PlayerGearEffects.BeehiveProduction, 12f);
                if (value > 0f)
                    __result = CropEffectRules.HoneySeconds(__result, value, CropEffectTargets.HasCropNear(position, 12f));
            }
        }
    }
}
