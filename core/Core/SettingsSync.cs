using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CyriBex.Core
{
    /// <summary>
    /// The server sends its module set and the values of its served rows over ZRoutedRpc: to a
    /// client that asks, and to everybody whenever one of them changes.
    /// </summary>
    internal static class SettingsSync
    {
        private const string RequestRpc = "CyriBex.Core.Settings.Request.1";
        private const string ValuesRpc = "CyriBex.Core.Settings.Values.1";
        private static ZRoutedRpc _rpc;
        private static bool _answered;
        private static float _nextRequest;

        internal static bool IsClient => ZNet.instance != null && !ZNet.instance.IsServer();
        internal static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();
        internal static List<string> ServerModules { get; private set; }

        internal static void Tick()
        {
            var rpc = ZRoutedRpc.instance;
            if (!ReferenceEquals(rpc, _rpc))
            {
                _rpc = rpc;
                Forget();
                if (rpc == null) return;
                rpc.Register<ZPackage>(RequestRpc, OnRequest);
                rpc.Register<ZPackage>(ValuesRpc, OnValues);
            }
            // A client asks until the server has answered once.
            if (rpc != null && IsClient && !_answered && Time.unscaledTime >= _nextRequest)
            {
                _nextRequest = Time.unscaledTime + 2f;
                long server = rpc.GetServerPeerID();
                if (server != 0) rpc.InvokeRoutedRPC(server, RequestRpc, new ZPackage());
            }
        }

        /// <summary>Sends the server's set to everybody.</summary>
        internal static void Publish()
        {
            if (_rpc != null && IsServer) _rpc.InvokeRoutedRPC(0L, ValuesRpc, Pack());
        }

        private static void OnRequest(long sender, ZPackage request)
        {
            if (IsServer && _rpc != null) _rpc.InvokeRoutedRPC(sender, ValuesRpc, Pack());
        }

        private static void OnValues(long sender, ZPackage pkg)
        {
            if (!IsClient || _rpc == null || sender != _rpc.GetServerPeerID()) return;
            var modules = new List<string>();
            for (int i = pkg.ReadInt(); i > 0; i--) modules.Add(pkg.ReadString());
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = pkg.ReadInt(); i > 0; i--) values[pkg.ReadString()] = pkg.ReadString();
            _answered = true;
            ServerModules = modules;
            foreach (var row in Settings.All.Where(row => row.Served).ToList())
                if (values.TryGetValue(row.Id, out var text)) row.Receive(text);
        }

        private static ZPackage Pack()
        {
            var pkg = new ZPackage();
            pkg.Write(ModuleLife.Running.Count);
            foreach (var id in ModuleLife.Running) pkg.Write(id);
            var rows = Settings.All.Where(row => row.Served).ToList();
            pkg.Write(rows.Count);
            foreach (var row in rows)
            {
                pkg.Write(row.Id);
                pkg.Write(row.SyncText ?? "");
            }
            return pkg;
        }

        /// <summary>A new or closed session: the server's values and modules are forgotten.</summary>
        private static void Forget()
        {
            _answered = false;
            _nextRequest = 0f;
            ServerModules = null;
            foreach (var row in Settings.All.ToList()) row.Receive(null);
        }
    }

    /// <summary>Whether the server runs a module. Callers ask it under three names; all mean the server runs it.</summary>
    public enum ModulePresence
    {
        /// <summary>No answer from the server yet.</summary>
        Unknown,
        /// <summary>The server does not run the module.</summary>
        Absent,
        /// <summary>The server runs the module.</summary>
        Active,
        Present = Active,
        Agreed = Active,
    }

    public static class ModuleSetParity
    {
        public static ModulePresence ServerModule(string moduleId)
        {
            var here = ModuleLife.Running;
            if (!SettingsSync.IsClient) return here.Contains(moduleId) ? ModulePresence.Active : ModulePresence.Absent;
            var server = SettingsSync.ServerModules;
            if (server == null) return ModulePresence.Unknown;
            return server.Contains(moduleId) ? ModulePresence.Active : ModulePresence.Absent;
        }
    }
}
