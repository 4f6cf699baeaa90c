using System;
using System.Collections.Generic;
using HarmonyLib;

namespace CyriBex.Core
{
    /// <summary>
    /// Routed RPCs under the guard: on the server a packet whose claimed sender is not the peer of
    /// the connection it came through is dropped before the game handles it.
    /// </summary>
    public static class RoutedRpcGuard
    {
        private static readonly HashSet<int> _guarded = new HashSet<int>();

        public static void Register(params string[] rpcs)
        {
            foreach (var rpc in rpcs) _guarded.Add(rpc.GetStableHashCode());
        }

        [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC"), HarmonyPrefix, HarmonyPriority(Priority.High)]
        private static bool Check(ZRoutedRpc __instance, ZRpc rpc, ZPackage pkg, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            if (!__instance.m_server || !RoutedSender.TryPeek(pkg, out int method, out long sender) || !_guarded.Contains(method))
                return true;
            if (RoutedSenderRules.Authentic(true, sender, RoutedSender.ArrivalPeer(__instance, rpc))) return true;
            MwLog.Debug("routed packet dropped: sender does not match its connection");
            return false;
        }
    }

    public static class RoutedSender
    {
        /// <summary>
        /// Reads a routed message's method hash and claimed sender (message id, sender, target,
        /// target object, method) and leaves the package where it was.
        /// </summary>
        public static bool TryPeek(ZPackage pkg, out int method, out long sender)
        {
            method = 0;
            sender = 0;
            if (pkg == null) return false;
            int pos = pkg.GetPos();
            try
            {
                pkg.ReadLong();
                sender = pkg.ReadLong();
                pkg.ReadLong();
                pkg.ReadZDOID();
                method = pkg.ReadInt();
                return true;
            }
            catch (System.IO.IOException)
            {
                return false;
            }
            finally
            {
                pkg.SetPos(pos);
            }
        }

        /// <summary>The uid of the peer whose connection delivered the packet; 0 when unknown.</summary>
        public static long ArrivalPeer(ZRoutedRpc routed, ZRpc rpc)
        {
            if (routed == null || rpc == null || ZNet.instance == null) return 0L;
            return ZNet.instance.GetPeer(rpc)?.m_uid ?? 0L;
        }
    }

    public static class RoutedSenderRules
    {
        /// <summary>The versioned RPC name, e.g. ("MW_StationVerify", 1) gives "MW_StationVerify.1".</summary>
        public static string Name(string name, int protocol) { return name + "." + protocol; }

        /// <summary>On the server the claimed sender must be the arrival peer; a client only hears the server.</summary>
        public static bool Authentic(bool server, long sender, long arrival) { return !server || ArrivedFrom(sender, arrival); }

        public static bool ArrivedFrom(long claimed, long arrival) { return claimed != 0L && claimed == arrival; }

        /// <summary>The server trusts itself; a client trusts only the protocol the server last vouched for.</summary>
        public static bool Trusted(bool isServer, int vouched, int protocol) { return isServer || vouched == protocol; }
    }
}
