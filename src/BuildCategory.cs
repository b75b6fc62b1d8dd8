/*
 * Picks the hammer category for the drawer pieces. An empty configured tab name gives Furniture;
 * otherwise the code finds a loaded assembly named Jotunn and calls its PieceManager's
 * AddPieceCategory through reflection to get a category for that name. The outcome is cached with
 * the name, so each distinct name is looked up once, and a failure stays Furniture until the name
 * changes.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace ItemDrawers
{
    /// <summary>
    /// The category the drawers use in the hammer.
    /// </summary>
    internal static class BuildCategory
    {
        /// <summary>GUID of Jotunn, which adds hammer tabs.</summary>
        internal const string JotunnGuid = "com.jotunn.jotunn";

        private static Piece.PieceCategory? _custom;
        private static string? _customName;

        /// <summary>
        /// The category to use: the configured hammer tab, or Furniture.
        /// </summary>
        internal static Piece.PieceCategory Get()
        {
            string name = (ModConfig.HammerTab.Value ?? string.Empty).Trim();
            if (name.Length == 0) return Piece.PieceCategory.Furniture;
            // A repeated name reuses the cached outcome, where null means Furniture.
            if (_customName == name) return _custom ?? Piece.PieceCategory.Furniture;
            // The name is stored before the attempt, so a failed lookup is not retried for the
            // same name.
            _customName = name;
            _custom = null;
            try
            {
                Type? pieceManager = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "Jotunn")?
                    .GetType("Jotunn.Managers.PieceManager");
                object? instance = pieceManager?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                MethodInfo? add = pieceManager?.GetMethod("AddPieceCategory", new[] { typeof(string) });
                if (instance == null || add == null)
                {
                    ItemDrawersPlugin.Log.LogInfo("Jotunn is not installed: the drawers are in the Furniture tab of the hammer.");
                    return Piece.PieceCategory.Furniture;
                }
                // The returned boxed value is unboxed to the enum; a mismatched type throws and is
                // caught below.
                _custom = (Piece.PieceCategory)add.Invoke(instance, new object[] { name });
                ItemDrawersPlugin.Log.LogInfo($"Hammer tab '{name}' added through Jotunn (category {(int)_custom.Value}).");
            }
            catch (Exception error)
            {
                // GetBaseException unwraps the TargetInvocationException that Invoke wraps around
                // errors.
                ItemDrawersPlugin.Log.LogWarning($"Could not add the hammer tab '{name}' through Jotunn, using Furniture: {error.GetBaseException().Message}");
            }
            return _custom ?? Piece.PieceCategory.Furniture;
        }
    }
}
