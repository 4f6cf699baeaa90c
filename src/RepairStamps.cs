/*
 * Adds inscription effects to building repairs made with an inscribed hammer, with the work split
 * between the repairing client and the piece's owner. The repairer's client packs its hammer's
 * inscription state into its player ZDO whenever its hands change. Its patched Player.Repair runs
 * the normal repair and then sends the piece owner a routed RPC carrying only the hash of that
 * packed string. The owner stamps fire-slowing or support values onto the piece's ZDO only if its
 * RPC_Repair patches recently recorded a real repair from the same sender, the sender's replicated
 * snapshot hashes to the same value, wards allow it and the piece is within reach. The bound RPC,
 * pending waits and recorded repairs are shared static state, reset when the RPC instance changes
 * or the module is torn down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Equipment
{
    internal static class RepairStamps
    {
        /// <summary>
        /// RPC name, registered with RoutedRpcGuard and bound in Register; its stable hash is the
        /// key removed from m_functions when unbinding.
        /// </summary>
        private const string Request = "CyriBex.Equipment.RepairStamp.2";
        /// <summary>
        /// Key on the player's ZDO holding the packed hammer snapshot; an empty string means no
        /// inscribed hammer is in the right hand.
        /// </summary>
        private static readonly int HammerKey = "cyribex.inscriptions.repairHammer.v1".GetStableHashCode();
        /// <summary>
        /// Set by Init once patching succeeds and cleared on teardown; while false, Register and
        /// Publish do nothing and pending waits abort.
        /// </summary>
        private static bool started;
        /// <summary>
        /// The ZRoutedRpc the handler is bound to, compared by reference so each instance is bound
        /// only once.
        /// </summary>
        private static ZRoutedRpc rpc;
        /// <summary>
        /// (sender, piece) pairs with a retry coroutine outstanding, capped at 128; clearing it
        /// makes stale coroutines find their key gone and stop.
        /// </summary>
        private static readonly HashSet<(long Sender, ZDOID Piece)> Waiting =
            new HashSet<(long, ZDOID)>();

        internal static void Init()
        {
            // If patching fails nothing else is set up, so publishing and the RPC stay inactive.
            if (!TranspileGuard.PatchAll(new Harmony("miteren.cyribex.equipment.repair.stamps"),
                typeof(Patches), "equipment repair stamps")) return;
            RoutedRpcGuard.Register(Request);
            // Vanilla Awake has already consumed the defaults event; a regular
            // save load or a toggle-on recreates server ownership locally.
            started = true;
            Register();
            // Teardown: clears the published snapshot, stops the module, unbinds the handler and
            // drops recorded repairs and pending waits.
            Ledger.Add("equipment repair stamp state", () =>
            {
                ZNetView view = Player.m_localPlayer?.m_nview;
                // Writes only while the local player owns its ZDO, so peers stop reading an old
                // snapshot.
                if (ZNet.instance != null && ZDOMan.instance != null && view != null && view.IsValid() && view.IsOwner()
                    && view.GetZDO().GetString(HammerKey, "").Length > 0)
                    view.GetZDO().Set(HammerKey, ""); // owner has authoritative state here
                started = false;
                ZRoutedRpc previous = rpc;
                // Removing the handler lets a later Register bind again, even to the same
                // instance.
                if (previous != null) { previous.m_functions.Remove(Request.GetStableHashCode()); rpc = null; }
                recent = new ConditionalWeakTable<WearNTear, NativeRepair>(); Waiting.Clear();
            });
        }

        /// <summary>
        /// Binds OnStamp to the current ZRoutedRpc; a repeat call with the same instance is a
        /// no-op, while a new instance unbinds the old one and resets recorded repairs and waits,
        /// which belonged to the old session.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc currentRpc = ZRoutedRpc.instance;
            if (!started || currentRpc == null || ReferenceEquals(rpc, currentRpc)) return;
            ZRoutedRpc previous = rpc;
            if (previous != null) previous.m_functions.Remove(Request.GetStableHashCode());
            rpc = currentRpc;
            recent = new ConditionalWeakTable<WearNTear, NativeRepair>(); Waiting.Clear();
            // RPC-triggered calls pass null as awaited, marking a first attempt that may schedule
            // one delayed retry.
            rpc.Register<ZDOID, int>(Request, (sender, piece, hammer) => OnStamp(sender, piece, hammer, null));
        }

        internal static void Changed(Player player, ItemDrop.ItemData item)
        {
            // Republishes only when the changed item is the one now held in the right hand.
            if (player != null && ReferenceEquals(player.RightItem, item)) Publish(player);
        }

        /// <summary>
        /// A hammer must have build pieces, must not stack and must be classed as Hammer by
        /// InscriptionRules.
        /// </summary>
        private static bool IsHammer(ItemDrop.ItemData item, string prefab)
        {
            ItemDrop.ItemData.SharedData shared = item?.m_shared;
            return shared != null && shared.m_buildPieces != null && shared.m_maxStackSize == 1 &&
                InscriptionRules.KindOf(shared.m_itemType.ToString(), prefab, shared.m_name, false) == InscriptionKind.Hammer;
        }

        /// <summary>
        /// Writes the local player's current hammer snapshot to its ZDO and returns it; any other
        /// player gets "" without a write. A right-hand item that is not an inscribed hammer
        /// publishes "", clearing an earlier snapshot. The ZDO is set and force-sent only when the
        /// value differs.
        /// </summary>
        private static string Publish(Player player)
        {
            ZNetView view = player?.m_nview;
            if (!started || player == null || player != Player.m_localPlayer || view == null || !view.IsValid() || !view.IsOwner()) return "";
            ItemDrop.ItemData item = player.RightItem;
            string packed = "";
            if (item?.m_dropPrefab != null && IsHammer(item, item.m_dropPrefab.name) && Inscriptions.TryGet(item, out InscriptionState state))
            {
                // The tier keeps its default when the item has no rarity; the result of TryGetTier
                // is ignored.
                Rarity.TryGetTier(item, out Tier tier);
                packed = RepairStampRules.Pack(item.m_dropPrefab.name.GetStableHashCode(), tier, state);
            }
            ZDO zdo = view.GetZDO();
            if (zdo.GetString(HammerKey, "") != packed) { zdo.Set(HammerKey, packed); ZDOMan.instance?.ForceSendZDO(zdo.m_uid); }
            return packed;
        }

        /// <summary>
        /// Stands in for the WearNTear.Repair call in Player.Repair; RepairThenRequest gets the
        /// native repair and the stamp request, and any exception from the request is logged once
        /// and swallowed so the player's repair still completes.
        /// </summary>
        private static bool Repair(WearNTear wear, Player player, ItemDrop.ItemData tool)
        {
            return RepairStampRules.RepairThenRequest(wear.Repair, () =>
            {
                try { RequestStamp(wear, player, tool); }
                catch (Exception failure) { MwLog.WarnOnce("Equipment.repairStamp", "Could not request the repair stamp: " + failure.Message); }
            });
        }
        /// <summary>
        /// Asks the piece owner to stamp a just-repaired piece. The tool must still be in the right
        /// hand and the piece must have an owner; when another peer owns it, the server must also
        /// have the equipment module.
        /// </summary>
        private static void RequestStamp(WearNTear wear, Player player, ItemDrop.ItemData tool)
        {
            ZNetView netView = wear.m_nview;
            if (!Inscriptions.Enabled || TranspileGuard.Off(typeof(RepairStamps))
                || rpc == null || player == null || !ReferenceEquals(player.RightItem, tool) || netView == null
                || !netView.IsValid() || !netView.HasOwner()
                || (!netView.IsOwner() && ModuleSetParity.ServerModule("equipment") != ModulePresence.Present)) return;
            // Publishing first makes the owner's copy of the snapshot match the hash sent below.
            string packed = Publish(player);
            if (packed.Length == 0) return;
            InscriptionTotals totals = RepairStampRules.Read(packed, tool.m_dropPrefab.name.GetStableHashCode());
            bool fuel = totals.FuelBurnRateReduction > 0 && wear.GetComponent<Fireplace>() != null;
            // No RPC when the hammer would add nothing to this piece, such as a fuel bonus on a
            // piece that is neither a fireplace nor a support.
            if (!RepairStampRules.CanStamp(totals, wear.m_supports, fuel)) return;
            ZDO zdo = netView.GetZDO();
            long owner = zdo.GetOwner();
            // A repair may first make the timed-out/non-owner client the piece's new owner. The hammer snapshot
            // rides with that ZDO, but the target ignores it until its own repair handler has authoritatively won:
            // otherwise a rejected/non-geometric request could persist mitigation the accepted repair never earned.
            if (owner != 0) rpc.InvokeRoutedRPC(owner, Request, zdo.m_uid, packed.GetStableHashCode());
        }

        /// <summary>
        /// Finds the live player whose ZDO is both owned and created by the sender's peer id, so a
        /// peer can act only as its own character; 0 or no match gives null.
        /// </summary>
        private static Player SenderPlayer(long sender)
        {
            if (sender == 0) return null;
            foreach (Player candidate in Player.GetAllPlayers())
            {
                if (candidate == null || candidate.IsDead() || candidate.m_nview == null || !candidate.m_nview.IsValid()) continue;
                ZDO zdo = candidate.m_nview.GetZDO();
                if (zdo.GetOwner() == sender && zdo.m_uid.UserID == sender) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Owner-side handler. awaited is null for a fresh RPC and holds the recorded repair on the
        /// single delayed retry.
        /// </summary>
        private static void OnStamp(long sender, ZDOID pieceId, int hammerSnapshot, NativeRepair awaited)
        {
            if (!Inscriptions.Enabled || TranspileGuard.Off(typeof(RepairStamps))
                || rpc == null || (sender != rpc.m_id && ModuleSetParity.ServerModule("equipment") != ModulePresence.Present)) return;
            GameObject instance = ZNetScene.instance?.FindInstance(pieceId);
            WearNTear wear = instance != null ? instance.GetComponent<WearNTear>() : null;
            ZNetView netView = wear != null ? wear.m_nview : null;
            // Only the piece's owner writes the stamp, so the ZDO change is authoritative.
            if (netView == null || wear.m_piece == null || !netView.IsValid() || !netView.IsOwner()) return;
            // Needs a native repair recorded for this piece from this sender and young enough for
            // MatchesRepair; a retry must still see the very same record, so a newer repair is not
            // served by an older wait.
            if (!recent.TryGetValue(wear, out NativeRepair repair) || !RepairStampRules.MatchesRepair(sender, repair.Sender, Time.unscaledTime - repair.At)
                || (awaited != null && !ReferenceEquals(awaited, repair))) return;

            Player actor = SenderPlayer(sender);
            if (actor == null) return;
            long playerId = actor.GetPlayerID();
            // Each enabled ward covering the piece reports whether the actor built it or is
            // permitted; WardAllows combines them.
            if (playerId == 0 || !RepairStampRules.WardAllows(CoveringWards(wear.transform.position, playerId))) return;
            ZDO actorZdo = actor.m_nview.GetZDO();
            bool haveHammer = ReadHammer(actorZdo, hammerSnapshot, out InscriptionTotals totals);
            // A replayed stamp can legally arrive just before its hand patch.  Wait a bounded,
            // single-flight interval only for the connected actor's ZDO snapshot; new misses or
            // hammer hashes fail immediately and never create another coroutine.
            if (!haveHammer && awaited == null && ZNet.instance != null
                && InRange(wear, actor.GetEyePoint(), actor.m_maxPlaceDistance + 10f, actor.m_removeRayMask))
            {
                (long Sender, ZDOID Piece) key = (sender, pieceId);
                // An identical wait is already pending, so this copy is dropped instead of
                // starting a second coroutine.
                if (Waiting.Contains(key)) return;
                // Once 128 waits are pending, a missing snapshot fails right away below.
                if (Waiting.Count < 128 && Waiting.Add(key))
                {
                    ZNet.instance.StartCoroutine(WaitForHammer(rpc, key, hammerSnapshot, repair));
                    return;
                }
            }
            if (!haveHammer) return;
            // Remote actors get the hammer's build range bonus, the local player does not; with
            // place distance 8 and bonus 2 a remote actor reaches 10.
            float buildReach = actor.m_maxPlaceDistance + (actor == Player.m_localPlayer ? 0f : totals.BuildRangeAdd);
            if (!InRange(wear, actor.GetEyePoint(), buildReach, actor.m_removeRayMask)) return;
            // Consumes the record so one accepted repair yields at most one stamp.
            recent.Remove(wear);

            ZDO zdo = netView.GetZDO();
            if (totals.FuelBurnRateReduction > 0 && wear.GetComponent<Fireplace>() != null)
                Stamp(zdo, InscriptionHooksTools.SlowBurnKey, totals.FuelBurnRateReduction);
            // Support pieces recompute their cached support only when Stamp actually wrote a
            // value.
            if (wear.m_supports && Stamp(zdo, InscriptionHooksTools.SupportKey, totals.StructuralSupportPercent))
            { wear.ClearCachedSupport(); wear.UpdateSupport(); }
        }
        /// <summary>
        /// Reruns OnStamp once after 0.35 s with the same repair record. It gives up if the module
        /// stopped, the session changed or the key was already cleared; removing the key also frees
        /// its slot.
        /// </summary>
        private static IEnumerator WaitForHammer(ZRoutedRpc session, (long Sender, ZDOID Piece) key, int hammer, NativeRepair repair)
        {
            yield return new WaitForSeconds(0.35f);
            if (!started || !ReferenceEquals(rpc, session) || !Waiting.Remove(key)) yield break;
            OnStamp(key.Sender, key.Piece, hammer, repair);
        }
        /// <summary>
        /// True when the actor has a right-hand item and a snapshot of 1 to 128 characters whose
        /// hash equals expected. Totals are read only if that item's prefab is a hammer; otherwise
        /// true comes back with default totals.
        /// </summary>
        private static bool ReadHammer(ZDO actor, int expected, out InscriptionTotals totals)
        {
            totals = default;
            string packed = actor.GetString(HammerKey, "");
            int hash = actor.GetInt(ZDOVars.s_rightItem, 0);
            if (hash == 0 || packed.Length == 0 || packed.Length > 128 || packed.GetStableHashCode() != expected
                || ObjectDB.instance == null) return false;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            ItemDrop.ItemData item = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
            bool current = prefab != null && IsHammer(item, prefab.name);
            if (current) totals = RepairStampRules.Read(packed, hash);
            return true;
        }
        /// <summary>
        /// Yields one flag per enabled ward containing the position: true when the actor created
        /// the ward or is permitted on it.
        /// </summary>
        private static IEnumerable<bool> CoveringWards(Vector3 position, long actor)
        {
            foreach (PrivateArea area in PrivateArea.m_allAreas)
                if (area != null && area.IsEnabled() && area.IsInside(position, 0f))
                    yield return area.m_piece != null && area.m_piece.GetCreator() == actor || area.IsPermitted(actor);
        }
        /// <summary>
        /// True if any enabled, non-trigger collider of the piece on a layer in mask has bounds
        /// within range of the eye. Squared distances are compared: range 10 needs a squared
        /// closest-point distance under 100. Non-positive, NaN or infinite ranges fail.
        /// </summary>
        private static bool InRange(WearNTear wear, Vector3 eye, float range, LayerMask mask)
        {
            if (!(range > 0) || !InscriptionRules.IsFinite(range)) return false;
            foreach (Collider collider in wear.GetComponentsInChildren<Collider>())
                if (collider.enabled && !collider.isTrigger && (mask.value & (1 << collider.gameObject.layer)) != 0
                    && (collider.bounds.ClosestPoint(eye) - eye).sqrMagnitude < range * range) return true;
            return false;
        }
        /// <summary>
        /// Combines the stored value with the rolled one through NewStamp and writes only a
        /// positive result; returns whether it wrote.
        /// </summary>
        private static bool Stamp(ZDO piece, int key, float rolled)
        {
            float total = RepairStampRules.NewStamp(piece.GetFloat(key, 0), rolled);
            if (total <= 0) return false; piece.Set(key, total); return true;
        }

        /// <summary>
        /// A repair the owner accepted: the requesting peer and the unscaled time of acceptance,
        /// used for MatchesRepair's age check.
        /// </summary>
        private sealed class NativeRepair
        {
            internal readonly long Sender;
            internal readonly float At;
            internal NativeRepair(long sender) { Sender = sender; At = Time.unscaledTime; }
        }
        /// <summary>
        /// Keyed weakly by piece, so destroyed pieces leave no entries; replaced wholesale on every
        /// reset.
        /// </summary>
        private static ConditionalWeakTable<WearNTear, NativeRepair> recent = new ConditionalWeakTable<WearNTear, NativeRepair>();

        private static class Patches
        {
            [HarmonyPatch(typeof(Player), "SetupVisEquipment")] [HarmonyPostfix]
            private static void HandsChanged(Player __instance, bool isRagdoll) { if (!isRagdoll) Publish(__instance); }

            [HarmonyPatch(typeof(Player), "Repair")] [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> DirectRepair(IEnumerable<CodeInstruction> instructions)
            {
                return TranspileGuard.Required(typeof(RepairStamps), instructions, code =>
                {
                    System.Reflection.MethodInfo original = AccessTools.Method(typeof(WearNTear), nameof(WearNTear.Repair));
                    // Checks for the one expected call site before any rewriting.
                    TranspileGuard.RequireSites(code, instruction => instruction.Calls(original),
                        1, "player repair");
                    int index = code.FindIndex(instruction => instruction.Calls(original));
                    CodeInstruction call = code[index];
                    code.InsertRange(index, new[]
                    {
                        new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(call), new CodeInstruction(OpCodes.Ldarg_1)
                    });
                    // Call instead of callvirt because the target is static.
                    call.opcode = OpCodes.Call;
                    call.operand = AccessTools.Method(typeof(RepairStamps), nameof(Repair));
                    return code;
                });
            }

            // Native repair runs before remove and error reduction. Remember the owner's pre-call
            // frame so a concurrent real wear event cannot masquerade as restoration.
            [HarmonyPatch(typeof(WearNTear), "RPC_Repair")] [HarmonyPrefix]
            private static void NativeHealthBefore(WearNTear __instance, out float __state)
            {
                ZNetView view = __instance.m_nview;
                __state = Inscriptions.Enabled && view != null && view.IsValid() && view.IsOwner()
                    ? view.GetZDO().GetFloat(ZDOVars.s_health, __instance.m_health) : 0f;
            }
            [HarmonyPatch(typeof(WearNTear), "RPC_Repair")] [HarmonyPostfix]
            private static void NativeRepairAccepted(WearNTear __instance, long sender, float __state)
            {
                ZNetView view = __instance.m_nview;
                if (__state <= 0 || view == null || !view.IsValid() || !view.IsOwner()) return;
                if (RepairStampRules.Repaired(__state, view.GetZDO().GetFloat(ZDOVars.s_health, __state), __instance.m_health))
                {
                    recent.Remove(__instance);
                    recent.Add(__instance, new NativeRepair(sender));
                }
            }
        }
    }
}
