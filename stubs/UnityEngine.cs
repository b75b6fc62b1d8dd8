// Stand-in for Unity's object model (UnityEngine): objects, game objects, components, transforms,
// behaviours with their messages, Instantiate and Destroy, and the engine's frame loop (FrameLoop).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        internal static readonly HashSet<Object> s_live = new HashSet<Object>(ReferenceEqualityComparer.Instance);

        private bool _destroyed;
        private string _name = string.Empty;
        internal readonly int m_instanceId = ++s_nextId;

        public Object()
        {
            s_live.Add(this);
        }

        public virtual string name { get => _name; set => _name = value; }

        internal bool IsDestroyed => _destroyed;

        public override string ToString() => name;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed, bNull = b is null || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;

        public override int GetHashCode() => m_instanceId;

        /// <summary>
        /// Destroy acts at once here. In Unity it is deferred until after the current frame's
        /// update loop, so the object stays usable until then.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            switch (obj)
            {
                case GameObject go: go.DestroyHierarchy(); break;
                // Destroying a Transform removes its whole game object here. Unity refuses and
                // logs an error instead, asking for Destroy on the game object.
                case Transform t: Destroy(t.gameObject); break;
                case Component c: c.gameObject.RemoveComponent(c); break;
                default: obj.MarkDestroyed(); break;
            }
        }

        internal void MarkDestroyed()
        {
            s_live.Remove(this);
            _destroyed = true;
        }

        /// <summary>
        /// Does nothing here. In Unity it moves the root object into a scene that survives scene
        /// loads, and this stub has no scenes.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Clone(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, false, position, rotation);
    }

    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool _activeSelf = true;
        private Transform _transform;

        public int layer;
        public string tag = "Untagged";

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (Type type in components)
            {
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
            }
        }

        internal GameObject(string name, Transform transform)
        {
            this.name = name;
            Attach(transform);
        }

        private void Attach(Transform transform)
        {
            _transform = transform;
            transform.m_gameObject = this;
            m_components.Insert(0, transform);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (_transform.parent is null || _transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            List<Behaviour> before = Behaviours().Where(b => b.isActiveAndEnabled).ToList();
            _activeSelf = value;
            if (value) Wake();
            else foreach (Behaviour b in before) b.SendMessage("OnDisable");
        }

        /// <summary>Sends Awake (then OnEnable) to the behaviours of an active hierarchy that have not had it.</summary>
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in m_components.ToList())
            {
                if (c is Behaviour b && !b.m_awoken && !b.IsDestroyed)
                {
                    b.m_awoken = true;
                    b.SendMessage("Awake");
                    if (b.enabled && !b.IsDestroyed) b.SendMessage("OnEnable");
                }
            }
            foreach (Transform child in _transform.m_children.ToList()) child.gameObject.Wake();
        }

        internal IEnumerable<Behaviour> Behaviours()
        {
            foreach (Component c in m_components) if (c is Behaviour b) yield return b;
            foreach (Transform child in _transform.m_children)
                foreach (Behaviour b in child.gameObject.Behaviours()) yield return b;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // Only a RequireComponent of RectTransform is honoured, by swapping the Transform.
            // Unity also adds any other required component that is missing; that does not happen
            // here.
            foreach (RequireComponent required in type.GetCustomAttributes<RequireComponent>(true))
            {
                if (required.m_Type0 == typeof(RectTransform) && _transform is not RectTransform) SwapToRect();
            }
            Component component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            m_components.Add(component);
            if (component is Behaviour b && activeInHierarchy)
            {
                b.m_awoken = true;
                b.SendMessage("Awake");
                if (b.enabled && !b.IsDestroyed) b.SendMessage("OnEnable");
            }
            return component;
        }

        private void SwapToRect()
        {
            Transform old = _transform;
            var rect = new RectTransform();
            rect.CopyFrom(old);
            m_components.Remove(old);
            Attach(rect);
            old.MarkDestroyed();
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b)
            {
                if (b.isActiveAndEnabled) b.SendMessage("OnDisable");
                if (b.m_awoken) b.SendMessage("OnDestroy");
            }
            m_components.Remove(c);
            c.MarkDestroyed();
        }

        internal void DestroyHierarchy()
        {
            foreach (Transform child in _transform.m_children.ToList()) child.gameObject.DestroyHierarchy();
            foreach (Component c in m_components.Where(c => c is not Transform).ToList()) RemoveComponent(c);
            _transform.SetParent(null, false);
            _transform.MarkDestroyed();
            MarkDestroyed();
        }

        public T GetComponent<T>() => GetComponent(typeof(T)) is T t ? t : default;

        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => type.IsInstanceOfType(c));

        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.m_components.OfType<T>());
            foreach (Transform child in go._transform.m_children) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = _transform; t is not null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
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
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;
        internal static readonly List<Behaviour> s_all = new List<Behaviour>();
        internal bool m_awoken;
        internal bool m_started;

        public Behaviour()
        {
            s_all.Add(this);
        }

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_gameObject is not null && m_gameObject.activeInHierarchy && m_awoken) SendMessage(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => m_Enabled && m_gameObject.activeInHierarchy;

        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls a Unity message (Awake, Start, Update, ...) when the behaviour's class has it.</summary>
        internal void SendMessage(string message)
        {
            Type type = GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null && t != typeof(Behaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        [SerializeField] private Vector3 m_LocalPosition;
        [SerializeField] private Quaternion m_LocalRotation = Quaternion.identity;
        [SerializeField] private Vector3 m_LocalScale = Vector3.one;

        internal virtual void CopyFrom(Transform other)
        {
            m_LocalPosition = other.m_LocalPosition;
            m_LocalRotation = other.m_LocalRotation;
            m_LocalScale = other.m_LocalScale;
            m_parent = other.m_parent;
            if (m_parent is not null) m_parent.m_children[m_parent.m_children.IndexOf(other)] = this;
            m_children.AddRange(other.m_children);
            foreach (Transform child in m_children) child.m_parent = this;
        }

        public Transform parent => m_parent;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        public Vector3 position
        {
            get => m_parent is null ? m_LocalPosition : m_parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
            set => m_LocalPosition = m_parent is null ? value : m_parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => m_parent is null ? m_LocalRotation : m_parent.rotation * m_LocalRotation;
            set => m_LocalRotation = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 lossyScale => m_parent is null ? m_LocalScale : Vector3.Scale(m_parent.lossyScale, m_LocalScale);

        public Vector3 forward => rotation * Vector3.forward;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_parent is null ? local : m_parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Vector3 s = m_LocalScale;
                Matrix4x4 inverse = Matrix4x4.Scale(new Vector3(1f / s.x, 1f / s.y, 1f / s.z))
                    * Matrix4x4.Rotate(Quaternion.Inverse(m_LocalRotation)) * Matrix4x4.Translate(-m_LocalPosition);
                return m_parent is null ? inverse : inverse * m_parent.worldToLocalMatrix;
            }
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
            // Only waking is handled. Moving an active object under an inactive parent sends no
            // OnDisable here, while Unity disables its behaviours and sends OnDisable.
            if (p is not null) gameObject.Wake();
        }

        public void SetAsLastSibling()
        {
            if (m_parent is null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Add(this);
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.m_children.FirstOrDefault(c => c.name == part);
                if (current is null) return null;
            }
            return current;
        }

        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// The engine's frame loop (the host's part): moves the clock, starts new behaviours and calls Update on
    /// every active one.
    /// </summary>
    public static class FrameLoop
    {
        /// <summary>
        /// deltaTime is a fixed value chosen by the caller, 0.02 seconds by default; in Unity it is
        /// measured from the real length of each frame.
        /// </summary>
        public static void Step(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            Behaviour.s_all.RemoveAll(b => b.IsDestroyed);
            List<Behaviour> live = Behaviour.s_all.Where(b => b.m_awoken).ToList();
            foreach (Behaviour b in live.Where(b => !b.m_started))
            {
                if (b.IsDestroyed || !b.isActiveAndEnabled) continue;
                b.m_started = true;
                b.SendMessage("Start");
            }
            // Only Start and Update are sent per frame. Unity also sends FixedUpdate and
            // LateUpdate, which no behaviour receives here.
            foreach (Behaviour b in live)
            {
                if (!b.IsDestroyed && b.m_started && b.isActiveAndEnabled) b.SendMessage("Update");
            }
        }

        /// <summary>Runs frames until the given time has passed.</summary>
        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            for (float t = 0f; t < seconds; t += deltaTime) Step(deltaTime);
        }
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Console.WriteLine("[Error  :Unity] " + e);
    }

    /// <summary>
    /// Instantiate: copies the whole hierarchy with its components and the fields Unity serializes, and points
    /// every reference into the source hierarchy at its copy.
    /// </summary>
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            GameObject source = original is GameObject g ? g : ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyObject(source, map);
            copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
                if (pair.Value is Component c) CopyFields(pair.Key, c, map);
            Transform t = copy.transform;
            if (parent is not null)
            {
                t.m_parent = parent;
                parent.m_children.Add(t);
                if (worldPositionStays)
                {
                    t.position = source.transform.position;
                    t.rotation = source.transform.rotation;
                }
            }
            if (position.HasValue) t.position = position.Value;
            if (rotation.HasValue) t.rotation = rotation.Value;
            copy.Wake();
            return original is GameObject ? copy : map[original];
        }

        private static GameObject CopyObject(GameObject source, Dictionary<Object, Object> map)
        {
            var transform = (Transform)Activator.CreateInstance(source.transform.GetType(), true);
            var copy = new GameObject(source.name, transform) { layer = source.layer, tag = source.tag };
            if (!source.activeSelf) copy.SetActive(false);
            map[source] = copy;
            map[source.transform] = transform;
            foreach (Component c in source.m_components)
            {
                if (c is Transform) continue;
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.m_gameObject = copy;
                copy.m_components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in source.transform.m_children)
            {
                GameObject childCopy = CopyObject(child.gameObject, map);
                childCopy.transform.m_parent = transform;
                transform.m_children.Add(childCopy.transform);
            }
            return copy;
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsNotSerialized) continue;
                    if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) continue;
                    if (TryCopy(field.FieldType, field.GetValue(from), map, out object value)) field.SetValue(to, value);
                }
            }
        }

        private static bool TryCopy(Type type, object value, Dictionary<Object, Object> map, out object copy)
        {
            copy = value;
            // A null reference is copied as null. Unity's serializer gives a null field of a
            // serializable plain class a new default instance in the copy.
            if (value == null) return type.IsClass && !typeof(Delegate).IsAssignableFrom(type);
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type.IsValueType) return true;
            if (typeof(Object).IsAssignableFrom(type))
            {
                if (map.TryGetValue((Object)value, out Object mapped)) copy = mapped;
                return true;
            }
            if (type.IsArray)
            {
                Type element = type.GetElementType();
                var source = (Array)value;
                var array = Array.CreateInstance(element, source.Length);
                for (int i = 0; i < source.Length; i++)
                {
                    if (!TryCopy(element, source.GetValue(i), map, out object item)) return false;
                    array.SetValue(item, i);
                }
                copy = array;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    if (!TryCopy(element, item, map, out object itemCopy)) return false;
                    list.Add(itemCopy);
                }
                copy = list;
                return true;
            }
            if (type.IsSerializable && !typeof(Delegate).IsAssignableFrom(type) && type.Namespace?.StartsWith("System") != true)
            {
                object clone = Activator.CreateInstance(value.GetType(), true);
                CopyFields(value, clone, map);
                copy = clone;
                return true;
            }
            return false;
        }
    }
}
