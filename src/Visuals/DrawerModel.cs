using System.Collections.Generic;
using UnityEngine;

namespace ItemDrawers.Visuals
{
    /// <summary>
    /// The cabinet: a shell, a frame around the opening, an optional divider grid, and for
    /// each cell a recessed panel, a pull and an anchor for the item face.  The front faces +Z.
    ///
    /// Dimensions are in block units: 1 m on X, 1 m on Y, 0.5 m on Z, with the front plane at
    /// <see cref="Front"/> = 0.25 m.
    /// </summary>
    internal static class DrawerModel
    {
        /// <summary>The block's extents.</summary>
        internal const float Width = 1f, Height = 1f, Depth = 0.5f;

        /// <summary>Z of the cabinet's front plane, measured from the block centre.</summary>
        internal const float Front = 0.25f;

        /// <summary>Thickness of the frame around the opening.</summary>
        private const float Border = 0.07f;

        /// <summary>Width of the grid dividers between cells.</summary>
        private const float Divider = 0.05f;

        /// <summary>Thickness of the case walls.</summary>
        private const float Shell = 0.05f;

        /// <summary>Z of each cell's face anchor, just behind the front plane.</summary>
        private const float FaceZ = 0.223f;

        /// <summary>
        /// Center is the cell centre in model space with Z = 0. Face is the anchor at FaceZ.
        /// </summary>
        internal sealed class Cell
        {
            internal Vector3 Center; internal Vector2 Size; internal Transform Face;
        }

        internal static List<Cell> Build(ZNetScene scene, Transform model, TierDef tier, LayoutDef layout)
        {
            var wood = ModelKit.DarkWood(scene);
            var pale = ModelKit.FindMaterial(scene, "wood_pole", "wood_beam", "wood_floor") ?? wood;
            // Material names are prefixed per tier, so each tier gets its own tinted copies.
            string tag = "garnelio_" + tier.Key;

            // Marble tier: stone carcass with gold fittings and trim.  Otherwise wood with
            // iron fittings.
            Material carcass, panel;
            Material fittings, trimMaterial;
            if (tier.Marble)
            {
                var stone = ModelKit.FindMaterial(scene, "Rock_3", "Rock_4", "rock4_forest", "Rock_7");
                // If none of the rock materials exists, dark-painted wood stands in for the stone.
                carcass = stone != null
                    ? ModelKit.Tinted(stone, tag + "_marble", new Color(0.20f, 0.20f, 0.22f))
                    : ModelKit.Painted(wood, tag + "_marble", new Color(0.12f, 0.12f, 0.13f));
                panel = wood;

                fittings = ModelKit.Metal(wood, tag + "_gold", new Color(0.85f, 0.64f, 0.25f), 0.85f, 0.6f);
                trimMaterial = fittings;
            }
            else
            {
                carcass = wood;
                panel = tier.IronFittings ? ModelKit.Tinted(pale, tag + "_panel", new Color(0.82f, 0.74f, 0.66f)) : pale;
                fittings = ModelKit.Metal(wood, tag + "_iron",
                    tier.IronFittings ? new Color(0.30f, 0.30f, 0.32f) : new Color(0.20f, 0.20f, 0.21f),
                    0.7f, 0.35f);
                trimMaterial = fittings;
            }

            var shell = new MeshBuilder();
            var frame = new MeshBuilder();
            var panels = new MeshBuilder();
            var metal = new MeshBuilder();
            var trim = new MeshBuilder();

            // 0.5 - 2 * 0.05 = 0.4.
            float depth = Depth - Shell * 2f;       // from the back panel up to the frame
            // -0.25 + 0.04 + 0.2 = -0.01. The walls run from the back panel's front face to the
            // frame.
            float centreZ = -Front + Shell * 0.8f + depth * 0.5f;

            // Back and sides
            shell.Box(new Vector3(0f, 0.5f, -Front + Shell * 0.4f), new Vector3(Width, Height, Shell * 0.8f));
            foreach (float s in new[] { -1f, 1f })
                shell.Box(new Vector3(s * (Width - Shell) * 0.5f, 0.5f, centreZ),
                    new Vector3(Shell, Height, depth));
            // Top and bottom
            shell.Box(new Vector3(0f, Height - Shell * 0.5f, centreZ), new Vector3(Width - Shell * 2f, Shell, depth));
            shell.Box(new Vector3(0f, Shell * 0.5f, centreZ), new Vector3(Width - Shell * 2f, Shell, depth));

            // The frame: four borders around the opening, reaching back from the front plane.
            const float open = 1f - Border * 2f;
            // 0.22 with a depth of 0.06, so the frame spans Z 0.19 to 0.25, flush with the front
            // plane.
            float frameZ = Front - 0.03f;
            const float frameD = 0.06f;

            foreach (float s in new[] { -1f, 1f })
                frame.Box(new Vector3(s * (Width - Border) * 0.5f, 0.5f, frameZ), new Vector3(Border, Height, frameD));
            frame.Box(new Vector3(0f, Height - Border * 0.5f, frameZ), new Vector3(open, Border, frameD));
            frame.Box(new Vector3(0f, Border * 0.5f, frameZ), new Vector3(open, Border, frameD));

            // The grid dividing the opening into cells.
            float innerW = open, innerH = open;
            // A divider is drawn only for a count of exactly 2, through the centre at y = 0.5 or x
            // = 0.
            if (layout.Rows == 2) frame.Box(new Vector3(0f, 0.5f, Front - 0.025f), new Vector3(innerW, Divider, 0.05f));
            if (layout.Columns == 2) frame.Box(new Vector3(0f, 0.5f, Front - 0.025f), new Vector3(Divider, innerH, 0.05f));

            // E.g. two columns: (0.86 - 0.05) / 2 = 0.405 each. One column: the full 0.86.
            float cellW = (innerW - (layout.Columns - 1) * Divider) / layout.Columns;
            float cellH = (innerH - (layout.Rows - 1) * Divider) / layout.Rows;

            var cells = new List<Cell>();
            for (int r = 0; r < layout.Rows; r++)
            for (int c = 0; c < layout.Columns; c++)
            {
                // Column 0 is leftmost. With two columns x = -0.43 + 0.2025 = -0.2275, then
                // +0.2275.
                float x = -innerW * 0.5f + cellW * 0.5f + c * (cellW + Divider);
                // Row 0 is the top row: 0.93 is the top edge of the opening. With one row y = 0.93
                // - 0.43 = 0.5.
                float y = Border + innerH - cellH * 0.5f - r * (cellH + Divider);

                // A recessed back panel for each cell.
                panels.Box(new Vector3(x, y, Front - Shell),
                    new Vector3(cellW - 0.012f, cellH - 0.012f, 0.03f));

                // A lining panel on its face, so the item does not sit against bare wood.
                panels.Box(new Vector3(x, y + cellH * 0.02f, Front - Shell + 0.015f + 0.004f),
                    new Vector3(cellW * 0.86f, cellH * 0.8f, 0.008f));

                // A pull: two posts and a bar, below the centre of the cell.
                float pullY = y - cellH * 0.43f;
                // Capped at 0.20. Two columns give 0.405 * 0.36 = 0.146.
                float span  = Mathf.Min(0.20f, cellW * 0.36f);
                foreach (float s in new[] { -1f, 1f })
                    metal.Box(new Vector3(x + s * span * 0.5f, pullY, Front - 0.022f), new Vector3(0.018f, 0.018f, 0.026f));
                metal.Box(new Vector3(x, pullY, Front - 0.008f), new Vector3(span + 0.018f, 0.022f, 0.014f));

                // The anchor for the item face, centred in its cell.
                var face = new GameObject($"face{cells.Count}") { layer = model.gameObject.layer }.transform;
                face.SetParent(model, false);
                face.localPosition = new Vector3(x, y, FaceZ);
                cells.Add(new Cell { Center = new Vector3(x, y, 0f), Size = new Vector2(cellW, cellH), Face = face });
            }

            if (tier.IronFittings)
                AddCornerBrackets(metal);

            if (tier.Marble) AddGoldTrim(trim, innerW, innerH);

            ModelKit.Emit(model, "carcass", shell, carcass);
            // The frame shares the carcass material.
            ModelKit.Emit(model, "frame", frame, carcass);
            ModelKit.Emit(model, "panels", panels, panel);
            ModelKit.Emit(model, "fittings", metal, fittings);
            ModelKit.Emit(model, "trim", trim, trimMaterial);
            return cells;
        }

