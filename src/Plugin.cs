/*
 * Binds the config, applies the Harmony patches and watches the config file so edits take effect
 * while the game runs. The watcher's events, which arrive off the main thread, only set a flag.
 * Update then reloads the config on the main thread, passes it to ConfigSync, rebuilds the hammer
 * entries through DrawerPrefabs.TryFinalize and calls DrawerNetwork.Invalidate.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ItemDrawers;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(BuildCategory.JotunnGuid, BepInDependency.DependencyFlags.SoftDependency)]
[BepInProcess("valheim.exe")]
[BepInProcess("valheim_server.exe")]
public class ItemDrawersPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "velsavik.valheim.itemdrawers";
    public const string PluginName = "ItemDrawers-Velsavik";
    public const string PluginVersion = "0.5.0";

    internal static ManualLogSource Log { get; private set; }

    private Harmony _harmony;
    private FileSystemWatcher _watcher;
    /// <summary>
    /// Volatile because the watcher's callbacks write this flag from another thread, while Update
    /// reads it on the main thread.
    /// </summary>
    private volatile bool _configChanged;

    private void Awake()
    {
        // Assigned first because the patch loop below logs its failures through Log.
        Log = Logger;
        ModConfig.Bind(Config);
        _harmony = new Harmony(PluginGuid);
        // Each type is patched on its own, so a type whose patch throws is logged and the other
        // patches still apply.
        foreach (var type in AccessTools.GetTypesFromAssembly(typeof(ItemDrawersPlugin).Assembly))
        {
            try { _harmony.CreateClassProcessor(type).Patch(); }
            catch (Exception e) { Log.LogError($"Patch {type.Name} failed: {e.Message}"); }
        }
        WatchConfigFile();
        Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
    }

    /// <summary>
    /// Watches the config file, including whole replacements as well as in-place writes. The watcher's
    /// events only set a flag; the reload itself runs on the main thread in Update.
    /// </summary>
    private void WatchConfigFile()
    {
        _watcher = new FileSystemWatcher(Path.GetDirectoryName(Config.ConfigFilePath),
            Path.GetFileName(Config.ConfigFilePath))
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
            IncludeSubdirectories = false,
        };
        _watcher.Changed += (_, _) => _configChanged = true;
        _watcher.Created += (_, _) => _configChanged = true;
        _watcher.Renamed += (_, _) => _configChanged = true;
        _watcher.EnableRaisingEvents = true;
    }

    private void Update()
    {
        if (!_configChanged) return;
        // Cleared before the reload, so a change that arrives during the reload sets the flag
        // again and leads to another pass.
        _configChanged = false;
        try
        {
            Config.Reload();
            ConfigSync.ServerConfigChanged();
            ConfigSync.Reapply();
            Log.LogInfo(ConfigSync.Synced
                ? "Config reloaded: the server's settings still apply, only your personal ones (fronts, keys) changed."
                : "Config reloaded (drawer health changes on the next world load).");
            // Refreshes costs, stations and enabled tiers in the hammer table. Its earlier entries
            // are removed first, so repeating it adds no duplicates.
            DrawerPrefabs.TryFinalize();
            DrawerNetwork.Invalidate();
        }
        catch (IOException)
        {
            // The file may still be being replaced: retry on the next frame.
            _configChanged = true;
        }
    }

    private void OnDestroy()
    {
        _watcher?.Dispose();
        // Passing its own Id removes only this plugin's patches.
        _harmony?.UnpatchAll(_harmony.Id);
    }
}
