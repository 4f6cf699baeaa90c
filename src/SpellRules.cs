/*
 * Holds the spell catalogue, the rules for learning, choosing and casting spells, and a
 * client/server handshake that decides whether the player's current crafting station may be used.
 * SpellRules works on a comma-separated string of learned ids and the id of the selected spell.
 * SpellCastRules keeps per-spell cooldown deadlines. StationAvailability lets a client ask the
 * server to verify a station and caches the answer. StationGuard announces a protocol value from
 * server to clients, which enables client trust. It also checks that guarded routed packets come
 * from the connection they claim to come from.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyriBex.Core;
using CyriBex.UI;

namespace CyriBex.Equipment
{
    public static class SpellRules
    {
        /// <summary>
        /// Base eitr cost that each spell's CostFactor scales in Eitr.
        /// </summary>
        public const float BaseEitr = 22.75f;
        public const string Book = "MW_Spellbook";
        public const string LearnedKey = "MW_LearnedSpells";
        public const string ActiveKey = "MW_ActiveSpell";
        /// <summary>
        /// Read-only spell table; its order sets the cycling order used by Castable, Next and
        /// Active.
        /// </summary>
        public static readonly IReadOnlyList<SpellDef> Spells = Array.AsReadOnly(new[]
        {
            new SpellDef("EmberBolt", "Ember Bolt", "staff_fireball_projectile", 1, 0, "fire", 0, 1, "Resin", 3864998655),
            new SpellDef("FrostOrb", "Frost Orb", "staff_FrostOrbs_projectile", 1, 0, "frost", 10, 1, "GreydwarfEye", 1607984895),
            new SpellDef("BriarSnare", "Briar Snare", "staff_greenroots_projectile", 1.2f, 8, "pierce", 15, 2, "Guck", 1100694015),
            new SpellDef("ClusterSpark", "Cluster Spark", "staff_clusterbombstaff_projectile", 1.5f, 6, "fire", 25, 3, "SurtlingCore", 4122551295),
            new SpellDef("Stormlash", "Stormlash", "staff_lightning_projectile", 1.2f, 2, "lightning", 20, 2, "Obsidian", 2611672575),
            new SpellDef("WardingVeil", "Warding Veil", "MW_WardingVeil_aoe", 1.5f, 15, "none", 20, 2, "Crystal", 4125538815),
            new SpellDef("MendingLight", "Mending Light", "MW_MendingLight_aoe", 1.5f, 15, "none", 25, 3, "Honey", 3623209215),
            new SpellDef("AshBurst", "Ash Burst", "staff_fireball_projectile", 2, 20, "fire", 40, 4, "FlametalNew", 1852731135),
        });
        /// <summary>
        /// The spellbook item comes first, followed by each spell's own item in Spells order.
        /// </summary>
        public static readonly IReadOnlyList<ItemDef> Definitions = Array.AsReadOnly(new[]
        {
            new ItemDef(Book, "LinenThread", "spellbook", "Spellbook", 1345467135u, 1f,
                new EquipmentRecipeRules.Recipe(1, new[]
                {
                    new EquipmentRecipeRules.Material("LeatherScraps", 4),
                    new EquipmentRecipeRules.Material("FineWood", 4),
                    new EquipmentRecipeRules.Material("Bronze", 2),
                    new EquipmentRecipeRules.Material("Coal", 2),
                }), "SwordBronze", 0, Array.Empty<PeerRatio>()),
        }.Concat(Spells.Select(s => s.Item)).ToArray());
        /// <summary>
        /// The spellbook and tier-1 scrolls count as early, so Station sends them to the forge;
        /// every other prefab, unknown ones included, maps to the mage table.
        /// </summary>
        public static bool Early(string prefab) =>
            prefab == Book || Scroll(prefab)?.Tier == 1;
        public static string Station(string prefab) =>
            Early(prefab) ? "forge" : "piece_magetable";
        public static SpellDef Find(string id) => Spells.FirstOrDefault(s => s.Id == id);
        public static bool IsSupport(string id) =>
            id == "WardingVeil" || id == "MendingLight";
        /// <summary>
        /// Only ids listed here can be learned or selected, even if they also appear in Spells.
        /// </summary>
        public static bool Shipped(string id) =>
            id == "EmberBolt" || id == "FrostOrb" || id == "BriarSnare" ||
            id == "ClusterSpark" || id == "Stormlash" ||
            id == "AshBurst" || id == "WardingVeil" || id == "MendingLight";
        /// <summary>
        /// Returns null for any id not listed; EmberBolt, AshBurst and MendingLight share the same
        /// result.
        /// </summary>
        public static string Donor(string id) =>
            id == "EmberBolt" || id == "AshBurst" ? "StaffFireball" :
            id == "FrostOrb" ? "StaffIceShards" :
            id == "BriarSnare" ? "StaffGreenRoots" :
            id == "ClusterSpark" ? "StaffClusterbomb" :
            id == "Stormlash" ? "StaffLightning" :
            id == "WardingVeil" ? "StaffShield" :
            id == "MendingLight" ? "StaffFireball" : null;
        public static SpellDef Scroll(string prefab) =>
            Spells.FirstOrDefault(s => s.Item.Prefab == prefab);
        /// <summary>
        /// Requires the id to be in the table and to match one comma-separated entry exactly; a
        /// null learned string is treated as empty and matches nothing.
        /// </summary>
        public static bool Known(string learned, string id) =>
            Find(id) != null && (learned ?? "").Split(',').Contains(id, StringComparer.Ordinal);
        /// <summary>
        /// On failure next stays equal to learned. On success the id is appended with a comma, e.g.
        /// learned "EmberBolt" plus "FrostOrb" gives "EmberBolt,FrostOrb". An empty or null string
        /// gives just "FrostOrb". Duplicates are refused because Known is checked first.
        /// </summary>
        public static bool Learn(string learned, string id, out string next)
        {
            next = learned;
            if (!Shipped(id) || Known(learned, id)) return false;
            next = string.IsNullOrEmpty(learned) ? id : learned + "," + id;
            return true;
        }
        public static IReadOnlyList<string> Castable(string learned) =>
            Spells.Where(s => CanSelect(learned, s.Id)).Select(s => s.Id).ToArray();
        /// <summary>
        /// Advances to the next castable spell in table order. A selection that is not castable
        /// restarts at the first castable spell. Selecting past the last one returns null instead
        /// of wrapping, e.g. castable [EmberBolt, FrostOrb] with FrostOrb selected gives null.
        /// </summary>
        public static string Next(string learned, string selected)
        {
            var ids = Castable(learned);
            if (ids.Count == 0) return null;
            int at = -1;
            for (int i = 0; i < ids.Count; i++) if (ids[i] == selected) at = i;
            if (at >= 0) return at == ids.Count - 1 ? null : ids[at + 1];
            return ids[0];
        }
        /// <summary>
        /// Ids that cannot be selected leave the selection unchanged. Toggling the selected spell
        /// returns "" (nothing selected), not null.
        /// </summary>
        public static string Toggle(string learned, string selected, string id)
        {
            if (!CanSelect(learned, id)) return selected;
            return selected == id ? "" : id;
        }
        /// <summary>
        /// Example: AshBurst has CostFactor 2, so its cost is 22.75 × 2 = 45.5 eitr.
        /// </summary>
        public static float Eitr(SpellDef spell) => BaseEitr * spell.CostFactor;
        /// <summary>
        /// Builds one line from eitr cost, kind, and the optional cooldown and skill parts,
        /// separated by three spaces. The kind comes from the damage type with its first letter
        /// capitalised, except for the two support spells, which get fixed labels. The cost is
        /// printed with the invariant culture and at most two decimals, e.g. "45.5".
        /// </summary>
        public static string Summary(SpellDef spell)
        {
            var inv = CultureInfo.InvariantCulture;
            string kind = spell.Id == "WardingVeil" ? Lang.T("equipment.spell_shield", "Shield") :
                spell.Id == "MendingLight" ? Lang.T("equipment.spell_heal", "Heal") :
                char.ToUpperInvariant(spell.DamageType[0]) + spell.DamageType.Substring(1);
            var text = Lang.T("equipment.spell_eitr", "{0} eitr", Eitr(spell).ToString("0.##", inv)) +
                "   " + kind;
            if (spell.Cooldown > 0) text += "   " + DurationText.Format(spell.Cooldown);
            if (spell.MinimumSkill > 0)
                text += "   " + Lang.T("equipment.spell_skill", "Elemental Magic {0}", spell.MinimumSkill);
            return text;
        }
        /// <summary>
        /// Keeps the selection while it is still selectable, and otherwise falls back to the first
        /// selectable spell in table order. Returns null when nothing is learned.
        /// </summary>
        public static string Active(string learned, string selected)
        {
            return CanSelect(learned, selected) ? selected :
                Spells.FirstOrDefault(s => CanSelect(learned, s.Id))?.Id;
        }
        public static bool CanSelect(string learned, string id) => Shipped(id) && Known(learned, id);
    }
    public sealed class SpellCastRules
    {
        /// <summary>
        /// Maps a spell id to the time at which it is next castable; ids without an entry have no
        /// cooldown pending.
        /// </summary>
        readonly Dictionary<string, float> ready = new Dictionary<string, float>();
        /// <summary>
        /// CanSelect must run first: it guarantees Find returned a spell before MinimumSkill is
        /// read. The final check passes when no deadline is stored or when now has reached it.
        /// </summary>
        public bool CanCast(string learned, string selected, float skill, float now)
        {
            var spell = SpellRules.Find(selected);
            return SpellRules.CanSelect(learned, selected) && ItemCatalogRules.Finite(skill) &&
                ItemCatalogRules.Finite(now) && skill >= spell.MinimumSkill &&
                (!ready.TryGetValue(selected, out float at) || now >= at);
        }
        /// <summary>
        /// Gives the reason for the first failed check in CanCast's order. The wait is rounded up,
        /// e.g. 2.2 s left shows as 3. The last, generic message also covers non-finite skill or
        /// time.
        /// </summary>
        public string Refusal(string learned, string selected, float skill, float now)
        {
            var spell = SpellRules.Find(selected);
            if (spell == null || !SpellRules.CanSelect(learned, selected))
                return Lang.T("equipment.spell_unavailable", "Spell unavailable");
            if (skill < spell.MinimumSkill)
                return Lang.T("equipment.spell_requires", "{0} requires Elemental Magic {1}",
                    spell.Name, spell.MinimumSkill);
            if (ready.TryGetValue(selected, out float wait) && now < wait)
                return Lang.T("equipment.spell_ready_in", "{0} ready in {1} s",
                    spell.Name, Math.Ceiling(wait - now));
            return Lang.T("equipment.cannot_cast_spell", "Cannot cast {0}", spell.Name);
        }
        /// <summary>
        /// Starts the cooldown measured from the release time. The id must be a known spell,
        /// because Find's result is dereferenced.
        /// </summary>
        public void Released(string id, float now)
        {
            ready[id] = now + SpellRules.Find(id).Cooldown;
        }
        /// <summary>
        /// Returns 0 for a null id, an unknown id, a non-finite time or an expired deadline, so
        /// callers can treat 0 as ready.
        /// </summary>
        public float Remaining(string id, float now)
        {
            return id != null && ready.TryGetValue(id, out float at) && ItemCatalogRules.Finite(now) &&
                at > now ? at - now : 0;
        }
    }
    internal static class StationAvailability
    {
        /// <summary>
        /// Request and reply RPC names share the same prefix; both are registered and removed by
        /// the stable hash of that name.
        /// </summary>
        static readonly string Check = RoutedSenderRules.Name("MW_StationVerify", StationRpcRules.Protocol);
        static readonly string Result = Check + ".Result";
        /// <summary>
        /// Per-peer server rate limit, held weakly so entries go away along with their peers.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ZNetPeer, CheckRate>
            Rates = new System.Runtime.CompilerServices.ConditionalWeakTable<ZNetPeer, CheckRate>();
        static ZNetPeer _server;
        static CraftingStation _station;
        static int _request;
        static bool _waiting;
        /// <summary>
        /// Starts at negative infinity so any cached verdict counts as stale until the first
        /// accepted reply.
        /// </summary>
        static float _checkedAt = float.NegativeInfinity;
        static StationVerification _verification;
        static float _nextCheck;
        static float _sentAt;

        sealed class CheckRate
        {
            internal float Next;
        }

        /// <summary>
        /// Returns "" when the station may be used, the literal "Station" when no station is open,
        /// and a localized reason otherwise. On a client it also sends verification requests to the
        /// server as a side effect. Hosts and single-player skip the server check after the local
        /// StationRpc.Allowed test.
        /// </summary>
        internal static string Block(Player player)
        {
            var station = player?.GetCurrentCraftingStation();
            if (station == null) return "Station";
            if (!StationRpc.Allowed(player, station)) return station.InUseDistance(player) ?
                    Lang.T("equipment.station_not_usable", "This station is unusable") : OutOfReach();
            var net = ZNet.instance;
            if (net == null || net.IsServer()) return "";
            if (!StationGuard.Trusted()) return Lang.T("equipment.station_no_verifier", "Waiting for server station verification");
            var peer = net.GetServerPeer();
            var view = station.GetComponent<ZNetView>();
            if (peer?.m_rpc == null || view == null || !view.IsValid())
                return Lang.T("equipment.station_not_networked", "This station is not available to the server");
            // A new server connection or a different station drops the earlier verdict, so an
            // approval never carries over to another station.
            if (_server != peer || _station != station)
            {
                Reset();
                _server = peer;
                _station = station;
            }
            var now = UnityEngine.Time.unscaledTime;
            // Sends at most every 2 s. While a reply is pending, it resends only after the
            // protocol timeout. Each request gets a new number so OnResult can match its reply.
            if (now >= _nextCheck && (!_waiting || now - _sentAt > StationRpcRules.StationCheckTimeout))
            {
                _waiting = true;
                _sentAt = now;
                _nextCheck = now + 2;
                peer.m_rpc.Invoke(Check, ++_request, view.GetZDO().m_uid);
            }
            // A verdict older than 10 s counts as missing, so the player keeps waiting until a
            // fresh reply arrives.
            if (now - _checkedAt > 10) return Lang.T("equipment.station_checking", "Waiting for station approval");
            if (_verification == StationVerification.Approved) return "";
            return _verification == StationVerification.OutOfReach ? OutOfReach() :
                Lang.T("equipment.station_unverified", "The server cannot verify this station");
        }
        static string OutOfReach() => Lang.T("equipment.station_out_of_reach", "Move closer to the station");
        /// <summary>
        /// Existing handlers are removed first so rebinding the same peer does not leave a stale
        /// registration. Servers answer checks and clients receive results.
        /// </summary>
        internal static void Bind(ZNetPeer peer, bool server)
        {
            Unbind(peer);
            if (server) peer.m_rpc.Register<int, ZDOID>(Check, OnCheck);
            else peer.m_rpc.Register<int, int>(Result, OnResult);
        }
        /// <summary>
        /// The function table is keyed by the stable hash of the RPC name, so removal uses the same
        /// hash.
        /// </summary>
        internal static void Unbind(ZNetPeer peer)
        {
            peer.m_rpc.m_functions.Remove(Check.GetStableHashCode());
            peer.m_rpc.m_functions.Remove(Result.GetStableHashCode());
        }
        internal static void Reset()
        {
            _server = null;
            _station = null;
            _waiting = false;
            _checkedAt = float.NegativeInfinity;
            _nextCheck = 0;
        }
        /// <summary>
        /// Runs only on the server, for a ready peer and a real station id. The verdict is computed
        /// for the peer's own uid, not for anything the client claims.
        /// </summary>
        static void OnCheck(ZRpc rpc, int request, ZDOID station)
        {
            var net = ZNet.instance;
            if (net == null || !net.IsServer() || station.IsNone()) return;
            var peer = net.GetPeer(rpc);
            if (peer == null || !peer.IsReady()) return;
            var rate = Rates.GetOrCreateValue(peer);
            float now = UnityEngine.Time.unscaledTime;
            // Drops requests arriving within 1 s of the last one answered for this peer; dropped
            // requests get no reply and the client retries after its timeout.
            if (now < rate.Next) return;
            rate.Next = now + 1;
            rpc.Invoke(Result, request, (int)StationRpc.VerifyFrom(peer.m_uid, station));
        }
        /// <summary>
        /// The reply is ignored unless trust is in place, it came from the current server
        /// connection, the player is still at the same station, and StationRpcRules accepts the
        /// pending state, request number and elapsed time.
        /// </summary>
        static void OnResult(ZRpc rpc, int request, int verification)
        {
            var now = UnityEngine.Time.unscaledTime;
            var player = Player.m_localPlayer;
            if (!StationGuard.Trusted() || _server == null || !StationRpcRules.AcceptStationCheck(
                    rpc == _server.m_rpc && _server == ZNet.instance?.GetServerPeer(),
                    _station != null && player != null && player.GetCurrentCraftingStation() == _station,
                    _waiting, _request, request, now - _sentAt)) return;
            _waiting = false;
            _verification = (StationVerification)verification;
            _checkedAt = now;
        }
    }
    internal static class StationGuard
    {
        static HarmonyLib.Harmony _harmony;
        static readonly string VouchRpc = RoutedSenderRules.Name("MW_StationVouch", StationRpcRules.Protocol);
        static readonly System.Collections.Generic.HashSet<int> Guarded =
            new System.Collections.Generic.HashSet<int>();
        static readonly System.Collections.Generic.Dictionary<ZNetPeer, float> VouchedPeers =
            new System.Collections.Generic.Dictionary<ZNetPeer, float>();
        static readonly System.Collections.Generic.List<ZNetPeer> Gone =
            new System.Collections.Generic.List<ZNetPeer>();
        static int _vouched;
        static long _arrival;
        static float _nextVouch;

        static class Patches
        {
            /// <summary>
            /// Runs ahead of other prefixes at priority 800. On the server it checks only guarded
            /// methods, comparing the sender id inside the packet with the peer the packet actually
            /// arrived on.
            /// </summary>
            [HarmonyLib.HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
            [HarmonyLib.HarmonyPrefix]
            [HarmonyLib.HarmonyPriority(800)]
            static bool RoutedPre(ZRoutedRpc __instance, ZRpc rpc, ZPackage pkg, bool __runOriginal = true)
            {
                // When an earlier prefix has already skipped the original, this one skips too and
                // does not record an arrival.
                if (!__runOriginal) return false;
                _arrival = 0;
                if (!__instance.m_server) return true;
                if (!RoutedSender.TryPeek(pkg, out int method, out long sender) ||
                    !Guarded.Contains(method)) return true;
                long arrival = RoutedSender.ArrivalPeer(__instance, rpc);
                if (!RoutedSenderRules.Authentic(true, sender, arrival))
                {
                    MwLog.Debug("station packet dropped: sender does not match its connection");
                    return false;
                }
                // Saved only for this dispatch so guarded handlers can read Arrival; the finalizer
                // clears it even when the call throws.
                _arrival = arrival;
                return true;
            }
            [HarmonyLib.HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
            [HarmonyLib.HarmonyFinalizer]
            static void RoutedDone() => _arrival = 0;
            [HarmonyLib.HarmonyPatch(typeof(ZNet), "OnNewConnection")]
            [HarmonyLib.HarmonyPostfix]
            static void NewConnectionPost(ZNet __instance, ZNetPeer peer)
            {
                try { Bind(peer, __instance.IsServer()); }
                catch (Exception error) { MwLog.Debug("station vouch bind failed: " + error.GetType().Name); }
            }
            /// <summary>
            /// A torn-down network drops all vouch state and the client's cached station verdict,
            /// so a later session starts untrusted.
            /// </summary>
            [HarmonyLib.HarmonyPatch(typeof(ZNet), "OnDestroy")]
            [HarmonyLib.HarmonyPostfix]
            static void NetGone()
            {
                _vouched = 0;
                _nextVouch = 0;
                VouchedPeers.Clear();
                Gone.Clear();
                StationAvailability.Reset();
            }
            /// <summary>
            /// Vouches a peer as soon as its peer info is handled instead of waiting for the
            /// periodic tick.
            /// </summary>
            [HarmonyLib.HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
            [HarmonyLib.HarmonyPostfix]
            static void PeerInfo(ZNet __instance, ZRpc rpc)
            {
                if (__instance == null || !__instance.IsServer() || rpc == null) return;
                try
                {
                    VouchPeer(__instance.GetPeer(rpc), UnityEngine.Time.realtimeSinceStartup);
                }
                catch (Exception error) { MwLog.Debug("station vouch failed: " + error.GetType().Name); }
            }
            [HarmonyLib.HarmonyPatch(typeof(ZNet), "Update")]
            [HarmonyLib.HarmonyPostfix]
            static void Tick()
            {
                try { Vouch(); }
                catch (Exception error) { MwLog.Debug("station vouch failed: " + error.GetType().Name); }
            }
        }

        internal static long Arrival => _arrival;
        /// <summary>
        /// A client becomes trusted only after receiving the server's vouch protocol value, and
        /// Revoke sets that value back to 0. The guard can also be switched off through
        /// TranspileGuard.
        /// </summary>
        internal static bool Trusted()
        {
            return !TranspileGuard.Off(typeof(StationGuard)) && ZNet.instance != null &&
                StationRpcRules.Trusted(ZNet.instance.IsServer(), _vouched);
        }
        internal static void Guard(string rpcName) => Guarded.Add(rpcName.GetStableHashCode());
        /// <summary>
        /// The second Ledger entry clears every static field and unbinds every peer. Peers already
        /// connected when Init runs are bound at once, because OnNewConnection will not fire for
        /// them.
        /// </summary>
        internal static void Init()
        {
            _harmony = new HarmonyLib.Harmony("miteren.cyribex.equipment.stationguard");
            TranspileGuard.PatchAll(_harmony, typeof(Patches), "equipment station guard");
            Ledger.Add("equipment station revoke", Revoke);
            Ledger.Add("equipment station guard state", () =>
            {
                _vouched = 0;
                _arrival = 0;
                _nextVouch = 0;
                _harmony = null;
                Guarded.Clear();
                VouchedPeers.Clear();
                Gone.Clear();
                StationAvailability.Reset();
                Unbind();
            });
            var net = ZNet.instance;
            if (net != null) foreach (var peer in net.GetPeers()) Bind(peer, net.IsServer());
        }
        /// <summary>
        /// Every peer gets the station RPCs, but only clients register the vouch receiver. The
        /// receiver stores whatever protocol value the server sends.
        /// </summary>
        static void Bind(ZNetPeer peer, bool server)
        {
            if (peer == null || peer.m_rpc == null) return;
            StationAvailability.Bind(peer, server);
            if (server) return;
            peer.m_rpc.m_functions.Remove(VouchRpc.GetStableHashCode());
            peer.m_rpc.Register<int>(VouchRpc, (_, protocol) => _vouched = protocol);
        }
        static void Unbind()
        {
            var net = ZNet.instance;
            if (net == null) return;
            foreach (var peer in net.GetPeers().ToList())
            {
                if (peer == null || peer.m_rpc == null) continue;
                peer.m_rpc.m_functions.Remove(VouchRpc.GetStableHashCode());
                StationAvailability.Unbind(peer);
            }
        }
        /// <summary>
        /// Sending protocol 0 to every peer clears the client's stored vouch, so Trusted turns
        /// false for each one.
        /// </summary>
        static void Revoke()
        {
            var net = ZNet.instance;
            if (net == null || !net.IsServer()) return;
            foreach (var peer in net.GetPeers().ToList())
            {
                try { if (peer != null && peer.m_rpc != null) peer.m_rpc.Invoke(VouchRpc, 0); }
                catch (Exception error) { MwLog.Debug("station vouch revoke failed: " + error.GetType().Name); }
            }
            VouchedPeers.Clear();
        }

        /// <summary>
        /// Unready peers and peers without an RPC are skipped. A peer never vouched is due at once,
        /// and known peers wait until their own deadline.
        /// </summary>
        internal static bool DuePeer(bool ready, bool haveRpc, bool known, float now, float next)
        {
            if (!ready || !haveRpc) return false;
            return !known || PerfHotRules.VouchDue(now, next);
        }
        internal static string BlockedRequest(bool isServer, bool trusted)
        {
            return isServer || trusted ? null : "server does not verify senders";
        }

        /// <summary>
        /// After a successful send the peer's next vouch is scheduled 10 s later.
        /// </summary>
        static void VouchPeer(ZNetPeer peer, float now)
        {
            float next = 0;
            bool known = peer != null && VouchedPeers.TryGetValue(peer, out next);
            if (!DuePeer(peer != null && peer.IsReady(),
                    peer != null && peer.m_rpc != null, known, now, next)) return;
            peer.m_rpc.Invoke(VouchRpc, StationRpcRules.Protocol);
            VouchedPeers[peer] = now + 10;
        }

        /// <summary>
        /// Throttled globally by PerfHotRules. Peers that dropped are collected first and removed
        /// afterwards, because the dictionary cannot change while its keys are enumerated. Then
        /// every current peer gets the chance to be vouched.
        /// </summary>
        static void Vouch()
        {
            var net = ZNet.instance;
            if (net == null || !net.IsServer()) return;
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (!PerfHotRules.VouchDue(now, _nextVouch)) return;
            _nextVouch = PerfHotRules.NextVouch(now);
            Gone.Clear();
            foreach (var peer in VouchedPeers.Keys)
            {
                if (peer == null || !peer.IsReady() || peer.m_rpc == null) Gone.Add(peer);
            }
            for (int i = 0; i < Gone.Count; i++) VouchedPeers.Remove(Gone[i]);
            var peers = net.m_peers;
            if (peers == null) return;
            for (int i = 0; i < peers.Count; i++) VouchPeer(peers[i], now);
        }
    }
}