        private static void AddCornerBrackets(MeshBuilder metal)
        {
            // L-shaped brackets at the four outer corners, each with three rivets.
            float z = Front + 0.004f;
            foreach (float s in new[] { -1f, 1f })
            foreach (bool top in new[] { false, true })
            {
                // 0.0225 is half of the 0.045 arm thickness, and 0.09 half of the 0.18 arm length,
                // so both arms sit flush with the block edges.
                float y = top ? Height - 0.0225f : 0.0225f;
                float edge = top ? Height - 0.09f : 0.09f;

                // X = ±(1 - 0.18) / 2 = ±0.41, so the horizontal arm ends at the outer edge ±0.5.
                metal.Box(new Vector3(s * (Width - 0.18f) * 0.5f, y, z), new Vector3(0.18f, 0.045f, 0.008f));
                metal.Box(new Vector3(s * (Width - 0.045f) * 0.5f, edge, z), new Vector3(0.045f, 0.18f, 0.008f));

                float rivetZ = Front + 0.013f;
                float outer = s * (Width - 0.045f) * 0.5f;
                // Near the inner end of the horizontal arm, which spans 0.32 to 0.5.
                float inner = s * 0.345f;
                // Near the inner end of the vertical arm, which spans 0 to 0.18 from the edge.
                float rivetY = top ? 0.845f : 0.155f;
                metal.Box(new Vector3(outer, y, rivetZ), Vector3.one * 0.016f);
                metal.Box(new Vector3(inner, y, rivetZ), Vector3.one * 0.016f);
                metal.Box(new Vector3(outer, rivetY, rivetZ), Vector3.one * 0.016f);
            }
        }

        /// <summary>
        /// Thin gilding just inside the opening, plus square plaques near the corners.
        /// </summary>
        private static void AddGoldTrim(MeshBuilder trim, float innerW, float innerH)
        {
            const float z = Front + 0.003f;
            // Just inside the 0.07 border, so the gilding lines the opening.
            float band = 0.063f;

            // innerW + 0.028 = 0.888, overlapping the side strips at the corners.
            trim.Box(new Vector3(0f, Height - band, z), new Vector3(innerW + 0.028f, 0.014f, 0.008f));
            trim.Box(new Vector3(0f, band, z), new Vector3(innerW + 0.028f, 0.014f, 0.008f));
            foreach (float s in new[] { -1f, 1f })
                trim.Box(new Vector3(s * (innerW + 0.014f) * 0.5f, Height * 0.5f, z), new Vector3(0.014f, innerH, 0.008f));
            // The corner plaques.
            const float p = Front + 0.006f;
            foreach (float s in new[] { -1f, 1f })
            foreach (float y in new[] { 0.035f, 0.965f })
                trim.Box(new Vector3(s * (Width - 0.07f) * 0.5f, y, p), new Vector3(0.05f, 0.05f, 0.012f));
        }
    }
}
