// Stand-in for the Unity engine's object model (not Unity): objects, GameObjects with components and a
// parent/child hierarchy, MonoBehaviour messages and coroutines, Time and Input, driven one frame at a time
// by the host through EngineLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool m_destroyed;

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object value) => Alive(value);
        private static bool Alive(Object value) => !(value is null) && !value.m_destroyed;

        internal Object ShallowCopy() => (Object)MemberwiseClone();

        public static void Destroy(Object value, float delay = 0f) => EngineLoop.Schedule(value, Time.time + delay);

        /// <summary>
        /// Only components are gathered, so asking for GameObject gives an empty array, unlike
        /// Unity, which returns the active GameObjects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            EngineLoop.Objects.Where(go => go.activeInHierarchy).SelectMany(go => go.m_components).OfType<T>().ToArray();

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // The rotation argument is ignored here; Unity applies it to the copy.
            T copy = Instantiate(original, null, false);
            (copy as GameObject ?? (copy as Component).gameObject).transform.position = position;
            return copy;
        }

        /// <summary>
        /// Copies the object with its children and components. References between the copied
        /// objects are pointed at the copies, and each copied behaviour is woken.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
            GameObject copy = Copy(source, copies);
            // Only fields that hold an object directly are repointed, so lists and arrays keep
            // pointing at the originals. Every field is copied, where Unity remaps references
            // inside those collections and copies only serialized fields.
            foreach (Object value in copies.Values.Where(value => value is Component))
                for (Type type = value.GetType(); type != typeof(Object); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(value) is Object target && copies.TryGetValue(target, out Object mapped))
                            field.SetValue(value, mapped);
            copy.transform.SetParent(parent, worldPositionStays);
            // Awake reaches every copied behaviour even when the copy is inactive; Unity wakes
            // only active ones and waits for the rest to be activated.
            foreach (MonoBehaviour behaviour in copies.Values.OfType<MonoBehaviour>())
                EngineLoop.Wake(behaviour);
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
        }

        private static GameObject Copy(GameObject source, Dictionary<Object, Object> copies)
        {
            GameObject copy = (GameObject)source.ShallowCopy();
            copies[source] = copy;
            copy.m_components = new List<Component>();
            foreach (Component component in source.m_components)
            {
                Component part = (Component)component.ShallowCopy();
                part.gameObject = copy;
                copies[component] = part;
                copy.m_components.Add(part);
                if (component == source.transform) copy.transform = (Transform)part;
            }
            copy.transform.m_parent = null;
            copy.transform.m_children = new List<Transform>();
            EngineLoop.Objects.Add(copy);
            foreach (Transform child in source.transform.m_children)
                Copy(child.gameObject, copies).transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        public Transform transform { get; internal set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.gameObject = this;
            m_components.Add(transform);
            EngineLoop.Objects.Add(this);
            foreach (Type type in components)
                if (type != typeof(RectTransform)) AddComponent(type);
        }

        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.m_parent == null || transform.m_parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here: no OnEnable or OnDisable is sent, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => m_active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            m_components.Add(component);
            if (component is MonoBehaviour behaviour) EngineLoop.Wake(behaviour);
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject gameObject, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            found.AddRange(gameObject.m_components.OfType<T>());
            foreach (Transform child in gameObject.transform.m_children) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current != null; current = current.m_parent)
                if (current.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        public Vector3 position;
        public Vector3 localScale = Vector3.one;
        public Vector3 localEulerAngles;
        public Quaternion localRotation = Quaternion.identity;

        /// <summary>
        /// worldPositionStays is ignored and position does not follow the parent, unlike Unity,
        /// where world position comes through the hierarchy.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { m_owner = this, m_routine = routine };
            EngineLoop.Coroutines.Add(coroutine);
            EngineLoop.Resume(coroutine);
            return coroutine;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent here, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal float m_resumeAt;
        internal bool m_realtime;
    }

    public class YieldInstruction
    {
        internal float m_seconds;
        internal bool m_realtime;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        public WaitForSeconds(float seconds) => m_seconds = seconds;
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        public WaitForSecondsRealtime(float seconds) { m_seconds = seconds; m_realtime = true; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, BackQuote,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    /// <summary>
    /// The host's side of the engine: it presses keys and runs frames. A frame advances Time, runs
    /// Start and Update on active behaviours, resumes due coroutines and destroys what is due.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<(Object Target, float At)> Doomed = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>The key is down during the next frame only.</summary>
        public static void Press(KeyCode key) => Input.Pressed.Add(key);

        public static void Step(float deltaTime)
        {
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Input.Down.UnionWith(Input.Pressed);
            Input.Pressed.Clear();
            foreach (MonoBehaviour behaviour in Objects.ToArray().SelectMany(go => go.m_components.OfType<MonoBehaviour>().ToArray()))
            {
                if (!behaviour || !behaviour.enabled || !behaviour.gameObject.activeInHierarchy) continue;
                if (!behaviour.m_started)
                {
                    behaviour.m_started = true;
                    Send(behaviour, "Start");
                }
                Send(behaviour, "Update");
            }
            foreach (Coroutine coroutine in Coroutines.ToArray())
                if ((coroutine.m_realtime ? Time.unscaledTime : Time.time) >= coroutine.m_resumeAt)
                    Resume(coroutine);
            Input.Down.Clear();
            foreach ((Object Target, float At) entry in Doomed.ToArray())
                if (entry.At <= Time.time && Doomed.Remove(entry)) Kill(entry.Target);
        }

        /// <summary>Destroys every object at once, as when the game quits.</summary>
        public static void Clear()
        {
            foreach (GameObject gameObject in Objects.ToArray()) Kill(gameObject);
            Coroutines.Clear();
            Doomed.Clear();
            Input.Pressed.Clear();
        }

        internal static void Schedule(Object target, float at)
        {
            if (target) Doomed.Add((target, at));
        }

        internal static void Wake(MonoBehaviour behaviour) => Send(behaviour, "Awake");

        internal static void Resume(Coroutine coroutine)
        {
            // Deactivating the owner's GameObject leaves the routine running, and only destroying
            // the owner ends it; Unity also stops coroutines on deactivation.
            if (!coroutine.m_owner || !coroutine.m_routine.MoveNext())
            {
                Coroutines.Remove(coroutine);
                return;
            }
            YieldInstruction wait = coroutine.m_routine.Current as YieldInstruction;
            coroutine.m_realtime = wait != null && wait.m_realtime;
            // A yield of null, or of anything that is not a wait, can resume within the same Step
            // if the routine last ran before the coroutine pass; Unity waits for the next frame. A
            // yielded coroutine is not waited for.
            coroutine.m_resumeAt = (coroutine.m_realtime ? Time.unscaledTime : Time.time) + (wait?.m_seconds ?? 0f);
        }

        private static void Send(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type current = type; method == null && current != typeof(MonoBehaviour); current = current.BaseType)
                    method = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            try { method?.Invoke(behaviour, null); }
            catch (TargetInvocationException ex) { System.Console.WriteLine("Exception in " + type.Name + "." + message + ": " + ex.InnerException); }
        }

        private static void Kill(Object target)
        {
            if (!target) return;
            if (target is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.m_children.ToArray()) Kill(child.gameObject);
                foreach (Component component in gameObject.m_components.ToArray()) Kill(component);
                gameObject.transform.SetParent(null);
                Objects.Remove(gameObject);
            }
            else if (target is Component component)
            {
                component.gameObject.m_components.Remove(component);
                if (component is MonoBehaviour behaviour) Send(behaviour, "OnDestroy");
            }
            target.m_destroyed = true;
        }
    }
}
