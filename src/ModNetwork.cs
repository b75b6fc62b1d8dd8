/*
 * Detects which other players run the mod, by exchanging the plugin version over a routed RPC
 * registered in Start. Update polls every CheckInterval seconds once the network and local player
 * exist, broadcasts a hello the first time and whenever a player shows up who was not in the
 * previous poll's list, and checks each listed player. RPC_Hello fills the static Versions map
 * that HasMod reads, so the map is shared by all code asking about peers. A differing version
 * draws a warning at once; a player who never sent a hello draws one once more than WarnAfter
 * seconds pass after first being seen. Each player is warned at most once per component.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ItemDrawers
{
    /// <summary>
    /// Tells the other players that ItemDrawers-Velsavik is installed, and warns about the
    /// ones that do not have it or have another version of it.
    /// </summary>
    internal class ModNetwork : MonoBehaviour
    {
        private const string RpcHello = "velsavik_itemdrawers_hello";
        private const float CheckInterval = 2f;
        // Time after the world's arrival before the mod counts as ready.
        private const float HelloGracePeriod = 8f;

        private static readonly Dictionary<long, string> Versions = new Dictionary<long, string>();
        private readonly HashSet<long> _knownPlayers = new HashSet<long>();
        private readonly Dictionary<long, float> _firstSeen = new Dictionary<long, float>();
        private readonly HashSet<long> _warned = new HashSet<long>();
        private const float WarnAfter = 20f;
        private float _timer;
        private bool _helloSent;
        /// <summary>
        /// float.MaxValue means not started yet: Time.time minus it is hugely negative, so Ready
        /// stays false.
        /// </summary>
        private static float _readySince = float.MaxValue;

        internal static bool Ready
        {
            get { return Time.time - _readySince > HelloGracePeriod; }
        }

        internal static bool HasMod(long peer)
        {
            // The local session always counts as having the mod; any other peer counts only after
            // its hello has been received.
            return peer == ZDOMan.GetSessionID() || Versions.ContainsKey(peer);
        }

        private void Start()
        {
            // Versions is static, so it is emptied here so that a new instance starts with no
            // known peers.
            Versions.Clear();
            _readySince = float.MaxValue;

            if (ZRoutedRpc.instance == null)
            {
                ItemDrawersPlugin.Log.LogError("ZRoutedRpc not available: mod detection between players will not work.");
                return;
            }

            ZRoutedRpc.instance.Register<string>(RpcHello, RPC_Hello);
        }

        private void Update()
        {
            // _timer starts at 0, so the first Update runs the check right away; after that it
            // runs about every 2 seconds.
            _timer -= Time.deltaTime;
            if (_timer > 0f)
            {
                return;
            }
            _timer = CheckInterval;

            if (ZNet.instance == null || ZRoutedRpc.instance == null || Player.m_localPlayer == null)
            {
                return;
            }
            // Set only on the first poll that finds network, RPC and local player; Ready counts
            // its grace period from here.
            if (_readySince == float.MaxValue)
            {
                _readySince = Time.time;
            }

            long me = ZDOMan.GetSessionID();
            // Player ids of everyone else, dropping 0 and the local session.
            List<long> others = ZNet.instance.GetPlayerList().Select(p => p.m_characterID.UserID).Where(id => id != 0 && id != me).ToList();

            // Say hello once, and again whenever a new player has arrived.
            if (!_helloSent || others.Any(id => !_knownPlayers.Contains(id)))
            {
                _helloSent = true;
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcHello, ItemDrawersPlugin.PluginVersion);
            }
            // The list is replaced rather than added to, so a player who leaves and later returns
            // counts as new again.
            _knownPlayers.Clear();
            _knownPlayers.UnionWith(others);

            foreach (long id in others)
            {
                if (_warned.Contains(id)) continue;

                // A received version takes priority, so a hello that arrives after first-seen was
                // recorded still avoids the missing-mod warning.
                if (Versions.TryGetValue(id, out string version))
                {
                    if (version != ItemDrawersPlugin.PluginVersion)
                    {
                        Warn(id, "has ItemDrawers-Velsavik " + version + " instead of " + ItemDrawersPlugin.PluginVersion + ": the drawers may not work right near them.");
                    }
                }
                else if (!_firstSeen.TryGetValue(id, out float seen))
                {
                    _firstSeen[id] = Time.time;
                }
                else if (Time.time - seen > WarnAfter)
                {
                    Warn(id, "does not have ItemDrawers-Velsavik: they cannot see the drawers.");
                }
            }
        }

        private static void RPC_Hello(long sender, string version)
        {
            // Hellos carrying the local session id are ignored; HasMod already counts the local
            // session.
            if (sender == ZDOMan.GetSessionID()) return;
            if (!Versions.ContainsKey(sender))
            {
                ItemDrawersPlugin.Log.LogInfo("Peer " + sender + " has ItemDrawers-Velsavik " + version + ".");
            }
            // A later hello from the same peer overwrites its version.
            Versions[sender] = version;
        }

        private void Warn(long id, string problem)
        {
            // Marked first, so Update skips this player from now on.
            _warned.Add(id);
            var info = ZNet.instance.GetPlayerList().FirstOrDefault(p => p.m_characterID.UserID == id);
            // Falls back to the numeric id when no name is found.
            string who = info.m_name ?? ("Player " + id);
            string message = "[ItemDrawers] " + who + " " + problem;
            ItemDrawersPlugin.Log.LogWarning(message);
            if (Chat.instance != null)
            {
                Chat.instance.AddString(message);
            }
        }
    }
}
