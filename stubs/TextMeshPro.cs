/*
 * Stand-in for TextMeshPro (TMPro): text labels that hold their settings, font assets with face info
 * and material, and the TMP input field. Nothing is laid out or rendered.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.TextCore
{
    public struct FaceInfo { public string familyName { get; set; } public string styleName { get; set; } }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum FontStyles { Normal, Bold }
    public enum FontWeight { Regular = 400, Bold = 700 }
    public class TMP_FontAsset : Object { public UnityEngine.TextCore.FaceInfo faceInfo; public Material material; }
    public class TMP_Text : Graphic
    {
        public string text = ""; public TMP_FontAsset font; public Material fontSharedMaterial; public float fontSize;
        public FontStyles fontStyle; public FontWeight fontWeight; public bool richText = true;
        public TextWrappingModes textWrappingMode; public TextOverflowModes overflowMode; public TextAlignmentOptions alignment;
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TMP_InputField : MonoBehaviour { public bool isFocused => UnityEngine.EventSystems.EventSystem.current != null && UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject == gameObject; }
}
