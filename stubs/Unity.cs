// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.Events and
// UnityEngine.EventSystems), which can't run here. It keeps object lifetime, components,
// transforms and a frame step as Unity has them, so the plug-in's code runs for real; nothing is
// drawn, and UI layout does nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int lastId;
        private readonly int id = ++lastId;
        private bool destroyed;

        public Object() => Live.Add(this);

        public string name { get; set; } = "";
        public int GetInstanceID() => id;

        // A destroyed object compares equal to null and is false, as in Unity.
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        // Immediate: OnDestroy runs and the object is detached before this returns.
        public static void Destroy(Object o)
        {
            // Unity defers destruction until the end of the current frame; in this stub the object
            // is gone at once.
            if (IsNull(o)) return;
            o.destroyed = true;
            Live.Remove(o);
            o.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }

        // There is one scene and it is never unloaded.
        public static void DontDestroyOnLoad(Object target) { }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        // A RectTransform among the types replaces the Transform.
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            Attach(types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var t in types)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Awake runs at once on an active object, else when it becomes active.
        public Component AddComponent(Type type)
        {
            var c = Attach((Component)Activator.CreateInstance(type, true));
            if (activeInHierarchy) c.Send("Awake");
            return c;
        }

        private Component Attach(Component c)
        {
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            return c;
        }

        public void SetActive(bool value)
        {
            active = value;
            // Only Awake is sent when an object becomes active; Unity would also send OnEnable,
            // and OnDisable when it is deactivated.
            if (activeInHierarchy)
                foreach (var c in Below<Component>(false)) c.Send("Awake");
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => Below<T>(false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Below<T>(includeInactive).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => result.AddRange(Below<T>(includeInactive));

        // This object's components, then its children's, depth first.
        internal IEnumerable<T> Below<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return Enumerable.Empty<T>();
            return components.OfType<T>().Concat(transform.children.SelectMany(t => t.gameObject.Below<T>(includeInactive))).ToList();
        }

        internal override void OnDestroyed()
        {
            transform.SetParent(null, false);
            foreach (var child in transform.children.ToList()) Destroy(child.gameObject);
            foreach (var c in components.ToList()) Destroy(c);
        }
    }

    public class Component : Object
    {
        private bool awoken;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.GetComponent<T>() is T found) return found;
            return default;
        }

        // Runs a private engine message such as Awake or LateUpdate when the type declares it.
        internal void Send(string message)
        {
            if (message == "Awake")
            {
                if (awoken) return;
                awoken = true;
            }
            for (var t = GetType(); t != typeof(Component); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                m.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }

        internal override void OnDestroyed()
        {
            if (awoken) Send("OnDestroy");
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    // The host's frame: advances unscaled time, runs Start once, then LateUpdate on every active
    // behaviour.
    public static class Frame
    {
        public static void Step(float seconds = 1f / 60f)
        {
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            // Update is never sent here, whereas Unity's frame sends it to every active behaviour
            // before LateUpdate.
            var due = Object.Live.OfType<MonoBehaviour>().Where(b => b.enabled && b.gameObject.activeInHierarchy).ToList();
            foreach (var b in due.Where(b => !b.started))
            {
                b.started = true;
                b.Send("Start");
            }
            foreach (var b in due)
                if (b) b.Send("LateUpdate");
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed in this stub; Unity reports the actual screen or window resolution.
        /// </summary>
        public const int width = 1920, height = 1080;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public virtual Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 position => TransformPoint(Vector3.zero);

        // Local values are kept, as with worldPositionStays false.
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var local = localPosition + Vector3.Scale(localScale, point);
            return parent == null ? local : parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var d = (parent == null ? point : parent.InverseTransformPoint(point)) - localPosition;
            return new Vector3(d.x / localScale.x, d.y / localScale.y, d.z / localScale.z);
        }
    }

    // Placed from its parent's rect; a root with a Canvas covers the screen, as an overlay
    // canvas does.
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        private bool IsScreen => parent == null && GetComponent<Canvas>() != null;

        public Rect rect
        {
            get
            {
                var parentSize = parent is RectTransform p ? p.rect.size : Vector2.zero;
                var size = IsScreen ? new Vector2(Screen.width, Screen.height) : Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (IsScreen) return new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                if (!(parent is RectTransform p)) return anchoredPosition;
                var r = p.rect;
                var anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return new Vector2(r.xMin + r.width * anchor.x, r.yMin + r.height * anchor.y) + anchoredPosition;
            }
            set => anchoredPosition += (Vector2)(value - localPosition);
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var max = offsetMax;
                sizeDelta = max - value;
                anchoredPosition = value + Vector2.Scale(sizeDelta, pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var min = offsetMin;
                sizeDelta = value - min;
                anchoredPosition = min + Vector2.Scale(sizeDelta, pivot);
            }
        }

        // Bottom left, top left, top right, bottom right.
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector2(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector2(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector2(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector2(r.xMax, r.yMin));
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public Camera worldCamera;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true;
    }

    // An orthographic camera looking down the z axis.
    public sealed class Camera : Behaviour
    {
        public float orthographicSize = 5f;

        /// <summary>
        /// This takes the first enabled camera on an active object, whereas Unity's Camera.main
        /// looks for the camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.Live.OfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy);

        public Vector3 WorldToViewportPoint(Vector3 point)
        {
            var d = point - transform.position;
            var height = orthographicSize * 2f;
            return new Vector3(d.x / (height * Screen.width / Screen.height) + 0.5f, d.y / height + 0.5f, d.z);
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return worldPoint;
            var v = cam.WorldToViewportPoint(worldPoint);
            return new Vector2(v.x * Screen.width, v.y * Screen.height);
        }

        // For overlay canvases, whose world space is screen space (cam is null).
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // cam is ignored and the result is always true; Unity uses a given camera to project
            // the point and can return false.
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public sealed class Texture2D : Object
    {
        public readonly int width, height;
        private Color[] pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public void SetPixels(Color[] colors) => pixels = colors;
        /// <summary>
        /// Apply does nothing here, whereas Unity uploads the pixels to the graphics card.
        /// </summary>
        public void Apply() { }
    }

    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new Sprite { texture = texture, rect = rect, border = border };
    }

    public enum TextAnchor { UpperLeft, MiddleLeft }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public static class Mathf
    {
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Round(float v) => (float)Math.Round(v, MidpointRounding.ToEven);
        public static int RoundToInt(float v) => (int)Round(v);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Abs(float v) => Math.Abs(v);
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static float Exp(float v) => (float)Math.Exp(v);
        public static float MoveTowards(float current, float target, float maxDelta)
            => Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public override string ToString() => $"({x + 0f:0.0}, {y + 0f:0.0})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(x + width * 0.5f, y + height * 0.5f);
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 min => center - size * 0.5f;
        public Vector3 max => center + size * 0.5f;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private UnityAction listeners;
        public void AddListener(UnityAction call) => listeners += call;
        public void Invoke() => listeners?.Invoke();
    }

    public class UnityEvent<T0>
    {
        private UnityAction<T0> listeners;
        public void AddListener(UnityAction<T0> call) => listeners += call;
        public void Invoke(T0 arg0) => listeners?.Invoke(arg0);
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public sealed class EventSystem : UIBehaviour
    {
        // The newest one; a destroyed one compares equal to null.
        public static EventSystem current { get; private set; }
        private void Awake() => current = this;
    }

    public sealed class StandaloneInputModule : UIBehaviour { }

    public sealed class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        /// <summary>
        /// This stub builds the event without an EventSystem, whereas Unity's constructor takes
        /// one.
        /// </summary>
        public InputButton button;
    }

    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public sealed class Image : Graphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite;
        public Type type;
    }

    public sealed class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }

    public sealed class GraphicRaycaster : UIBehaviour { }

    public sealed class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, PreferredSize }
        public FitMode horizontalFit, verticalFit;
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// The body is empty, so no layout is computed; Unity rebuilds the layout of this rect and
        /// its children at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : UIBehaviour
    {
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment;
        public float spacing;
        public bool childControlWidth, childControlHeight, childForceExpandWidth = true, childForceExpandHeight = true;
    }

    public sealed class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public sealed class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public sealed class LayoutElement : UIBehaviour
    {
        public float minWidth = -1f, preferredWidth = -1f, flexibleWidth = -1f, minHeight = -1f, preferredHeight = -1f, flexibleHeight = -1f;
    }

    // Listeners run when the value changes.
    public sealed class Toggle : UIBehaviour
    {
        private bool on;
        public readonly UnityEvent<bool> onValueChanged = new UnityEvent<bool>();
        public bool isOn
        {
            get => on;
            set { if (on == value) return; on = value; onValueChanged.Invoke(value); }
        }
    }

    public sealed class Slider : UIBehaviour
    {
        private float current;
        public float minValue, maxValue = 1f;
        public readonly UnityEvent<float> onValueChanged = new UnityEvent<float>();
        public float value
        {
            get => current;
            set
            {
                value = Mathf.Clamp(value, minValue, maxValue);
                if (current == value) return;
                current = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public sealed class Button : UIBehaviour, IPointerClickHandler
    {
        public readonly UnityEvent onClick = new UnityEvent();
        public void OnPointerClick(PointerEventData eventData)
        {
            // Only the mouse button is checked here; Unity's Button also ignores the click while
            // it is inactive or not interactable.
            if (eventData.button == PointerEventData.InputButton.Left) onClick.Invoke();
        }
    }
}
