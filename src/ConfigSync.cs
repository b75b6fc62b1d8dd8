/*
 * Shares the dedicated server's settings with connected players, keeping them in memory without
 * touching each player's config file. Update registers both routed RPCs once the network exists. A
 * client then asks the server for values every few seconds, up to a fixed number of times, until
 * an answer arrives. The server answers with Pack, a count followed by section, key and value
 * strings for each entry that is not local-only, and it also broadcasts the same package whenever
 * ServerConfigChanged is called. The client keeps a copy of the package so Reapply can replay it
 * after the local file is reread, and OnDestroy reloads the player's own file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ItemDrawers
{
    /// <summary>
    /// The dedicated server's settings are applied to the players, so one admin decides the stack sizes, the ranges and the costs.
    /// </summary>
    internal class ConfigSync : MonoBehaviour
    {
        private const string RpcRequest = "velsavik_itemdrawers_config_request";
        private const string RpcValues = "velsavik_itemdrawers_config";
        /// <summary>
        /// The first request goes out once the initial 3 second timer runs down, then one every 10
        /// seconds, so the sixth and last request is sent about 53 seconds after the server peer is
        /// known.
        /// </summary>
        private const float RequestInterval = 10f;
        private const int MaxRequests = 6;

        private static ConfigSync? s_instance;

        /// <summary>
        /// Non-null means server values were received: it stops the polling, makes Synced true, is
        /// what Reapply replays, and tells OnDestroy to restore the local settings.
        /// </summary>
        private ZPackage? _serverValues;
        private float _requestTimer = 3f;
        private int _requests;
        private bool _registered;

        internal static bool Synced => s_instance != null && s_instance._serverValues != null;

        private void Awake()
        {
            s_instance = this;
        }

        private void Update()
        {
            // Registration waits until both network singletons exist, and _registered makes it
            // happen once per component.
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
            if (!_registered)
            {
                _registered = true;
                ZRoutedRpc.instance.Register(RpcRequest, (Action<long>)RPC_Request);
                ZRoutedRpc.instance.Register<ZPackage>(RpcValues, RPC_Values);
            }
            // Polling stops on the server itself, once values arrived, after MaxRequests attempts,
            // or while there is no server peer to ask.
            if (ZNet.instance.IsServer() || _serverValues != null || _requests >= MaxRequests || ZNet.instance.GetServerPeer() == null) return;
            _requestTimer -= Time.deltaTime;
            if (_requestTimer > 0f) return;
            _requestTimer = RequestInterval;
            _requests++;
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcRequest);
            // The warning is logged exactly once, when the last allowed request is sent.
            if (_requests == MaxRequests)
            {
                ItemDrawersPlugin.Log.LogWarning("The server does not send its ItemDrawers-Velsavik settings (no mod there?): each player uses their own config file.");
            }
        }

        /// <summary>
        /// Server side: someone asked (again).
        /// </summary>
        private static void RPC_Request(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Only the asking peer gets the reply.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcValues, Pack());
        }

        /// <summary>
        /// Server side: a setting changed, so everyone gets the new ones.
        /// </summary>
        internal static void ServerConfigChanged()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            // The broadcast also reaches the server, where RPC_Values returns at once because the
            // server keeps its own values.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcValues, Pack());
        }

        private static ZPackage Pack()
        {
            ZPackage package = new ZPackage();
            // Local-only entries are never sent, and Apply skips them again on the receiving side.
            List<ConfigDefinition> synced = ModConfig.File.Keys.Where(d => !ModConfig.IsLocalOnly(d)).ToList();
            package.Write(synced.Count);
            foreach (ConfigDefinition definition in synced)
            {
                package.Write(definition.Section);
                package.Write(definition.Key);
                package.Write(ModConfig.File[definition].GetSerializedValue());
            }
            return package;
        }

        /// <summary>
        /// Client side: the server's settings override the local ones in memory until leaving the server.
        /// </summary>
        private void RPC_Values(long sender, ZPackage package)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            // A new package over the received bytes is kept, so Apply and Reapply can rewind it
            // with SetPos(0) and read it again.
            _serverValues = new ZPackage(package.GetArray());
            int applied = Apply(_serverValues);
            // Prefabs and the drawer network depend on these settings, so they are refreshed after
            // every applied package.
            DrawerPrefabs.TryFinalize();
            DrawerNetwork.Invalidate();
            ItemDrawersPlugin.Log.LogInfo($"ItemDrawers-Velsavik settings received from the server: {applied} applied (your file is unchanged).");
        }

        /// <summary>
        /// Applies the server's settings again after the local file was read.
        /// </summary>
        internal static void Reapply()
        {
            if (Synced) Apply(s_instance!._serverValues!);
        }

        /// <returns>Number of settings applied.</returns>
        private static int Apply(ZPackage package)
        {
            package.SetPos(0);
            ConfigFile file = ModConfig.File;
            // Turning off saving keeps the server's values out of the player's file. OnDestroy
            // turns it back on before reloading.
            file.SaveOnConfigSet = false;
            int applied = 0;
            try
            {
                int count = package.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    string section = package.ReadString();
                    string key = package.ReadString();
                    string value = package.ReadString();
                    // Entries are matched by section and key. Unknown or local-only ones are
                    // skipped and not counted, so ten received entries with two unknown report
                    // eight applied.
                    ConfigDefinition? definition = file.Keys.FirstOrDefault(d => d.Section == section && d.Key == key);
                    if (definition == null || ModConfig.IsLocalOnly(definition)) continue;
                    ConfigEntryBase entry = file[definition];
                    // An entry already at the server's value is left alone but still counted as
                    // applied.
                    if (entry.GetSerializedValue() != value) entry.SetSerializedValue(value);
                    applied++;
                }
            }
            catch (Exception error) { ItemDrawersPlugin.Log.LogWarning("ItemDrawers-Velsavik settings from the server not fully applied: " + error.Message); }
            return applied;
        }

        private void OnDestroy()
        {
            if (s_instance == this) s_instance = null;
            if (_serverValues == null) return;
            _serverValues = null;
            // Saving is re-enabled and the file is reread, so the in-memory server values are
            // replaced by the player's own before prefabs and network are refreshed.
            ModConfig.File.SaveOnConfigSet = true;
            ModConfig.File.Reload();
            DrawerPrefabs.TryFinalize();
            DrawerNetwork.Invalidate();
            ItemDrawersPlugin.Log.LogInfo("Left the server: ItemDrawers-Velsavik uses your own settings again.");
        }
    }
}
