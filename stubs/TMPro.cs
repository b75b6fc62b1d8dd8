// Stand-in for TextMeshPro (TMPro): texts, font assets, the input field and its focus, as value holders.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514, MidlineLeft = 4097, BottomLeft = 1025 }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public static class ShaderUtilities
    {
        public static readonly string Keyword_Outline = "OUTLINE_ON";
        public static readonly int ID_OutlineWidth = Material.PropertyToID("_OutlineWidth");
        public static readonly int ID_OutlineColor = Material.PropertyToID("_OutlineColor");
        public static readonly int ID_FaceDilate = Material.PropertyToID("_FaceDilate");
    }

    public abstract class TMP_Text : Graphic
    {
        [SerializeField] private string m_text = string.Empty;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f, fontSizeMin, fontSizeMax;
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment;
        public FontStyles fontStyle;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;

        public virtual string text { get => m_text; set => m_text = value ?? string.Empty; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>The text in the world; its mesh renderer holds the sorting order.</summary>
    public class TextMeshPro : TMP_Text
    {
        /// <summary>
        /// Adds a MeshRenderer when none exists; in TextMeshPro the renderer property returns the
        /// MeshRenderer that the component already requires.
        /// </summary>
        public Renderer renderer => GetComponent<MeshRenderer>() ?? gameObject.AddComponent<MeshRenderer>();
    }

    [RequireComponent(typeof(RectTransform))]
    public class TMP_InputField : UnityEngine.EventSystems.UIBehaviour
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] private string m_Text = string.Empty;
        private bool _focused;

        public RectTransform textViewport;
        public TMP_Text textComponent;
        public Graphic placeholder;
        public TMP_FontAsset fontAsset;
        public float pointSize;
        public LineType lineType;
        public int characterLimit;
        public Color caretColor, selectionColor;
        public bool customCaretColor;
        public OnChangeEvent onValueChanged = new OnChangeEvent();

        public string text
        {
            get => m_Text;
            set
            {
                value ??= string.Empty;
                if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
                if (value == m_Text) return;
                m_Text = value;
                if (textComponent != null) textComponent.text = value;
                onValueChanged.Invoke(value);
            }
        }

        /// <summary>
        /// True as soon as ActivateInputField is called. In TextMeshPro the field activates on its
        /// next update, so isFocused stays false until then.
        /// </summary>
        public bool isFocused => _focused;

        /// <summary>The player clicks into the field.</summary>
        public void ActivateInputField() => _focused = true;

        public void DeactivateInputField() => _focused = false;
    }
}
