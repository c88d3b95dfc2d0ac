// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject): a tree of objects with active flags, destroy semantics and
// Instantiate copying serialized fields, nothing rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int lastInstanceId;
        private int instanceId = ++lastInstanceId;
        internal bool destroyed;
        private string objectName = string.Empty;

        public virtual string name { get => objectName; set => objectName = value ?? string.Empty; }
        public int GetInstanceID() => instanceId;

        private static bool IsDead(Object o) => (object)o == null || o.destroyed;
        public static implicit operator bool(Object exists) => !IsDead(exists);
        public static bool operator ==(Object x, Object y)
        {
            bool xDead = IsDead(x), yDead = IsDead(y);
            return xDead || yDead ? xDead && yDead : ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsDead(this);
        public override int GetHashCode() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>Like Unity, the object lives on until the end of the current frame.</summary>
        public static void Destroy(Object obj) { if (obj) Engine.QueueDestroy(obj); }
        public static void Destroy(Object obj, float t)
        {
            if (t <= 0f) Destroy(obj); else Engine.Schedule(t, () => Destroy(obj));
        }
        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            obj.DestroyObject();
        }
        internal virtual void DestroyObject() => destroyed = true;

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.SetScene(SceneManager.dontDestroyOnLoadScene);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)CloneObject(original, position, rotation, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, null, null, parent);

        private static Object CloneObject(Object original, Vector3? position, Quaternion? rotation, Transform parent)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                GameObject source = original as GameObject ?? ((Component)original).gameObject;
                GameObject copy = GameObject.CloneHierarchy(source, position, rotation, parent);
                if (original is GameObject) return copy;
                int index = source.components.IndexOf((Component)original);
                return copy.components[index];
            }
            // Unity copies only serialized fields when it instantiates an object that is not a
            // GameObject or Component. This stub instead clones every instance field declared
            // below Object, including private, readonly and non-serialized ones, and it leaves
            // object references pointing where they did.
            var clone = (Object)Activator.CreateInstance(original.GetType(), true);
            foreach (FieldInfo field in Serialization.AllFields(original.GetType(), typeof(Object)))
                field.SetValue(clone, field.GetValue(original));
            clone.name = original.name + "(Clone)";
            return clone;
        }

        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type)
        {
            var found = new List<Object>();
            foreach (GameObject go in GameObject.live.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (Component component in go.components)
                    if (component && type.IsInstanceOfType(component)) found.Add(component);
            }
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// This stub sends no Awake or OnEnable message, while Unity calls both on a
        /// ScriptableObject made by CreateInstance.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool selfActive = true;
        private Scene ownScene;

        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            ownScene = SceneManager.GetActiveScene();
            transform = new Transform();
            Attach(transform);
            live.Add(this);
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => selfActive && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => transform.parent == null ? ownScene : transform.root.gameObject.ownScene;
        internal void SetScene(Scene value) => ownScene = value;

        public void SetActive(bool value)
        {
            // A call on a destroyed GameObject is silently ignored in this stub, while Unity
            // throws a MissingReferenceException.
            if (selfActive == value || destroyed) return;
            bool before = activeInHierarchy;
            if (!value) { selfActive = false; if (before) Messages.Deactivated(this); }
            else { selfActive = true; if (activeInHierarchy) Messages.Activated(this); }
        }

        private void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            if (activeInHierarchy) Messages.Wake(component);
            return component;
        }

        public T GetComponent<T>() => components.Where(c => c && c is T).Cast<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => c && c is T).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => c && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            foreach (GameObject go in Subtree())
                if (includeInactive || go.activeInHierarchy) found.AddRange(go.GetComponents<T>());
            return found.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            // This walk checks every ancestor whether it is active or not, while Unity's
            // GetComponentInParent skips inactive GameObjects unless asked to include them.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal IEnumerable<GameObject> Subtree()
        {
            yield return this;
            foreach (Transform child in transform.children.ToArray())
                foreach (GameObject go in child.gameObject.Subtree()) yield return go;
        }

        internal override void DestroyObject()
        {
            if (destroyed) return;
            if (activeInHierarchy) Messages.Deactivated(this);
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyObject();
            foreach (Component component in components.ToArray())
            {
                if (component is MonoBehaviour behaviour && behaviour.awakened) Messages.Send(behaviour, "OnDestroy");
                component.destroyed = true;
            }
            transform.SetParent(null, true);
            live.Remove(this);
            destroyed = true;
        }

        /// <summary>Copies a hierarchy as Instantiate does: serialized fields are copied and
        /// references into the copied tree point at the copies.</summary>
        internal static GameObject CloneHierarchy(GameObject source, Vector3? position, Quaternion? rotation, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CopyTree(source, null, map);
            root.name = source.name + "(Clone)";
            foreach (GameObject original in source.Subtree())
            {
                var copy = (GameObject)map[original];
                for (int i = 1; i < original.components.Count; i++)
                    Serialization.CopyFields(original.components[i], copy.components[i], map);
            }
            if (parent != null) root.transform.SetParent(parent, false);
            // For Instantiate(original, parent), this stub gives the copy the source's world
            // position and rotation. Unity instead sets the copy relative to the new parent by
            // default.
            root.transform.position = position ?? source.transform.position;
            root.transform.rotation = rotation ?? source.transform.rotation;
            if (root.activeInHierarchy) Messages.Activated(root);
            return root;
        }

        private static GameObject CopyTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            copy.selfActive = false;
            map[source] = copy;
            map[source.transform] = copy.transform;
            if (parent != null) copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component component in source.components.Skip(1))
            {
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(clone);
                map[component] = clone;
            }
            foreach (Transform child in source.transform.children)
                CopyTree(child.gameObject, copy.transform, map);
            copy.selfActive = source.selfActive;
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner != null ? owner.name : base.name; set { if (owner != null) owner.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();

        internal override void DestroyObject()
        {
            // Destroying a Transform returns quietly in this stub, while Unity refuses it and logs
            // an error.
            if (destroyed || this is Transform) return;
            if (this is MonoBehaviour behaviour && behaviour.awakened)
            {
                if (behaviour.enabled && owner.activeInHierarchy) Messages.Send(behaviour, "OnDisable");
                Messages.Send(behaviour, "OnDestroy");
            }
            owner.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour behaviour && behaviour.awakened && owner != null && owner.activeInHierarchy)
                    Messages.Send(behaviour, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabled && owner != null && owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awakened, started;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(routine);
    }

    /// <summary>Unity's messages, found by name on the component's class and its bases.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string message)
        {
            if (cache.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return cache[(type, message)] = found;
        }

        internal static void Send(MonoBehaviour target, string message)
        {
            MethodInfo method = Find(target.GetType(), message);
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void Wake(Component component)
        {
            if (!(component is MonoBehaviour behaviour) || behaviour.awakened || behaviour.destroyed) return;
            behaviour.awakened = true;
            Engine.Track(behaviour);
            Send(behaviour, "Awake");
            if (behaviour.enabled && !behaviour.destroyed && behaviour.gameObject.activeInHierarchy) Send(behaviour, "OnEnable");
        }

        internal static void Activated(GameObject root)
        {
            foreach (GameObject go in root.Subtree().ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component component in go.components.ToArray())
                {
                    if (!(component is MonoBehaviour behaviour) || !behaviour) continue;
                    if (!behaviour.awakened) Wake(behaviour);
                    else if (behaviour.enabled) Send(behaviour, "OnEnable");
                }
            }
        }

        internal static void Deactivated(GameObject root)
        {
            foreach (GameObject go in root.Subtree().ToArray())
            {
                if (!WasActive(go, root)) continue;
                foreach (Component component in go.components.ToArray())
                    if (component is MonoBehaviour behaviour && behaviour && behaviour.awakened)
                    {
                        Engine.StopCoroutines(behaviour);
                        if (behaviour.enabled) Send(behaviour, "OnDisable");
                    }
            }
        }

        private static bool WasActive(GameObject go, GameObject root) =>
            go == root || go.activeSelf && WasActive(go.transform.parent.gameObject, root);
    }

    /// <summary>What Instantiate copies: public and [SerializeField] fields, with references to
    /// objects of the copied tree pointing at their copies.</summary>
    internal static class Serialization
    {
        internal static IEnumerable<FieldInfo> AllFields(Type type, Type stopAt)
        {
            for (Type t = type; t != null && t != stopAt && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return field;
        }

        private static bool Serialized(FieldInfo field) =>
            !field.IsInitOnly && !field.IsNotSerialized &&
            (field.IsPublic || field.IsDefined(typeof(SerializeField), false));

        internal static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            if (source is Behaviour behaviour) ((Behaviour)target).enabled = behaviour.enabled;
            foreach (FieldInfo field in AllFields(source.GetType(), typeof(Object)).Where(Serialized))
                if (Convert(field.GetValue(source), map, out object value)) field.SetValue(target, value);
        }

        private static bool Convert(object value, Dictionary<Object, Object> map, out object result)
        {
            result = value;
            switch (value)
            {
                case null: return true;
                case Object obj: result = obj && map.TryGetValue(obj, out Object copy) ? copy : obj; return true;
                case string _: return true;
                case Array array:
                    Array copyArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) if (Convert(array.GetValue(i), map, out object item)) copyArray.SetValue(item, i);
                    result = copyArray; return true;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var copyList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object element in list) { Convert(element, map, out object item); copyList.Add(item); }
                    result = copyList; return true;
            }
            Type type = value.GetType();
            // Any struct is copied whole here, even one without [Serializable], which Unity would
            // not serialize. Unity also carries over only the serialized fields of a struct.
            if (type.IsPrimitive || type.IsEnum || type.IsValueType) return true;
            if (!type.IsDefined(typeof(SerializableAttribute), false) || typeof(Delegate).IsAssignableFrom(type)) return false;
            object copyObject = Activator.CreateInstance(type, true);
            CopyFields(value, copyObject, map);
            result = copyObject;
            return true;
        }
    }
}
