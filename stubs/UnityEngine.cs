// Stand-in for the Unity engine's object model (UnityEngine): objects, game objects, components, transforms,
// MonoBehaviour messages and coroutines, Instantiate and Destroy, time. World.Step is this stand-in's own
// handle: the example and the tests step the game through it, as the engine's player loop would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private string _name = string.Empty;
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value; }

        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        /// <summary>Applied at the end of the current step, as the engine does.</summary>
        public static void Destroy(Object obj) { if (obj) World.PendingDestroy.Add(obj); }

        /// <summary>Queued for the end of the step at which t seconds have passed.</summary>
        public static void Destroy(Object obj, float t) { if (obj) World.TimedDestroy.Add((obj, Time.time + t)); }

        /// <summary>The live, not yet destroyed components of the type.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object => World.Live<T>();

        /// <summary>
        /// Unlike Unity, which names each copy after its original with "(Clone)" appended, this
        /// stub gives every copied object exactly its original's name (see CopyNodes), so code that
        /// looks objects up by name finds copies under the prefab's names.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, true);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            (copy as GameObject ?? (copy as Component)?.gameObject)?.transform.SetPositionAndRotation(position, rotation);
            return copy;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        /// <summary>Set on the root of a prefab: nothing under it is ticked.</summary>
        internal bool isPrefab;
        public int layer;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool IsLive => !destroyed && activeInHierarchy && !transform.root.gameObject.isPrefab;

        /// <summary>
        /// Unlike Unity, which runs Awake on first activation and sends OnEnable or OnDisable at
        /// once, this stub only flips the flag; a behaviour on a newly activated object is woken at
        /// the next World.Step.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            components.Add(component);
            World.Register(component);
            return component;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!node || (!includeInactive && !node.gameObject.activeInHierarchy)) return;
            found.AddRange(node.gameObject.GetComponents<T>());
            foreach (Transform child in node.children.ToArray()) Collect(child, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal void Attach(GameObject owner) => gameObject = owner;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here, whereas Unity's enabled is a property whose setter sends OnEnable
        /// and OnDisable; changing it in this stub only decides whether the next World.Step ticks
        /// the behaviour.
        /// </summary>
        public bool enabled = true;
    }

    public class Coroutine
    {
        internal IEnumerator routine;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started;
        [NonSerialized] internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>The first part runs at once, the rest a part per step.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { routine = routine };
            if (routine.MoveNext()) coroutines.Add(coroutine);
            return coroutine;
        }

        internal void Send(string message)
        {
            MethodInfo method = World.FindMessage(GetType(), message);
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException error) { Console.Error.WriteLine(GetType().Name + "." + message + ": " + error.InnerException); }
        }
    }

    public sealed class Transform : Component
    {
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform ? parentTransform.root : this;

        public Vector3 position
        {
            get => parentTransform ? parentTransform.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentTransform ? parentTransform.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentTransform ? parentTransform.rotation * localRotation : localRotation;
            set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }

        public Vector3 lossyScale => parentTransform ? Vector3.Scale(parentTransform.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentTransform ? parentTransform.TransformPoint(inParent) : inParent;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parentTransform ? parentTransform.InverseTransformPoint(point) : point;
            Vector3 local = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(Divide(local.x, localScale.x), Divide(local.y, localScale.y), Divide(local.z, localScale.z));
        }

        private static float Divide(float value, float scale) => Math.Abs(scale) < 1e-8f ? 0f : value / scale;

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
            Vector3 parentScale = newParent ? newParent.lossyScale : Vector3.one;
            localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
        }

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }

        /// <summary>Looks among the direct children only.</summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c && c.name == childName);

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform node = this; node; node = node.parentTransform)
                if (node == ancestor) return true;
            return false;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float fixedDeltaTime => 0.02f;
        /// <summary>
        /// In Unity deltaTime inside Update is the measured frame time, not fixedDeltaTime; here
        /// every step is exactly 0.02 s and fixedDeltaTime cannot be changed, so time-based code
        /// sees identical steps.
        /// </summary>
        public static float deltaTime => fixedDeltaTime;
    }

    /// <summary>
    /// The engine's player loop, reduced to what the mod needs: World.Step runs one fixed step of 0.02 s for every
    /// live behaviour (Awake once, Start before its first step, FixedUpdate, coroutines, Update) and then applies
    /// the destroys queued during the step.
    /// </summary>
    public static class World
    {
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal static readonly List<(Object target, float due)> TimedDestroy = new List<(Object, float)>();
        private static readonly List<Component> Components = new List<Component>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(Component component)
        {
            Components.Add(component);
            if (component is MonoBehaviour behaviour && behaviour.gameObject.IsLive) Wake(behaviour);
        }

        internal static T[] Live<T>() => Components.Where(c => !c.destroyed && c.gameObject.IsLive).OfType<T>().ToArray();

        internal static void Wake(MonoBehaviour behaviour)
        {
            if (behaviour.awoken) return;
            behaviour.awoken = true;
            behaviour.Send("Awake");
        }

        public static void Step()
        {
            Time.time += Time.fixedDeltaTime;
            MonoBehaviour[] live = Components.OfType<MonoBehaviour>().Where(b => !b.destroyed && b.enabled && b.gameObject.IsLive).ToArray();
            foreach (MonoBehaviour behaviour in live) Wake(behaviour);
            foreach (MonoBehaviour behaviour in live)
                if (!behaviour.started && !behaviour.destroyed) { behaviour.started = true; behaviour.Send("Start"); }
            foreach (MonoBehaviour behaviour in live)
                if (!behaviour.destroyed) behaviour.Send("FixedUpdate");
            foreach (MonoBehaviour behaviour in live)
                foreach (Coroutine coroutine in behaviour.coroutines.ToArray())
                    if (!coroutine.routine.MoveNext()) behaviour.coroutines.Remove(coroutine);
            foreach (MonoBehaviour behaviour in live)
                if (!behaviour.destroyed) behaviour.Send("Update");
            ApplyDestroys();
        }

        /// <summary>Steps the world for the given number of seconds.</summary>
        public static void Run(float seconds)
        {
            for (float elapsed = 0f; elapsed < seconds - 1e-4f; elapsed += Time.fixedDeltaTime) Step();
        }

        /// <summary>Destroys every live object, so that a test starts on an empty stage.</summary>
        public static void Clear()
        {
            foreach (GameObject root in Components.Select(c => c.transform.root.gameObject).Where(g => !g.isPrefab).Distinct().ToArray())
                Object.Destroy(root);
            ApplyDestroys();
        }

        private static void ApplyDestroys()
        {
            PendingDestroy.AddRange(TimedDestroy.Where(d => d.due <= Time.time + 1e-4f).Select(d => d.target));
            TimedDestroy.RemoveAll(d => d.due <= Time.time + 1e-4f);
            Object[] pending = PendingDestroy.Where(o => o).Distinct().ToArray();
            PendingDestroy.Clear();
            foreach (Object obj in pending)
            {
                if (obj is GameObject gameObject) DestroyHierarchy(gameObject.transform);
                else if (obj is Component component && !(component is Transform))
                {
                    component.destroyed = true;
                    component.gameObject.components.Remove(component);
                }
                else obj.destroyed = true;
            }
            foreach (MonoBehaviour gone in Components.OfType<MonoBehaviour>().Where(b => b.destroyed && b.awoken).ToArray()) gone.Send("OnDestroy");
            Components.RemoveAll(c => c.destroyed);
        }

        private static void DestroyHierarchy(Transform node)
        {
            node.parentTransform?.children.Remove(node);
            node.parentTransform = null;
            foreach (Transform child in node.children.ToArray()) DestroyHierarchy(child);
            foreach (Component component in node.gameObject.components) component.destroyed = true;
            node.gameObject.destroyed = true;
        }

        internal static MethodInfo FindMessage(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return Messages[(type, message)] = found;
        }
    }

    /// <summary>
    /// Instantiate's copy: the whole hierarchy with its serialized fields (public or [SerializeField], not
    /// [NonSerialized]); every reference into the hierarchy, in fields, arrays, lists and serializable structs and
    /// classes alike, points at the copy. Assets (meshes, materials, definitions) stay shared.
    /// </summary>
    internal static class Cloner
    {
        internal static Object Clone(Object original, bool live)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new ArgumentException("Only game objects and components can be instantiated.");
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyNodes(source.transform, null, map).gameObject;
            copy.isPrefab = !live;
            foreach (KeyValuePair<Object, Object> pair in map.ToArray())
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
            if (live)
                foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>()) World.Wake(behaviour);
            return map[original];
        }

        private static Transform CopyNodes(Transform from, Transform parent, Dictionary<Object, Object> map)
        {
            var node = new GameObject(from.name) { layer = from.gameObject.layer };
            node.SetActive(from.gameObject.activeSelf);
            map[from.gameObject] = node;
            map[from] = node.transform;
            node.transform.localPosition = from.localPosition;
            node.transform.localRotation = from.localRotation;
            node.transform.localScale = from.localScale;
            if (parent) node.transform.SetParent(parent, false);
            else node.isPrefab = true; // Keeps Awake back until the whole copy stands.
            foreach (Component component in from.gameObject.components.Where(c => !(c is Transform) && !c.destroyed).ToArray())
            {
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.Attach(node);
                node.components.Add(clone);
                map[component] = clone;
                World.Register(clone);
            }
            foreach (Transform child in from.children.ToArray()) CopyNodes(child, node.transform, map);
            return node.transform;
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerialized(field)) field.SetValue(to, Map(field.GetValue(from), map));
        }

        private static bool IsSerialized(FieldInfo field)
            => !field.IsInitOnly && !field.IsNotSerialized && (field.IsPublic || field.IsDefined(typeof(SerializeField)))
               && IsSerializableType(field.FieldType);

        private static bool IsSerializableType(Type type)
        {
            if (type.IsArray) return IsSerializableType(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(type.GetGenericArguments()[0]);
            return type.IsValueType || type == typeof(string) || typeof(Object).IsAssignableFrom(type)
                   || (type.IsSerializable && type.Assembly != typeof(object).Assembly);
        }

        private static object Map(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object obj: return map.TryGetValue(obj, out Object mapped) ? mapped : obj;
                case string _: return value;
                case Array array:
                    var arrayCopy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) arrayCopy.SetValue(Map(array.GetValue(i), map), i);
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) listCopy.Add(Map(item, map));
                    return listCopy;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || type.Assembly == typeof(object).Assembly) return value;
            // A boxed struct is already a copy; a serializable class is copied field by field.
            object copy = type.IsValueType ? value : Activator.CreateInstance(type, true);
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!field.IsInitOnly && IsSerializableType(field.FieldType)) field.SetValue(copy, Map(field.GetValue(value), map));
            return copy;
        }
    }
}
