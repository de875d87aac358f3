// Stand-in for Unity's UI (UnityEngine.UIModule, the UnityEngine.UI package) and TextMeshPro: canvases,
// canvas groups, images and texts hold the values the code sets (text, colour, font settings, fill,
// layout); nothing is laid out or drawn.
using System;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder;
    }

    public class CanvasGroup : Behaviour
    {
        float a = 1f;
        /// <summary>Kept within [0, 1].</summary>
        public float alpha { get => a; set => a = Mathf.Clamp01(value); }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        /// <summary>The object's RectTransform (null if it was made with a plain Transform).</summary>
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        float fill = 1f;

        public Sprite sprite;
        public Type type = Type.Simple;
        public FillMethod fillMethod = FillMethod.Radial360;
        public int fillOrigin;
        public bool fillClockwise = true;

        /// <summary>Kept within [0, 1].</summary>
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
    }

    public class RawImage : MaskableGraphic { }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public float matchWidthOrHeight;
    }
}

namespace TMPro
{
    using UnityEngine;

    [Flags]
    public enum FontStyles
    {
        Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32,
        Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512,
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    /// <summary>Text and its settings.</summary>
    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        Material instanceMaterial;

        public virtual string text { get; set; } = "";
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public float fontSizeMin = 18f, fontSizeMax = 72f;
        public bool enableAutoSizing;
        public FontStyles fontStyle = FontStyles.Normal;
        public float characterSpacing;
        public float lineSpacing;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true;

        /// <summary>This text's own material: the first read copies the font's material.</summary>
        public Material fontMaterial
        {
            get
            {
                if (instanceMaterial == null)
                {
                    var shared = font != null ? font.material : null;
                    instanceMaterial = shared != null
                        ? new Material(shared) { name = shared.name + " (Instance)" }
                        : new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "TMP Default Material (Instance)" };
                }
                return instanceMaterial;
            }
            set => instanceMaterial = value;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : MonoBehaviour
    {
        /// <summary>
        /// Setting text here only stores it; in TextMeshPro, setting TMP_InputField.text also
        /// raises its onValueChanged event.
        /// </summary>
        public string text { get; set; } = "";
    }
}
