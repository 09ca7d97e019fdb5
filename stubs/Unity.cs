// Stand-in for the Unity engine: objects, the hierarchy, components, behaviours and frames,
// UnityEvent, the UI button, scenes, Addressables and TextMeshPro. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// The name is never changed on a copy, while Unity's Instantiate appends "(Clone)" to the name
    /// of the copied root.
    /// </summary>
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        // As in Unity, a destroyed object compares equal to null.
        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Copies the object with its children and components; references into the original point at the copies.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = CloneTree(original, map);
            foreach (var component in map.Values.OfType<Component>())
                if (!(component is Transform))
                    foreach (var field in Fields(component.GetType())) field.SetValue(component, Remap(field, field.GetValue(component), map));
            copy.transform.SetParent(parent, false);
            return copy;
        }

        static GameObject CloneTree(GameObject original, Dictionary<object, object> map)
        {
            var copy = new GameObject(original.name, (Transform)Activator.CreateInstance(original.transform.GetType())) { activeSelf = original.activeSelf };
            copy.transform.localScale = original.transform.localScale;
            map[original] = copy;
            map[original.transform] = copy.transform;
            foreach (var component in original.components.Where(c => !(c is Transform)))
            {
                // MemberwiseClone copies every field, private ones included, whereas Unity's
                // Instantiate carries over only the fields it serializes, which are public or
                // marked SerializeField.
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                if (clone is MonoBehaviour behaviour) behaviour.awoken = behaviour.started = false;
                copy.components.Add(clone);
                map[component] = clone;
            }
            foreach (var child in original.transform.children)
                CloneTree(child.gameObject, map).transform.Attach(copy.transform);
            return copy;
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (; type != null && type != typeof(MonoBehaviour) && type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return field;
        }

        // Serialized data is copied deeply; non-serialized fields (run-time listeners) are not copied.
        static object Remap(FieldInfo field, object value, Dictionary<object, object> map)
        {
            if (field != null && field.IsDefined(typeof(NonSerializedAttribute), false)) return null;
            if (value == null || value is string || value is Delegate || value.GetType().IsPrimitive || value.GetType().IsEnum) return value;
            if (value is Object o) return map.TryGetValue(o, out var copy) ? copy : o;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(null, array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) copy.Add(Remap(null, item, map));
                return copy;
            }
            // A struct arrives boxed as a copy already; a plain class is copied member by member.
            var result = value.GetType().IsValueType ? value : typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
            foreach (var member in Fields(value.GetType())) member.SetValue(result, Remap(member, member.GetValue(result), map));
            return result;
        }

        /// <summary>
        /// Neither OnDisable nor OnDestroy is sent here, both of which Unity sends to the destroyed
        /// behaviours.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj is GameObject go)
            {
                go.transform.Attach(null);
                foreach (var t in go.GetComponentsInChildren<Transform>(true))
                    foreach (var c in t.gameObject.components) c.destroyed = c.gameObject.destroyed = true;
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                component.destroyed = true;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf = true;
        internal bool asset; // a prefab asset: its behaviours never wake

        public GameObject(string name, params Type[] components)
            : this(name, components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform())
        {
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        internal GameObject(string name, Transform transform)
        {
            this.name = name;
            this.transform = transform;
            transform.gameObject = this;
            components.Add(transform);
        }

        public Transform transform { get; }
        public bool activeInHierarchy => activeSelf && (ReferenceEquals(transform.parent, null) || transform.parent.gameObject.activeInHierarchy);
        internal bool IsAsset => asset || !ReferenceEquals(transform.parent, null) && transform.parent.gameObject.IsAsset;

        /// <summary>
        /// Activation sends only Awake; OnEnable and OnDisable, which Unity sends on activation
        /// changes, are never called.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            PlayerLoop.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            PlayerLoop.Wake(this);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localScale = Vector3.one;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => ReferenceEquals(parent, null) ? 0 : parent.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (ReferenceEquals(parent, null)) return;
            parent.children.Remove(this);
            parent.children.Insert(Math.Clamp(index, 0, parent.children.Count), this);
        }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; !ReferenceEquals(t, null); t = t.parent)
                if (ReferenceEquals(t, other)) return true;
            return false;
        }

        /// <summary>
        /// worldPositionStays is ignored and localScale is left as it is, while Unity, when it is
        /// true, adjusts the local values to keep the world ones.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Attach(newParent);
            PlayerLoop.Wake(gameObject);
        }

        internal void Attach(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class RectTransform : Transform { }

    public struct Vector3
    {
        public float x, y, z;
        public static Vector3 one => new Vector3 { x = 1, y = 1, z = 1 };
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken, started;
    }

    /// <summary>The engine's frames: Awake when a behaviour goes live, Start on its first frame, then Update each frame.</summary>
    public static class PlayerLoop
    {
        static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        internal static void Wake(GameObject go)
        {
            if (go.IsAsset || !go.activeInHierarchy) return;
            foreach (var behaviour in go.GetComponentsInChildren<MonoBehaviour>(false))
            {
                if (behaviour.awoken || behaviour.destroyed) continue;
                behaviour.awoken = true;
                live.Add(behaviour);
                Call(behaviour, "Awake");
            }
        }

        public static void RunFrame()
        {
            live.RemoveAll(b => b.destroyed);
            foreach (var behaviour in live.ToArray())
            {
                if (behaviour.destroyed || !behaviour.gameObject.activeInHierarchy) continue;
                if (!behaviour.started) { behaviour.started = true; Call(behaviour, "Start"); }
                Call(behaviour, "Update");
            }
        }

        internal static void Quit()
        {
            foreach (var behaviour in live.ToArray())
                if (!behaviour.destroyed) Call(behaviour, "OnApplicationQuit");
        }

        static void Call(MonoBehaviour behaviour, string message)
        {
            var method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            try { method?.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  :     Unity] " + e.InnerException); }
        }
    }

    public static class Application
    {
        /// <summary>Set by the host: the game's data folder.</summary>
        public static string dataPath { get; set; }
        /// <summary>
        /// Only OnApplicationQuit is sent, and RunFrame keeps running behaviours afterwards,
        /// whereas a Unity player stops.
        /// </summary>
        public static void Quit() => PlayerLoop.Quit();
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        public static UnityAction<Scene, Scene> activeSceneChanged;
        static Scene active;

        /// <summary>
        /// The scene switch and activeSceneChanged happen within this call, while Unity completes
        /// LoadScene on the next frame and destroys the old scene's objects.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            var previous = active;
            active = new Scene { name = sceneName };
            activeSceneChanged?.Invoke(previous, active);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    /// <summary>A call saved with the object: target, method name and its argument.</summary>
    public class PersistentCall
    {
        public Object target;
        public string methodName;
        public object argument;
        public UnityEventCallState callState = UnityEventCallState.RuntimeOnly;
    }

    public class UnityEvent
    {
        public List<PersistentCall> persistentCalls = new List<PersistentCall>();
        [NonSerialized] UnityAction runtimeCalls;

        public void AddListener(UnityAction call) => runtimeCalls += call;
        public void RemoveAllListeners() => runtimeCalls = null;
        public int GetPersistentEventCount() => persistentCalls.Count;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => persistentCalls[index].callState = state;

        public void Invoke()
        {
            foreach (var call in persistentCalls.ToArray())
                if (call.callState != UnityEventCallState.Off && call.target != null)
                    call.target.GetType().GetMethod(call.methodName).Invoke(call.target, call.argument == null ? null : new[] { call.argument });
            runtimeCalls?.Invoke();
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
}

namespace UnityEngine.AddressableAssets
{
    public struct AsyncOperationHandle<T>
    {
        internal T result;
        public T WaitForCompletion() => result;
    }

    public static class Addressables
    {
        /// <summary>The game's assets by key, filled in by the game.</summary>
        public static readonly Dictionary<string, Object> Catalog = new Dictionary<string, Object>();

        /// <summary>
        /// A missing key or an asset of another type gives a null result here, whereas Addressables
        /// fails the operation with an InvalidKeyException.
        /// </summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
            => new AsyncOperationHandle<T> { result = Catalog.TryGetValue((string)key, out var asset) ? asset as T : null };
    }
}

namespace TMPro
{
    /// <summary>
    /// An empty body: none of TextMeshPro's text members exist in this stub.
    /// </summary>
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour { }
}
