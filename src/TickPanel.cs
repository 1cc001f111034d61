/*
 * Builds and drives an on-screen picker that lists characters, plus a separate notice line,
 * created lazily on a screen-space overlay canvas under the given parent. Show and ShowNotice both
 * go through Ensure, which builds nothing until a font has been found. The font choice is
 * refreshed at most every half second and pushed to each label each time it is drawn. Round
 * generates a rounded-corner sprite in code that the frame and body images share, and Dispose
 * destroys the canvas, sprite and texture this class created.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace TickSpawner
{
    internal sealed class TickPanel
    {
        /// <summary>
        /// Rows per page; Show draws only the page that contains the selected entry.
        /// </summary>
        private const int PageSize = 8;
        private readonly Transform parent;
        private GameObject root, board;
        private RectTransform frame, background;
        private TextMeshProUGUI title, keys, footer, toast;
        private Sprite round;
        private Texture2D texture;
        private readonly List<TextMeshProUGUI> rows = new List<TextMeshProUGUI>();
        private TMP_FontAsset font;
        /// <summary>
        /// Unscaled time before which Font returns the cached asset without rescanning.
        /// </summary>
        private float nextFont;
        internal TickPanel(Transform parent)
        {
            this.parent = parent;
        }
        /// <summary>
        /// Returns the cached font inside the half-second window; otherwise scans every loaded font
        /// asset and takes one only if its rank is strictly higher, so ties keep the current font.
        /// The prompt text's font is used only when nothing was found, and a null cached font
        /// forces a rescan on every call.
        /// </summary>
        private TMP_FontAsset Font()
        {
            if (Time.unscaledTime < nextFont && font != null) return font;
            nextFont = Time.unscaledTime + .5f;
            TMP_FontAsset current = font;
            int best = Rank(current);
            foreach (TMP_FontAsset asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                if (asset != null && Rank(asset) > best) { current = asset; best = Rank(asset); }
            if (current == null && GUIManager.instance != null && GUIManager.instance.interactPromptText != null)
                current = GUIManager.instance.interactPromptText.font;
            font = current;
            return font;
        }
        /// <summary>
        /// Scores 3 for a matching family and bold style, 2 for a matching asset name after spaces
        /// and hyphens are removed and case is lowered, and 0 otherwise, including null, so a
        /// 0-ranked asset never replaces the current one.
        /// </summary>
        private static int Rank(TMP_FontAsset value)
        {
            if (value == null) return 0;
            string name = value.name.Replace(" ", "").Replace("-", "").ToLowerInvariant();
            FaceInfo face = value.faceInfo;
            if ((face.familyName ?? "").Replace(" ", "").ToLowerInvariant() == "notosanssc" && (value.faceInfo.styleName ?? "").ToLowerInvariant() == "bold") return 3;
            if (name == "notosansscboldsdf") return 2;
            return 0;
        }
        /// <summary>
        /// The font check comes before the built check, so once the UI exists a missing font still
        /// makes Ensure return false and stops drawing; the objects are only built once.
        /// </summary>
        private bool Ensure()
        {
            TMP_FontAsset selected = Font();
            if (selected == null) return false;
            if (root != null) return true;
            root = new GameObject("TickSpawner_UI", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            root.transform.SetParent(parent, false);
            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this canvas above overlay canvases with lower orders.
            canvas.sortingOrder = 30100;
            CanvasScaler scaler = root.GetComponent<CanvasScaler>();
            // Scales against a 1920x1080 reference, weighting width and height equally.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = .5f;
            board = new GameObject("Picker", typeof(RectTransform));
            board.transform.SetParent(root.transform, false);
            frame = Rect(board.transform, "Frame", Vector2.zero, new Vector2(620f, 300f), true);
            Image frameImage = frame.gameObject.AddComponent<Image>();
            frameImage.sprite = Round();
            frameImage.type = Image.Type.Sliced;
            frameImage.color = Color.white;
            frameImage.raycastTarget = false;
            // The body is 10 units smaller than the frame each way, leaving a 5-unit white border
            // visible around it.
            background = Rect(board.transform, "Green", Vector2.zero, new Vector2(610f, 290f), true);
            Image bodyImage = background.gameObject.AddComponent<Image>();
            bodyImage.sprite = round;
            bodyImage.type = Image.Type.Sliced;
            bodyImage.color = new Color(.1f, .45f, .2f, .95f);
            bodyImage.raycastTarget = false;
            title = Text(background, "Title", new Vector2(24f, -20f), new Vector2(562f, 34f), 26);
            title.text = "蜱虫 · 选择目标";
            keys = Text(background, "Keys", new Vector2(24f, -60f), new Vector2(562f, 28f), 21);
            keys.text = "↑↓ 选择    Enter 生成    N 关闭";
            // Rows are stacked 36 units apart from y = -104, so row 2 sits at -176.
            for (int i = 0; i < PageSize; i++) rows.Add(Text(background, "Player_" + i, new Vector2(30f, -104f - i * 36f), new Vector2(550f, 32f), 21));
            footer = Text(background, "Footer", Vector2.zero, new Vector2(562f, 28f), 18);
            toast = Text(root.transform, "Notice", Vector2.zero, new Vector2(1400f, 52f), 24);
            toast.alignment = TextAlignmentOptions.Center;
            // The notice is centered horizontally, 18% up from the bottom of the screen.
            toast.rectTransform.anchorMin = toast.rectTransform.anchorMax = new Vector2(.5f, .18f);
            toast.rectTransform.pivot = new Vector2(.5f, .5f);
            // Everything starts hidden; Show and ShowNotice switch their parts on.
            board.SetActive(false);
            toast.gameObject.SetActive(false);
            return true;
        }
        internal void Show(List<global::Character> targets, int selected)
        {
            if (!Ensure()) return;
            board.SetActive(true);
            // Integer division finds the page start: selected 10 gives first 8, and with 11
            // targets count is min(8, 3) = 3.
            int first = selected / PageSize * PageSize;
            int count = Mathf.Min(PageSize, targets.Count - first);
            // At least one row is kept so the empty-list message has a place; height is 152 +
            // shown × 36, so 3 rows give 260 and a 270 frame.
            int shown = Mathf.Max(1, count);
            float height = 152f + shown * 36f;
            frame.sizeDelta = new Vector2(620f, height + 10f);
            background.sizeDelta = new Vector2(610f, height);
            for (int i = 0; i < rows.Count; i++)
            {
                bool visible = i < shown;
                rows[i].gameObject.SetActive(visible);
                if (!visible) continue;
                int item = first + i;
                // With no targets only row 0 is shown, holding the placeholder text, and no row is
                // marked active.
                bool active = targets.Count > 0 && item == selected;
                if (targets.Count == 0) rows[i].text = "暂无已加载的存活角色";
                else { global::Character value = targets[item]; rows[i].text = (active ? "▶  " : "     ") + TickSpawnService.Name(value) + (value == global::Character.localCharacter ? "（自己）" : "") + "    蜱虫 " + TickSpawnService.Count(value) + "只"; }
                rows[i].color = active ? Color.white : new Color(1, 1, 1, .6f);
                ApplyFont(rows[i]);
            }
            // Places the footer just below the last visible row, 36 units per row.
            footer.rectTransform.anchoredPosition = new Vector2(24f, -112f - shown * 36f);
            footer.text = targets.Count == 0 ? "存活角色加载后会自动列出" : "每次确认生成1只 · " + (selected + 1) + " / " + targets.Count;
            ApplyFont(title); ApplyFont(keys); ApplyFont(footer);
        }
        internal void Hide()
        {
            if (board != null) board.SetActive(false);
        }
        internal void ShowNotice(string text, bool visible)
        {
            if (!visible) { if (toast != null) toast.gameObject.SetActive(false); return; }
            if (!Ensure()) return;
            toast.text = text;
            ApplyFont(toast);
            toast.gameObject.SetActive(true);
        }
        private void ApplyFont(TMP_Text label)
        {
            if (font == null) return;
            // Font and material are reassigned only when the font or its texture differs, so
            // unchanged labels are left alone.
            if (label.font != font || label.fontSharedMaterial == null || label.fontSharedMaterial.mainTexture != font.material.mainTexture)
            {
                label.font = font;
                label.fontSharedMaterial = font.material;
            }
            // Style and weight are forced back to regular on every call.
            label.fontStyle = FontStyles.Normal; label.fontWeight = FontWeight.Regular;
        }
        private TextMeshProUGUI Text(Transform ancestor, string name, Vector2 position, Vector2 size, int points)
        {
            TextMeshProUGUI result = Rect(ancestor, name, position, size, false).gameObject.AddComponent<TextMeshProUGUI>();
            ApplyFont(result);
            result.fontSize = points;
            // Rich text is off so any tags in names show literally.
            result.richText = false;
            result.raycastTarget = false;
            result.textWrappingMode = TextWrappingModes.NoWrap;
            result.overflowMode = TextOverflowModes.Ellipsis;
            result.color = Color.white;
            result.alignment = TextAlignmentOptions.Left;
            return result;
        }
        private static RectTransform Rect(Transform ancestor, string name, Vector2 position, Vector2 size, bool centered)
        {
            RectTransform result = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            result.SetParent(ancestor, false);
            // Centered rects anchor and pivot at the middle; others at the top-left, so positions
            // count right and down from the parent's top-left corner.
            result.anchorMin = result.anchorMax = result.pivot = centered ? new Vector2(.5f, .5f) : new Vector2(0, 1);
            result.anchoredPosition = position;
            result.sizeDelta = size;
            return result;
        }
        /// <summary>
        /// Alpha comes from each pixel's distance to an inner square spanning 32 ± 12, fading out
        /// near distance 20, which gives corners about 20 pixels round; the 20-pixel slice borders
        /// keep those corners fixed while the center stretches.
        /// </summary>
        private Sprite Round()
        {
            if (round != null) return round;
            texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Bilinear;
            Color32[] pixels = new Color32[4096];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // For x = 0 at mid-height: dx = 31.5 − 12 = 19.5, dy = 0, so alpha = clamp01(20 −
                // 19.5 + 0.5) = 1; at corner (0,0) the distance is about 27.6 and alpha is 0.
                float dx = Mathf.Max(Mathf.Abs(x + .5f - 32f) - 12f, 0); float dy = Mathf.Max(Mathf.Abs(y + .5f - 32f) - 12f, 0);
                pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(20f - Mathf.Sqrt(dx * dx + dy * dy) + .5f) * 255f));
            }
            // The second Apply argument drops the CPU-side pixel copy once uploaded.
            texture.SetPixels32(pixels); texture.Apply(false, true);
            round = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(20, 20, 20, 20));
            return round;
        }
        internal void Dispose()
        {
            if (root != null) UnityEngine.Object.Destroy(root);
            if (round != null) UnityEngine.Object.Destroy(round);
            if (texture != null) UnityEngine.Object.Destroy(texture);
        }
    }
}
