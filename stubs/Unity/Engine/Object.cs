// Stand-in for UnityEngine.Object, Component, Behaviour, GameObject, Transform and ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        readonly int id = System.Threading.Interlocked.Increment(ref nextId);
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;
        public override string ToString() => name;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => id;

        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj is null || obj.destroyed) return;
            if (t > 0f) StubLoop.After(t, () => DestroyImmediate(obj));
            else StubLoop.EndOfFrame(() => DestroyImmediate(obj));
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (obj is null || obj.destroyed) return;
            obj.OnDestroyInternal();
        }

        internal virtual void OnDestroyInternal() => destroyed = true;

        /// <summary>
        /// This stub does nothing here, unlike Unity, which keeps the target alive when a new scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().Where(c => c);
            if (sortMode == FindObjectsSortMode.InstanceID) found = found.OrderBy(c => c.GetInstanceID());
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal virtual void OnAdded() { }

        internal override void OnDestroyInternal()
        {
            if (destroyed) return;
            gameObject?.RemoveComponent(this);
            base.OnDestroyInternal();
        }
    }

    public class Behaviour : Component
    {
        bool enabledField = true;
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (gameObject != null && gameObject.activeInHierarchy && this is MonoBehaviour mb && mb.awoken)
                {
                    if (value) mb.DoEnable(); else mb.DoDisable();
                }
            }
        }
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentField;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        /// <summary>
        /// In this stub localEulerAngles is a separate stored value that neither reads nor changes
        /// localRotation, unlike Unity, where the two are the same rotation.
        /// </summary>
        public Vector3 localEulerAngles { get; set; }
        public Vector3 position
        {
            // World position here only adds the parent's local scale times the local offset to the
            // parent's position. It ignores rotation and the grandparents' scale, unlike Unity,
            // which applies the full parent matrix. For example, parent at (1,0,0) with scale 2
            // and child local (1,0,0) gives (3,0,0).
            get => parentField == null ? localPosition : parentField.position + Vector3.Scale(parentField.localScale, localPosition);
            set => localPosition = parentField == null ? value : Vector3.Scale(value - parentField.position, new Vector3(Inv(parentField.localScale.x), Inv(parentField.localScale.y), Inv(parentField.localScale.z)));
        }
        static float Inv(float v) => v == 0f ? 0f : 1f / v;
        /// <summary>
        /// World rotation is just the local rotation in this stub, unlike Unity, which combines it
        /// with the parents' rotations.
        /// </summary>
        public Quaternion rotation { get => localRotation; set => localRotation = value; }
        public Transform parent { get => parentField; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Transform root => parentField == null ? this : parentField.root;

        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// The worldPositionStays argument is ignored here, and localPosition is always kept.
        /// Unity, when it is true, rewrites the local values so that the world position stays the
        /// same.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (parentField == p) return;
            bool was = gameObject.activeInHierarchy;
            parentField?.children.Remove(this);
            parentField = p;
            p?.children.Add(this);
            gameObject.ActivationChanged(was);
        }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool activeSelfField = true;
        public Transform transform { get; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws for a tag that
        /// is not defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform { gameObject = this, name = name };
            this.components.Add(transform);
            All.Add(this);
            foreach (var t in components) AddComponent(t);
        }

        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => activeSelfField && !destroyed && (transform.parentField == null || transform.parentField.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfField == value) return;
            bool was = activeInHierarchy;
            activeSelfField = value;
            ActivationChanged(was);
        }

        internal void ActivationChanged(bool was)
        {
            bool now = activeInHierarchy;
            if (was == now) return;
            foreach (var c in components.ToArray())
                if (c is MonoBehaviour mb)
                {
                    if (now) { if (!mb.awoken) mb.DoAwake(); else if (mb.enabled) mb.DoEnable(); }
                    else
                    {
                        if (mb.enabled && mb.awoken) mb.DoDisable();
                        mb.StopAllCoroutines();
                    }
                }
            foreach (var child in transform.children.ToArray())
                if (child.gameObject.activeSelfField) child.gameObject.ActivationChanged(was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            c.OnAdded();
            if (c is MonoBehaviour mb && activeInHierarchy) mb.DoAwake();
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb) mb.DoDestroy();
            components.Remove(c);
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));

        internal override void OnDestroyInternal()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.OnDestroyInternal();
            foreach (var c in components.ToArray()) if (c is MonoBehaviour mb) mb.DoDestroy();
            foreach (var c in components) c.destroyed = true;
            transform.parentField?.children.Remove(transform);
            All.Remove(this);
            base.OnDestroyInternal();
        }
    }
}
