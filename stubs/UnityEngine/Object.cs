// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform and RectTransform, with Instantiate, Destroy and activation.
// Messages (Awake, OnEnable, Start, Update, ...) are sent by Host, the engine's player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
    public class Object {
        internal bool destroyed;
        string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => (a ? 1 : 0) + (b ? 1 : 0) == 0 || ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original) where T : Object => Copy(original, null, null);
        /// <summary>
        /// The rotation argument is ignored and only the position is applied, unlike Unity, which
        /// sets both.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Copy(original, null, position);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Copy(original, parent, null);

        // The scripts destroy whole objects only.
        public static void Destroy(Object obj) {
            // Destruction takes effect at once and no OnDestroy is sent, whereas Unity waits until
            // after the current frame's Update loop and then calls OnDestroy.
            if (!obj) return;
            // Passing a component throws an InvalidCastException here, whereas Unity removes just
            // that component.
            var go = (GameObject)obj;
            if (go.activeInHierarchy) Host.Activate(go, false);
            go.transform.Detach();
            foreach (GameObject g in go.Tree()) {
                g.destroyed = true;
                foreach (Component k in g.components) k.destroyed = true;
            }
        }

        static T Copy<T>(T original, Transform parent, Vector3? position) where T : Object {
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map) {
                if (pair.Key is Component c && !(c is Transform)) {
                    for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType) {
                        foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly)) {
                            // Every field is copied, private and non-serialized ones included,
                            // whereas Unity's Instantiate copies only serialized fields.
                            if (Serialization.TryCopy(f.GetValue(c), map, out object value)) f.SetValue(pair.Value, value);
                        }
                    }
                }
            }
            if (parent) copy.transform.Attach(parent);
            if (position.HasValue) copy.transform.position = position.Value;
            if (copy.activeInHierarchy) Host.Activate(copy, true);
            return (T)map[original];
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map) {
            var copy = new GameObject(source.name, false) { layer = source.layer };
            copy.SetActiveRaw(source.activeSelf);
            map[source] = copy;
            foreach (Component c in source.components) {
                Component n;
                if (c is Transform t) {
                    var nt = t is RectTransform r ? new RectTransform { anchoredPosition = r.anchoredPosition } : new Transform();
                    nt.localPosition = t.localPosition;
                    nt.localScale = t.localScale;
                    n = nt;
                } else {
                    n = (Component)Activator.CreateInstance(c.GetType());
                }
                copy.Attach(n);
                map[c] = n;
            }
            foreach (Transform child in source.transform.children) {
                CopyTree(child.gameObject, map).transform.Attach(copy.transform);
            }
            return copy;
        }
    }

    public sealed class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public int layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components) : this(name, false) {
            Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            foreach (Type t in components.Where(t => t != typeof(RectTransform))) AddComponent(t);
        }

        internal GameObject(string name, bool bare) { this.name = name; }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal void SetActiveRaw(bool value) { active = value; }

        public void SetActive(bool value) {
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) Host.Activate(this, !was);
        }

        internal void Attach(Component c) {
            c.owner = this;
            components.Add(c);
            Host.Register(c);
        }

        internal IEnumerable<GameObject> Tree(bool activeOnly = false) {
            if (activeOnly && !active) yield break;
            yield return this;
            foreach (Transform child in transform.children.ToArray()) {
                foreach (GameObject g in child.gameObject.Tree(activeOnly)) yield return g;
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type) {
            var c = (Component)Activator.CreateInstance(type);
            Serialization.Fill(c);
            Attach(c);
            if (activeInHierarchy) Host.Wake(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => Tree(true).SelectMany(g => g.components.OfType<T>()).ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
    }

    public class Component : Object {
        internal GameObject owner;
        internal bool awake, started;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
    }

    public class Behaviour : Component {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour {
        public Coroutine StartCoroutine(IEnumerator routine) {
            if (routine.MoveNext()) Host.coroutines.Add(routine);
            return new Coroutine();
        }
    }

    public sealed class Coroutine { }

    public class Transform : Component {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position {
            // Only the parent's position is added; Unity also applies the parent's rotation and
            // scale.
            get => parentTransform ? parentTransform.position + localPosition : localPosition;
            set => localPosition = parentTransform ? value - parentTransform.position : value;
        }

        public Transform parent { get => parentTransform; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent) {
            Vector3 world = position;
            bool was = gameObject.activeInHierarchy;
            Attach(newParent);
            position = world;
            if (was != gameObject.activeInHierarchy) Host.Activate(gameObject, !was);
        }

        internal void Attach(Transform newParent) {
            Detach();
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        internal void Detach() {
            parentTransform?.children.Remove(this);
            parentTransform = null;
        }
    }

    public class RectTransform : Transform {
        public Vector2 anchoredPosition { get; set; }
    }
}
