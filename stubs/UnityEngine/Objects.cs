// Stand-in for the Unity engine (UnityEngine.dll): objects, the hierarchy, components, Instantiate/Destroy and a frame
// loop that the host drives. Only the members that WardrobePortal and its host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool m_destroyed;

        public virtual string name { get; set; } = "";

        // Unity's null: a destroyed object compares equal to null.
        internal static bool Alive(Object o) => (object)o != null && !o.m_destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        /// <summary>
        /// Destroy here removes the object at once, just like DestroyImmediate, whereas Unity waits
        /// until the end of the current frame.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);

        public static void DestroyImmediate(Object o)
        {
            if (!Alive(o)) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray()) DestroyImmediate(child.gameObject);
                foreach (Component c in go.m_components.Skip(1).Reverse().ToArray()) DestroyImmediate(c);
                go.transform.SetParent(null, false);
                go.transform.m_destroyed = true;
            }
            else if (o is Component c && !(c is Transform))
            {
                c.gameObject.m_components.Remove(c);
                if (c is MonoBehaviour b)
                {
                    Engine.Live.Remove(b);
                    if (b.m_awake) b.Send("OnDestroy");
                }
            }
            o.m_destroyed = true;
        }

        public static T Instantiate<T>(T original, Transform parent = null) where T : Object =>
            Instantiate(original, Vector3.zero, Quaternion.identity, parent, false);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object =>
            Instantiate(original, position, rotation, parent, true);

        // A deep copy of a GameObject's hierarchy: every component is made anew with its public (serialized) fields copied,
        // and references into the copied hierarchy point at the copy. Awake runs once the copy stands where it belongs.
        private static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent, bool placed) where T : Object
        {
            // Only a GameObject or a Component can be copied here, and any other Object fails this
            // cast, whereas Unity's Instantiate also copies assets such as a ScriptableObject.
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy;
            GameObject.Quiet = true;
            try
            {
                copy = Copy(source, map);
                copy.name = source.name + "(Clone)";
                foreach (Component c in map.Values.OfType<Component>())
                    foreach (FieldInfo f in Serialized(c.GetType()))
                        f.SetValue(c, Remap(f.GetValue(c), map));
                copy.transform.SetParent(parent, false);
                if (placed)
                {
                    copy.transform.position = position;
                    copy.transform.rotation = rotation;
                }
            }
            finally { GameObject.Quiet = false; }
            copy.Wake();
            return (T)map[original];
        }

        private static GameObject Copy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, m_active = source.m_active };
            map[source] = copy;
            Transform from = source.transform, to = copy.transform;
            map[from] = to;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            foreach (Component c in source.m_components.Skip(1))
            {
                var made = (Component)Activator.CreateInstance(c.GetType());
                // Values are taken over as they stand, so a list, a dictionary or a plain object
                // held in a field is shared by the original and the copy. Unity's serializer gives
                // the copy its own lists and serializable objects, and it leaves fields of types
                // it cannot serialize at their initial value.
                foreach (FieldInfo f in Serialized(c.GetType())) f.SetValue(made, f.GetValue(c));
                if (made is MonoBehaviour b) b.m_awake = false;
                copy.Attach(made);
                map[c] = made;
            }
            foreach (Transform child in from.m_children) Copy(child.gameObject, map).transform.SetParent(to, false);
            return copy;
        }

        // The fields that a copy takes over: public ones, and every field of the engine's own component types.
        private static IEnumerable<FieldInfo> Serialized(Type type)
        {
            // A private field marked SerializeField is left out here, though Unity copies it. A
            // public field of a type that Unity does not serialize is taken over here, though
            // Unity skips it.
            for (Type t = type; t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || t.Assembly == typeof(Object).Assembly) && !f.IsInitOnly) yield return f;
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (!(value is Object[] array) || !array.Any(e => e != null && map.ContainsKey(e))) return value;
            Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
            for (int i = 0; i < array.Length; i++) copy.SetValue(Remap(array[i], map), i);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        // Set while Instantiate builds a copy, which wakes only once it is whole.
        internal static bool Quiet;
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        public int layer;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)m_components[0];
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            m_active = value;
            Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            Attach(c);
            Wake();
            return c;
        }

        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour b) Engine.Live.Add(b);
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            includeInactive || activeInHierarchy
                ? GetComponents<T>().Concat(transform.m_children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray()
                : new T[0];

        // Awake, once, for each script of the hierarchy once it is active in it.
        internal void Wake()
        {
            if (Quiet || !activeInHierarchy) return;
            foreach (MonoBehaviour b in GetComponents<MonoBehaviour>())
                if (!b.m_awake && Alive(b))
                {
                    b.m_awake = true;
                    b.Send("Awake");
                }
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.Wake();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component, IEnumerable
    {
        private Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => m_parent;
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 at = position;
            Quaternion turn = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = at;
                rotation = turn;
            }
            gameObject.Wake();
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
                if ((t = t.m_children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, point);
            return m_parent == null ? p : m_parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = Quaternion.Inverse(localRotation) * ((m_parent == null ? point : m_parent.InverseTransformPoint(point)) - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }

        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool m_awake;

        // Calls the script's own Awake, Update or OnDestroy, if it has one; an exception is logged and the game runs on.
        internal void Send(string message)
        {
            // Only Awake, Update and OnDestroy are ever sent here, so OnEnable, Start, OnDisable,
            // LateUpdate and Unity's other messages never run. A message method that takes
            // parameters is not found.
            if (!Messages.TryGetValue((GetType(), message), out MethodInfo method))
                for (Type t = GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    Messages[(GetType(), message)] = method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        /// <summary>
        /// AddComponent here does not add the type this attribute names, whereas Unity adds
        /// required components on its own.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    // The player loop, driven by the host: each frame advances the time and updates every active, enabled script.
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (MonoBehaviour b in Live.ToArray())
                if (Object.Alive(b) && b.m_awake && b.isActiveAndEnabled) b.Send("Update");
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("[Warning: Unity Log] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error  : Unity Log] " + message);
    }

    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "", "", "", "Water", "UI", "", "", "", "character", "piece" };
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        public static string LayerToName(int layer) => layer < Names.Length ? Names[layer] : "";
    }
}
