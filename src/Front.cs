using System.Linq;
using UnityEngine;

namespace ItemDrawers;

/// <summary>
/// The visible part of a drawer: picture, number, label and capacity bar, painted on the face.
///
/// Everything is built from sprite quads and TextMeshPro text, kept apart by depth alone:
///
///   label plaque and bar back (recessed)  ->  picture  ->  number and bar fill (proud)
///
/// The number uses the game's font and is the only point of interest, so it is the only
/// piece that gets a shader outline.
/// </summary>
internal sealed class DrawerFace
{
    // 4x4 rather than 1x1: 4x4 is the smallest texture with a usable mip chain. Shared, so the cost
    // is negligible.
    private static Sprite _white;
    private static Material _outlined;
    private static TMPro.TMP_FontAsset _outlinedFor;
    /// <summary>
    /// Static, so only the first failure across all drawers is logged.
    /// </summary>
    private static bool _loggedError;

    private GameObject _root;
    private SpriteRenderer _icon;
    private TMPro.TextMeshPro _count;
    private SpriteRenderer _label;
    private SpriteRenderer _barBack;
    private SpriteRenderer _barFill;
    private float _iconSize;
    private float _barWidth,
        _barHeight;

    private static Sprite White
    {
        get
        {
            if (_white == null)
            {
                var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                tex.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                tex.Apply();
                // Pivot (0, 0.5) puts the pivot on the left edge. At 4 pixels per unit the 4x4
                // texture is exactly 1x1 unit, so localScale sets a rect's size in local units,
                // and a scaled rect grows from that edge.
                _white = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0, 0.5f), 4f);
            }
            return _white;
        }
    }

    /// <summary>
    /// The given font with an outline, for text that must stay legible in any lighting.
    /// Cached for the last font asked for.
    /// </summary>
    private static Material Outlined(TMPro.TMP_FontAsset font)
    {
        if (font == null || font.material == null)
        {
            return null;
        }

        // Only one outlined material is kept. Asking for a different font rebuilds it, so faces on
        // the same font share one material.
        if (_outlined == null || _outlinedFor != font)
        {
            _outlinedFor = font;
            _outlined = new Material(font.material) { name = "ymd_count_outlined" };
            _outlined.EnableKeyword(TMPro.ShaderUtilities.Keyword_Outline);
            SetIfPresent(_outlined, TMPro.ShaderUtilities.ID_OutlineWidth, 0.28f);
            // Dilating the glyphs thickens their strokes.
            SetIfPresent(_outlined, TMPro.ShaderUtilities.ID_FaceDilate, 0.15f);
            if (_outlined.HasProperty(TMPro.ShaderUtilities.ID_OutlineColor))
            {
                _outlined.SetColor(TMPro.ShaderUtilities.ID_OutlineColor, new Color(0.05f, 0.03f, 0.02f, 1f));
            }
        }
        return _outlined;
    }

    private static void SetIfPresent(Material material, int property, float value)
    {
        if (material.HasProperty(property))
        {
            material.SetFloat(property, value);
        }
    }

    internal static DrawerFace Create(Transform anchor, Vector2 cell, float scale)
    {
        var face = new DrawerFace();
        // Children take the anchor's layer, so they render and collide with it.
        int layer = anchor.gameObject.layer;
        face._root = new GameObject("front") { layer = layer };
        face._root.transform.SetParent(anchor, false);

        var root = face._root.transform;
        // Centred on the body by construction, whatever its size.
        var flip = Quaternion.Euler(0f, 180f, 0f);
        float w = cell.x,
            h = cell.y;
        // World-metres -> local units: dividing by the scale keeps every distance and height,
        // including FrontDistance, constant in the world.
        float distance = ModConfig.FrontDistance.Value / 100f / Mathf.Max(scale, 0.1f);

        // Small depth steps keep the layers in a fixed order.
        float thin = Mathf.Max(0.002f, distance - 0.004f);
        float mid = distance;
        float top = distance + 0.002f;

        // --- picture ---------------------------------------------------------------------------
        face._iconSize = Mathf.Min(w, h) * ModConfig.PictureSize.Value;
        var icon = Child(
            root,
            "icon",
            layer,
            new Vector3(0f, h * ModConfig.PictureY.Value, mid),
            flip
        )
            .AddComponent<SpriteRenderer>();
        // Sorting orders back up the depth order: plaque 0, picture and bar back 1, fill 2, number
        // 3.
        icon.sortingOrder = 1;
        float light = ModConfig.PictureBrightness.Value;
        icon.color = new Color(light, light, light, 1f);
        icon.enabled = false;
        face._icon = icon;

        // --- the label plaque ------------------------------------------------------------------
        // A dark, partly transparent plate behind the number.
        float lw = w * ModConfig.LabelWidth.Value;
        float lh = h * ModConfig.LabelHeight.Value;
        float ly = h * ModConfig.LabelY.Value;
        face._label = Rect(
            root,
            "label",
            layer,
            new Vector3(lw * 0.5f, ly, thin),
            flip,
            new Color(0.06f, 0.045f, 0.035f, ModConfig.LabelOpacity.Value),
            0
        );
        face._label.transform.localScale = new Vector3(lw, lh, 1f);
        face._label.enabled = false;

        // --- count -----------------------------------------------------------------------------
        // Sized to the label plaque, using the number font when one is available.
        var countObject = Child(root, "count", layer, new Vector3(0f, ly, top), flip);
        // Adding TextMeshPro to an inactive object delays its Awake until reactivation, so the
        // number font is in place before the component first initialises.
        countObject.SetActive(false);
        var count = countObject.AddComponent<TMPro.TextMeshPro>();
        var numbers = Fonts.Numbers;
        if (numbers != null)
        {
            count.font = numbers;
        }

        // The outline gives the number a real stroke, so it stays legible on any background.
        countObject.SetActive(true);
        if (numbers != null)
        {
            var mat = Outlined(numbers);
            if (mat != null)
            {
                count.fontSharedMaterial = mat;
            }
        }
        // The number box is 92% of the plaque width, leaving a margin; auto-sizing then fits the
        // text between 0.05 and 6.
        count.rectTransform.sizeDelta = new Vector2(lw * 0.92f, lh * ModConfig.NumberSize.Value);
        count.enableAutoSizing = true;
        count.fontSizeMin = 0.05f;
        count.fontSizeMax = 6f;
        count.alignment = TMPro.TextAlignmentOptions.Center;
        count.fontStyle = TMPro.FontStyles.Bold;
        count.color = Palette.CountText;
        count.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        count.text = string.Empty;
        count.renderer.sortingOrder = 3;
        face._count = count;

        // --- capacity bar ----------------------------------------------------------------------
        face._barWidth = lw;
        // The 0.008 floor keeps the bar visible on very short cells.
        face._barHeight = Mathf.Max(0.008f, h * ModConfig.BarHeight.Value);
        float bw = face._barWidth,
            bh = face._barHeight;
        float barY = h * ModConfig.BarY.Value;
        face._barBack = Rect(
            root,
            "bar_back",
            layer,
            new Vector3(bw * 0.5f, barY, thin),
            flip,
            Palette.BarBack,
            1
        );
        face._barBack.transform.localScale = new Vector3(bw, bh, 1f);
        face._barFill = Rect(
            root,
            "bar_fill",
            layer,
            new Vector3(bw * 0.5f, barY, top),
            flip,
            Palette.BarFill,
            2
        );
        face._barBack.enabled = false;
        face._barFill.enabled = false;

        return face;
    }

    internal void Destroy()
    {
        if (_root != null)
        {
            Object.Destroy(_root);
        }
        _root = null;
    }

    /// <summary>
    /// Fills the face for the given contents. <paramref name="drop"/> is null for an empty drawer.
    /// The caller decides when this runs; this is the only thing that decides what is shown.
    /// </summary>
    internal void Show(ItemDrop drop, int count, int capacity)
    {
        try
        {
            if (drop == null)
            {
                _icon.enabled = false;
                _label.enabled = false;
                _count.text = string.Empty;
                _barBack.enabled = false;
                _barFill.enabled = false;
                return;
            }

            var sprite = drop.m_itemData.GetIcon();
            // Rescales only when the sprite changes, not on every refresh.
            if (_icon.sprite != sprite)
            {
                _icon.sprite = sprite;
                // Icons differ per item, so normalise their size to the allotted area.
                float extent = sprite != null ? Mathf.Max(sprite.bounds.size.x, sprite.bounds.size.y) : 1f;
                // Worked example: icon area 0.6 and a sprite extent of 1.2 give a scale of 0.5.
                // The 0.0001 floor covers sprites with zero-size bounds.
                _icon.transform.localScale = Vector3.one * (_iconSize / Mathf.Max(extent, 0.0001f));
            }

            // Dimmed rather than hidden when empty, so an empty drawer still reads as "empty of X".
            float b = ModConfig.PictureBrightness.Value;
            _icon.color = count > 0 ? new Color(b, b, b, 1f) : new Color(b, b, b, 0.35f);
            _icon.enabled = sprite != null;

            _label.enabled = ModConfig.LabelOpacity.Value > 0f;
            _count.text = ItemInfo.ShortCount(count);

            bool bar = ModConfig.ShowBar.Value;
            // Worked example: 30 of 120 gives 0.25. A capacity of 0 or less shows an empty bar
            // instead of dividing by zero, and counts above capacity clamp to a full bar.
            float fill = capacity > 0 ? Mathf.Clamp01((float)count / capacity) : 0f;
            _barBack.enabled = bar;
            // Hidden at zero fill so that no zero-width sliver is drawn.
            _barFill.enabled = bar && fill > 0f;
            _barFill.color = fill >= 1f ? Palette.BarFull : Palette.BarFill;
            // Because the pivot is on the edge, the fill grows from one end of the bar back rather
            // than from its centre.
            _barFill.transform.localScale = new Vector3(_barWidth * fill, _barHeight, 1f);
        }
        catch (System.Exception e)
        {
            if (!_loggedError)
            {
                _loggedError = true;
                // Reported once and then swallowed, so a broken face never breaks the drawer.
                ItemDrawersPlugin.Log.LogError($"Drawer front for '{(drop != null ? drop.name : "?")}' x{count} failed: {e}");
            }
        }
    }

    private static GameObject Child(Transform parent, string name, int layer, Vector3 position, Quaternion rotation)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = position;
        go.transform.localRotation = rotation;
        return go;
    }

    private static SpriteRenderer Rect(Transform parent, string name, int layer, Vector3 position, Quaternion rotation, Color color, int order)
    {
        var renderer = Child(parent, name, layer, position, rotation).AddComponent<SpriteRenderer>();
        renderer.sprite = White;
        renderer.color = color;
        renderer.sortingOrder = order;
        return renderer;
    }
}
