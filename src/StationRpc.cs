/*
 * Runs a crafting-station edit on the local player, and on a client only after a server round
 * trip. Request captures one pending call (id, player, target item, station and arguments) and
 * sends the station's ZDO id to the server. OnRequest answers with VerifyFrom combined with the
 * valid callback. OnReply matches that answer to the pending call, checks the station again
 * locally, applies, reports and raises Settled. A server or an offline game skips the round trip,
 * and Register must be called again whenever ZRoutedRpc.instance changes.
 */
using System;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Equipment
{
    // Client applies its own station after the server proves that the sending peer owns a
    // live or ZDO-confirmed station. Registration follows game recreation; a lost reply
    // expires so normal direct clients do not stay blocked forever.
    internal sealed class StationRpc
    {
        /// <summary>
        /// Versioned route name built from the given name and Protocol; the reply route is this
        /// name with ".Result" appended.
        /// </summary>
        private readonly string _name;
        /// <summary>
        /// The unversioned name, used only so Register can remove handlers left under it.
        /// </summary>
        private readonly string _legacyName;
        /// <summary>
        /// Picks the item a request concerns; OnReply compares it again so that a changed item
        /// cancels the pending result.
        /// </summary>
        private readonly Func<Player, ItemDrop.ItemData> _target;
        /// <summary>
        /// Performs the change and returns the message text shown to the player.
        /// </summary>
        private readonly Func<Player, bool, int, string, string> _apply;
        /// <summary>
        /// Server-side check of the add, slot and text arguments.
        /// </summary>
        private readonly Func<bool, int, string, bool> _valid;
        /// <summary>
        /// Instance the handlers were registered on; null before Register and after Clear.
        /// </summary>
        private ZRoutedRpc _rpc;
        /// <summary>
        /// Id of the single outstanding request, or null; the fields below it hold that request's
        /// captured arguments for OnReply.
        /// </summary>
        private string _pending;
        private Player _player;
        private ItemDrop.ItemData _item;
        private CraftingStation _station;
        private bool _add;
        private int _slot;
        private string _text;
        /// <summary>
        /// Time.unscaledTime at send, so the timeout ignores the game's time scale.
        /// </summary>
        private float _sentAt;
        /// <summary>
        /// Raised with the final message once a reply is handled, applied or refused; never raised
        /// when Request applies directly or returns early.
        /// </summary>
        internal Action<string> Settled;
        /// <summary>
        /// Both route names are passed to StationGuard.Guard, and Clear is handed to Ledger under
        /// the plain name.
        /// </summary>
        internal StationRpc(string name, Func<Player, ItemDrop.ItemData> target,
            Func<Player, bool, int, string, string> apply, Func<bool, int, string, bool> valid)
        {
            _legacyName = name;
            _name = RoutedSenderRules.Name(name, StationRpcRules.Protocol);
            _target = target;
            _apply = apply;
            _valid = valid;
            StationGuard.Guard(_name);
            StationGuard.Guard(_name + ".Result");
            Ledger.Add(name + " rpc", Clear);
        }
        /// <summary>
        /// Costs only a reference check unless a new, non-null ZRoutedRpc exists. In that case it
        /// drops old pending state, removes versioned and legacy handlers, then registers the
        /// request and reply handlers.
        /// </summary>
        internal void Register()
        {
            ZRoutedRpc current = ZRoutedRpc.instance;
            if (!StationRpcRules.NeedsRegistration(current, _rpc)) return;
            Clear(); _rpc = current;
            // Removing these hashes first means the Register calls below find no existing entry,
            // and handlers from the unversioned protocol are dropped.
            current.m_functions.Remove(_name.GetStableHashCode());
            current.m_functions.Remove((_name + ".Result").GetStableHashCode());
            current.m_functions.Remove(_legacyName.GetStableHashCode());
            current.m_functions.Remove((_legacyName + ".Result").GetStableHashCode());
            current.Register<ZPackage>(_name, OnRequest);
            current.Register<string, bool>(_name + ".Result", OnReply);
        }
        /// <summary>
        /// Because the pending id becomes null, any reply arriving afterwards fails AcceptReply.
        /// </summary>
        private void Clear()
        {
            if (_rpc != null)
            {
                _rpc.m_functions.Remove(_name.GetStableHashCode());
                _rpc.m_functions.Remove((_name + ".Result").GetStableHashCode());
            }
            _rpc = null; _pending = null; _player = null; _item = null; _station = null;
        }
        /// <summary>
        /// Returns a status string rather than throwing. The request is captured and sent only
        /// after every local check passes.
        /// </summary>
        internal string Request(Player player, bool add, int slot, string text)
        {
            Register();
            // The reply is matched against Player.m_localPlayer, so no other player can be the
            // subject.
            if (player == null || player != Player.m_localPlayer) return "local player required";
            // With no network, or on the server itself, there is no one to ask, so the change
            // applies at once.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return _apply(player, add, slot, text);
            CraftingStation station = player.GetCurrentCraftingStation();
            ZNetView nview = station == null ? null : station.GetComponent<ZNetView>();
            // _rpc is null when no ZRoutedRpc existed at Register; the client also runs its own
            // station check before asking.
            if (_rpc == null || nview == null || !nview.IsValid() || !Allowed(player, station)) return "station required";
            string blocked = StationGuard.BlockedRequest(false, StationGuard.Trusted());
            if (blocked != null) return blocked;
            // One request at a time. For example, one sent at 100 s blocks another at 105 s, but a
            // call at 111 s replaces the pending id, so the late reply no longer matches.
            if (_pending != null && Time.unscaledTime - _sentAt <= StationRpcRules.StationCheckTimeout)
                return "request pending";
            // The N format gives exactly 32 hex digits, the length OnRequest demands.
            _pending = Guid.NewGuid().ToString("N");
            _player = player; _item = _target(player); _station = station; _add = add; _slot = slot; _text = text;
            _sentAt = Time.unscaledTime;
            ZPackage pkg = new ZPackage();
            // Write order must match the reads in OnRequest: id, station ZDOID, add, slot, text.
            // Null text goes out as an empty string.
            pkg.Write(_pending); pkg.Write(nview.GetZDO().m_uid); pkg.Write(add); pkg.Write(slot); pkg.Write(text ?? "");
            _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), _name, pkg);
            return "request sent";
        }
        /// <summary>
        /// Server only, and it drops bad input without answering. That covers packages over 1024
        /// bytes, a claimed sender that ServedPeer rejects, ids not 32 characters long, and read
        /// errors caught below.
        /// </summary>
        private void OnRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null || pkg.Size() > 1024) return;
            long peer = StationRpcRules.ServedPeer(sender, StationGuard.Arrival);
            if (peer == 0) return;
            try
            {
                string id = pkg.ReadString();
                ZDOID stationId = pkg.ReadZDOID();
                bool add = pkg.ReadBool();
                int slot = pkg.ReadInt();
                string text = pkg.ReadString();
                if (id.Length != 32) return;
                // OutOfReach is a refusal just like Unverified; only Approved plus valid arguments
                // approves.
                bool approved = VerifyFrom(peer, stationId) == StationVerification.Approved
                    && _valid(add, slot, text);
                // The answer goes to the peer the package arrived from, not to the sender it
                // claims.
                _rpc.InvokeRoutedRPC(peer, _name + ".Result", id, approved);
            }
            catch (Exception e) when (e is System.IO.EndOfStreamException
                || e is System.IO.IOException || e is ArgumentException) {}
        }
        /// <summary>
        /// Accepts only a trusted reply from the current server peer that carries the pending id,
        /// arrives within the timeout, and finds the same local player holding the same target
        /// item.
        /// </summary>
        private void OnReply(long sender, string id, bool approved)
        {
            ZNetPeer server = ZNet.instance == null ? null : ZNet.instance.GetServerPeer();
            bool trusted = StationGuard.Trusted();
            if (!StationRpcRules.AcceptReply(trusted, sender, server == null ? 0L : server.m_uid,
                _pending, id, Time.unscaledTime - _sentAt,
                _player != null && _player == Player.m_localPlayer
                && _item == _target(_player))) return;
            // Freed before the rechecks, so a refusal below still leaves room for a new request.
            _pending = null;
            // The player may have moved or switched station while waiting, so the captured station
            // is checked again.
            if (!approved || _player.GetCurrentCraftingStation() != _station || !Allowed(_player, _station))
            {
                Report(_player, "station unavailable"); if (Settled != null) Settled("station unavailable"); return;
            }
            string text = _apply(_player, _add, _slot, _text);
            Report(_player, text);
            if (Settled != null) Settled(text);
        }
        private static void Report(Player player, string text)
        {
            player.Message(MessageHud.MessageType.Center, text);
            UI.WindowNotice.Show(text);
        }
        /// <summary>
        /// A sender equal to this process's UID is checked against the local player. For a remote
        /// peer with both player and station instantiated here, the live check is used. Otherwise
        /// reach comes from replicated ZDO positions and the station prefab's use distance, scaled
        /// by crafting.station_reach clamped to its own bounds, or 1 when that setting is absent.
        /// </summary>
        internal static StationVerification VerifyFrom(long sender, ZDOID stationId)
        {
            ZNetScene scene = ZNetScene.instance; ZNet net = ZNet.instance;
            if (scene == null || net == null || stationId.IsNone()) return StationVerification.Unverified;
            GameObject found = scene.FindInstance(stationId);
            if (sender == ZNet.GetUID())
            {
                Player localPlayer = Player.m_localPlayer;
                if (localPlayer != null && localPlayer.m_nview != null && localPlayer.m_nview.IsValid()
                    && StationRpcRules.SenderOwnsPlayer(sender,
                        localPlayer.m_nview.GetZDO().GetOwner(), true))
                    return VerifyLive(localPlayer, found);
                return StationVerification.Unverified;
            }
            // The peer must be ready, have a character id, and that character's ZDO must be known.
            ZNetPeer peer = net.GetPeer(sender);
            if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone())
                return StationVerification.Unverified;
            ZDOMan zdoman = ZDOMan.instance;
            ZDO playerZdo = zdoman == null ? null : zdoman.GetZDO(peer.m_characterID);
            if (playerZdo == null || !playerZdo.IsValid())
                return StationVerification.Unverified;
            GameObject livePlayer = scene.FindInstance(peer.m_characterID);
            if (livePlayer != null && found != null)
            {
                Player player = livePlayer.GetComponent<Player>();
                if (player != null && player.m_nview != null && player.m_nview.IsValid()
                    && StationRpcRules.SenderOwnsPlayer(sender, playerZdo.GetOwner(), true))
                    return VerifyLive(player, found);
                // A live player that fails the ownership test is refused here, without falling
                // back to the replicated path.
                return StationVerification.Unverified;
            }
            GameObject playerPrefab = scene.GetPrefab(playerZdo.GetPrefab());
            ZDO stationZdo = zdoman.GetZDO(stationId);
            bool exists = stationZdo != null && stationZdo.IsValid();
            GameObject stationPrefab = exists ? scene.GetPrefab(stationZdo.GetPrefab()) : null;
            CraftingStation station = stationPrefab == null ? null : stationPrefab.GetComponent<CraftingStation>();
            Setting<float> reach = Settings.Find("crafting.station_reach") as Setting<float>;
            float multiplier = reach == null ? 1f : Math.Max(reach.Min,
                Math.Min(reach.Max, reach.Value));
            // A missing station ZDO gives an infinite distance, which VerifyReplicatedStation
            // returns as Unverified.
            float distance = exists
                ? Vector3.Distance(playerZdo.GetPosition(), stationZdo.GetPosition())
                : float.PositiveInfinity;
            return StationRpcRules.VerifyReplicatedStation(sender,
                playerZdo.GetOwner(), playerPrefab != null
                  && playerPrefab.GetComponent<Player>() != null,
                playerZdo.GetBool(ZDOVars.s_dead, false), exists,
                station == null ? (float?)null : station.m_useDistance, multiplier, distance);
        }
        /// <summary>
        /// OutOfReach only when a CraftingStation exists and the player is outside its use
        /// distance; a dead player, an unusable station or a missing component give Unverified.
        /// </summary>
        private static StationVerification VerifyLive(Player player, GameObject stationObject)
        {
            CraftingStation station = stationObject == null
                ? null : stationObject.GetComponent<CraftingStation>();
            if (Allowed(player, station)) return StationVerification.Approved;
            return station != null && !station.InUseDistance(player)
                ? StationVerification.OutOfReach : StationVerification.Unverified;
        }
        /// <summary>
        /// A null player or station fails; otherwise the player must be alive, pass CheckUsable,
        /// and stand within the use distance.
        /// </summary>
        internal static bool Allowed(Player player, CraftingStation station)
        {
            if (player == null || station == null) return false;
            return StationRpcRules.StationAllowed(!player.IsDead(),
                station.CheckUsable(player, false), station.InUseDistance(player));
        }
    }
}
