// Stand-in for the Unity engine's object model (UnityEngine, UnityEngine.UI, UnityEngine.Events,
// TMPro): plain objects, components and a frame loop driven by stubs/GameHost. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1, 1, 1);
        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Rect
    {
        public float width, height;
        public Rect(float width, float height) { this.width = width; this.height = height; }
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => Source.Next(minInclusive, maxExclusive);
    }

    public class Object
    {
        public string name;

        /// <summary>A deep copy of the object (or of the component's object), its children and their components.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // Unlike Unity's Instantiate, the copied behaviours never go through Awoken, so no
            // Awake runs and RunFrame never updates them. Fields are shallow MemberwiseClone
            // copies, and worldPositionStays is ignored.
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            GameObject clone = source.Copy(parent);
            clone.name += "(Clone)";
            return original is Component component ? (T)(Object)clone.m_components[source.m_components.IndexOf(component)] : (T)(Object)clone;
        }

        public static GameObject Instantiate(GameObject original, Transform parent) => Instantiate(original, parent, false);

        public static void Destroy(Object obj)
        {
            // This acts at once, where Unity waits for the end of the frame. A component passed in
            // detaches its whole GameObject and ends every behaviour under it, where Unity removes
            // only that component.
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            go?.transform.SetParent(null, false);
            foreach (MonoBehaviour behaviour in go?.GetComponentsInChildren<MonoBehaviour>(true) ?? new MonoBehaviour[0])
                behaviour.Destroyed();
        }
    }

    public class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();
        private bool m_active = true;
        public Transform transform { get; private set; }
        public bool activeSelf => m_active;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform);
            transform = (Transform)AddComponent(transformType);
            foreach (Type type in components.Where(t => t != transformType))
                AddComponent(type);
        }

        /// <summary>
        /// Only sets the flag: unlike Unity, no OnEnable or OnDisable runs, and behaviours of an
        /// inactive object still get Update and their timers.
        /// </summary>
        public void SetActive(bool value) => m_active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds the component; a MonoBehaviour joins the frame loop and its Awake runs.</summary>
        public Component AddComponent(Type type)
        {
            // Awake runs here even on an inactive object, and Start is never called, unlike Unity.
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            m_components.Add(component);
            (component as MonoBehaviour)?.Awoken();
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T GetComponentInParent<T>() =>
            GetComponent<T>() is T found && found != null ? found : transform.parent != null ? transform.parent.gameObject.GetComponentInParent<T>() : default;

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !m_active)
                return new T[0];
            return m_components.OfType<T>()
                .Concat(transform.m_children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        internal GameObject Copy(Transform parent)
        {
            GameObject copy = (GameObject)MemberwiseClone();
            copy.m_components = m_components.Select(c => c.CopyTo(copy)).ToList();
            copy.transform = (Transform)copy.m_components[0];
            copy.transform.m_children = new List<Transform>();
            copy.transform.m_parent = null;
            copy.transform.SetParent(parent, false);
            foreach (Transform child in transform.m_children)
                child.gameObject.Copy(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal Component CopyTo(GameObject owner)
        {
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            copy.OnCopied();
            return copy;
        }

        protected virtual void OnCopied() { }
    }

    public class Transform : Component
    {
        internal List<Transform> m_children = new List<Transform>();
        internal Transform m_parent;
        public Transform parent => m_parent;
        public Vector3 position;
        public Vector3 localScale = Vector3.one;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
        }

        /// <summary>
        /// Matches a direct child's name only; Unity's Find also follows a slash-separated path.
        /// </summary>
        public Transform Find(string childName) => m_children.FirstOrDefault(c => c.gameObject.name == childName);

        public void SetAsLastSibling()
        {
            m_parent.m_children.Remove(this);
            m_parent.m_children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
        public Rect rect => new Rect(sizeDelta.x, sizeDelta.y);
    }

    public class Behaviour : Component { }

    public class Canvas : Behaviour { }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    public class Sprite : Object { }

    /// <summary>
    /// Live behaviours get Update every frame and their InvokeRepeating timers from the host's loop
    /// (RunFrame), OnDestroy when destroyed or at quit (DestroyAll).
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        private static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        internal static double Now => Clock.Elapsed.TotalSeconds;

        private readonly Dictionary<string, (double next, float interval)> m_timers = new Dictionary<string, (double, float)>();

        /// <summary>
        /// A second call for the same method replaces its timer, where Unity would run both.
        /// </summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate) => m_timers[methodName] = (Now + time, repeatRate);
        public void CancelInvoke(string methodName) => m_timers.Remove(methodName);

        internal void Awoken()
        {
            Live.Add(this);
            Call("Awake");
        }

        internal void Destroyed()
        {
            if (Live.Remove(this))
                Call("OnDestroy");
        }

        private void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

        public static void RunFrame()
        {
            foreach (MonoBehaviour behaviour in Live.ToList())
            {
                behaviour.Call("Update");
                foreach (KeyValuePair<string, (double next, float interval)> timer in behaviour.m_timers.ToList())
                {
                    if (timer.Value.next > Now)
                        continue;
                    behaviour.m_timers[timer.Key] = (timer.Value.next + timer.Value.interval, timer.Value.interval);
                    behaviour.Call(timer.Key);
                }
            }
        }

        /// <summary>Destroys every live behaviour; returns how many timers they left running.</summary>
        public static int DestroyAll()
        {
            List<MonoBehaviour> live = Live.ToList();
            live.ForEach(b => b.Destroyed());
            return live.Sum(b => b.m_timers.Count);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private List<UnityAction> m_listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_listeners.Add(call);
        public void RemoveAllListeners() => m_listeners.Clear();
        public void Invoke() { foreach (UnityAction call in m_listeners.ToList()) call(); }
        /// <summary>
        /// Copies runtime listeners too; Unity's Instantiate carries over only persistent
        /// listeners.
        /// </summary>
        internal UnityEvent Copy() => new UnityEvent { m_listeners = new List<UnityAction>(m_listeners) };
    }
}

namespace UnityEngine.UI
{
    public class Button : Behaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent { }

        public bool interactable = true;
        public Events.UnityEvent onClick = new ButtonClickedEvent();

        protected override void OnCopied() => onClick = onClick.Copy();
    }

    public class Text : Behaviour
    {
        public string text;
    }

    public class Image : Behaviour
    {
        public Sprite sprite;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Behaviour
    {
        public string text;
    }
}
