/*
 * Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.EventSystems): objects with
 * Unity's null rule, GameObjects with components and a hierarchy, message methods found by reflection,
 * and EngineLoop, the frame driver a host calls in place of Unity's player loop. Nothing is rendered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        public string name { get; set; } = "";
        public Object() { Live.Add(this); }
        // A destroyed object compares equal to null, as in Unity.
        static bool Null(Object value) => (object)value == null || value.destroyed;
        public static bool operator ==(Object a, Object b) => Null(a) || Null(b) ? Null(a) && Null(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object value) => !Null(value);
        // Destruction is immediate here; Unity defers it to the end of the frame.
        public static void Destroy(Object value)
        {
            if (Null(value)) return;
            // Unity refuses to destroy a Transform, and this stub has no such check.
            if (value is GameObject game) game.Change(() => { foreach (var item in game.Tree().ToList()) item.Kill(); }, true);
            else if (value is Component component) component.gameObject.Change(() => component.Kill(), true, component);
            else value.Kill();
        }
        internal virtual void Kill() { destroyed = true; Live.Remove(this); }
        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = Attach(types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }
        T Attach<T>(T component) where T : Component { component.gameObject = this; component.name = name; components.Add(component); return component; }
        public Component AddComponent(Type type)
        {
            var component = Attach((Component)Activator.CreateInstance(type));
            // Awake is sent even on an inactive GameObject, whereas Unity waits until it is first
            // activated. Start is never sent.
            if (component is Behaviour behaviour) { behaviour.Send("Awake"); if (behaviour.isActiveAndEnabled) behaviour.Send("OnEnable"); }
            return component;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => Tree().Where(o => o is T && ((Component)o).gameObject.activeInHierarchy).Cast<T>().ToArray();
        public void SetActive(bool value) => Change(() => activeSelf = value, false);
        // This object, its components and its children's, depth first.
        internal IEnumerable<Object> Tree() => new Object[] { this }.Concat(components).Concat(transform.children.ToList().SelectMany(c => c.gameObject.Tree()));
        // Runs a change and sends OnDisable/OnEnable to the behaviours whose live state it flipped, then
        // OnDestroy to those it destroyed.
        internal void Change(Action change, bool destroying, Component only = null)
        {
            var behaviours = (only != null ? new Object[] { only } : Tree()).OfType<Behaviour>().ToList();
            var before = behaviours.Where(b => b.isActiveAndEnabled).ToList();
            change();
            foreach (var b in behaviours) if (before.Contains(b) != b.isActiveAndEnabled) b.Send(before.Contains(b) ? "OnDisable" : "OnEnable");
            if (destroying) foreach (var b in behaviours) b.Send("OnDestroy");
            if (destroying && only == null) transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        internal override void Kill() { base.Kill(); gameObject.components.Remove(this); }
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled { get => on; set => gameObject.Change(() => on = value, false, this); }
        public bool isActiveAndEnabled => on && !destroyed && gameObject.activeInHierarchy;
        // Unity calls message methods whatever their access; so does this.
        internal void Send(string message)
        {
            var method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { method?.Invoke(this, null); } catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public void SetParent(Transform value, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            // Reparenting runs no Change, so moving under an inactive parent sends no OnDisable,
            // unlike Unity.
            parent = value;
            value?.children.Add(this);
        }
    }
    public class RectTransform : Transform { public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta; }
    public class Rigidbody : Component { }

    /// <summary>The host's frame driver, in place of Unity's player loop.</summary>
    public static class EngineLoop
    {
        public static void Frame(float seconds, params KeyCode[] keys)
        {
            Time.frameCount++; Time.unscaledTime += seconds; Input.down = new HashSet<KeyCode>(keys);
            Photon.Pun.PhotonNetwork.Deliver();
            // Behaviours are updated in creation order, as far as they are still live when reached.
            foreach (var behaviour in Object.Live.OfType<MonoBehaviour>().ToList()) if (behaviour.isActiveAndEnabled) behaviour.Send("Update");
            Input.down.Clear();
        }
        /// <summary>Destroys every object and clears the engine's and the network's state, for a new scene.</summary>
        public static void Reset()
        {
            foreach (var item in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToList()) Object.Destroy(item);
            foreach (var item in Object.Live.ToList()) Object.Destroy(item);
            Photon.Pun.PhotonNetwork.Reset(); Time.frameCount = 0; Time.unscaledTime = 0; Input.down.Clear();
        }
    }

    public static class Time { public static int frameCount { get; internal set; } public static float unscaledTime { get; internal set; } }
    /// <summary>
    /// Only these keys exist, and their numbers differ from Unity's (there Return is 13), so
    /// parsing any other KeyCode name throws.
    /// </summary>
    public enum KeyCode { None, Return, Escape, H, N, UpArrow, DownArrow, KeypadEnter }
    public static class Input
    {
        internal static HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public struct Vector2 { public float x, y; public Vector2(float x, float y) { this.x = x; this.y = y; } public static Vector2 zero => default; }
    public struct Vector3 { public float x, y, z; public static Vector3 zero => default; }
    public struct Vector4 { public float x, y, z, w; public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; } }
    /// <summary>
    /// Identity here is the all-zero default, while Unity's is (0, 0, 0, 1).
    /// </summary>
    public struct Quaternion { public static Quaternion identity => default; }
    public struct Rect { public float x, y, width, height; public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; } }
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
    }
    public struct Color32 { public byte r, g, b, a; public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; } }
    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float value) => Math.Abs(value);
        public static float Sqrt(float value) => (float)Math.Sqrt(value);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Clamp }
    public enum FilterMode { Bilinear }
    public enum SpriteMeshType { FullRect }
    public enum RenderMode { ScreenSpaceOverlay }
    public class Texture : Object { }
    // Nothing is rendered, so pixels and sprite geometry are taken and not kept.
    public class Texture2D : Texture
    {
        public TextureWrapMode wrapMode; public FilterMode filterMode;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }
        public void SetPixels32(Color32[] colors) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }
    public class Material : Object { public Texture mainTexture; }
    public class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) => new Sprite();
    }
    public class Canvas : Behaviour { public RenderMode renderMode; public int sortingOrder; }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white; public bool raycastTarget = true;
        /// <summary>
        /// Unity gives every Graphic a RectTransform. Here the cast throws unless the GameObject
        /// was created with typeof(RectTransform).
        /// </summary>
        public RectTransform rectTransform => (RectTransform)transform;
    }
    public class Image : Graphic { public enum Type { Simple, Sliced } public Sprite sprite; public Type type; }
    public class CanvasScaler : MonoBehaviour { public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize } public ScaleMode uiScaleMode; public Vector2 referenceResolution; public float matchWidthOrHeight; }
    // A selected input field has focus, as selecting one activates it in Unity.
    public class InputField : MonoBehaviour { public bool isFocused => EventSystems.EventSystem.current != null && EventSystems.EventSystem.current.currentSelectedGameObject == gameObject; }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// Only the field is set here, while Unity also sends deselect and select events to the old
        /// and new objects.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        void Awake() => current = this;
        void OnDestroy() { if (current == this) current = null; }
    }
}
