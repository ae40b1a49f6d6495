using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace HeaveHo.Shared
{
    // Settings that a server hands to its clients. Each is bound in the plug-in's own file; a client connected to a
    // server takes the server's values, without writing them to its file, until it leaves.
    public class ServerSettings : IDisposable
    {
        private readonly string _rpc;
        private readonly ConfigFile _config;
        private readonly ManualLogSource _log;
        private readonly List<ConfigEntry<string>> _entries = new List<ConfigEntry<string>>();
        /// <summary>
        /// A client's own values, kept while the server's stand in their place.
        /// </summary>
        private readonly Dictionary<ConfigEntry<string>, string> _own = new Dictionary<ConfigEntry<string>, string>();
        /// <summary>
        /// The peers that a server has sent the settings to.
        /// </summary>
        private readonly HashSet<long> _sent = new HashSet<long>();
        private ZRoutedRpc _registered;
        private bool _remote;
        private bool _saveOnSet;

        public ServerSettings(string guid, ConfigFile config, ManualLogSource log)
        {
            _rpc = guid + ".ServerSettings";
            _config = config;
            _log = log;
        }

        private static bool IsServer
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        public ConfigEntry<string> Bind(string section, string key, string value, string description)
        {
            ConfigEntry<string> entry = _config.Bind(section, key, value, description);
            _entries.Add(entry);
            // A server's change goes to every client at once.
            entry.SettingChanged += (_, __) =>
            {
                if (IsServer && ZRoutedRpc.instance != null) Send(ZRoutedRpc.Everybody);
            };
            return entry;
        }

        /// <summary>
        /// Runs every frame: registers the RPC once the network exists, sends the settings to each new client, and
        /// puts a client's own values back once its connection has gone.
        /// </summary>
        public void Update()
        {
            ZNet net = ZNet.instance;
            if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != _registered)
            {
                _registered = ZRoutedRpc.instance;
                _registered.Register<ZPackage>(_rpc, Receive);
                _sent.Clear();
            }
            if (net == null || (!net.IsServer() && net.GetPeers().Count == 0))
            {
                Restore();
                return;
            }
            if (net.IsServer())
                foreach (ZNetPeer peer in net.GetPeers())
                    if (_sent.Add(peer.m_uid)) Send(peer.m_uid);
        }

        private void Send(long target)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(_entries.Count);
            foreach (ConfigEntry<string> entry in _entries)
            {
                pkg.Write(entry.Definition.Section);
                pkg.Write(entry.Definition.Key);
                pkg.Write(entry.Value);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(target, _rpc, pkg);
        }

        private void Receive(long sender, ZPackage pkg)
        {
            if (IsServer || _entries.Count == 0) return;
            // The file keeps the client's own values: saving waits until they are back.
            if (!_remote)
            {
                _remote = true;
                _saveOnSet = _config.SaveOnConfigSet;
                _config.SaveOnConfigSet = false;
            }
            for (int n = pkg.ReadInt(); n > 0; n--)
            {
                string section = pkg.ReadString(), key = pkg.ReadString(), value = pkg.ReadString();
                ConfigEntry<string> entry = _entries.Find(e => e.Definition.Section == section && e.Definition.Key == key);
                if (entry == null) continue;
                if (!_own.ContainsKey(entry)) _own[entry] = entry.Value;
                entry.Value = value;
            }
            _log.LogInfo("Using the server's settings");
        }

        private void Restore()
        {
            if (!_remote) return;
            _remote = false;
            foreach (KeyValuePair<ConfigEntry<string>, string> own in _own) own.Key.Value = own.Value;
            _own.Clear();
            _config.SaveOnConfigSet = _saveOnSet;
            if (_saveOnSet) _config.Save();
            _log.LogInfo("Back to this game's own settings");
        }

        public void Dispose()
        {
            Restore();
            _entries.Clear();
            _registered = null;
        }
    }
}
