// Stand-in for Unity's player loop and serializer. Host is the one host-facing entry: the example (which
// plays Unity's part) and the tests run frames through Host.Frame, and send pause through Host.Pause.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public static class Host {
        static readonly List<Component> all = new List<Component>();
        internal static readonly List<IEnumerator> coroutines = new List<IEnumerator>();
        static List<Action> later = new List<Action>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(Component c) => all.Add(c);
        internal static void Later(Action action) => later.Add(action);
        internal static IEnumerable<T> Live<T>() => all.OfType<T>().Where(c => !(c as Component).destroyed && (c as Component).gameObject.activeInHierarchy);

        // One frame: time advances, then Start, Update, the tween engine, LateUpdate and coroutines run.
        public static void Frame(float deltaTime = 1f / 60f) {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            all.RemoveAll(c => c.destroyed);
            List<Action> due = later;
            later = new List<Action>();
            foreach (Action action in due) action();
            MonoBehaviour[] scripts = all.OfType<MonoBehaviour>().ToArray();
            foreach (MonoBehaviour b in scripts) {
                if (Running(b) && !b.started) {
                    b.started = true;
                    Send(b, "Start");
                }
            }
            foreach (MonoBehaviour b in scripts) if (Running(b) && b.started) Send(b, "Update");
            DG.Tweening.DOTween.Step(deltaTime);
            foreach (MonoBehaviour b in scripts) if (Running(b) && b.started) Send(b, "LateUpdate");
            // Each coroutine moves one step per frame whatever it yielded, and keeps running after
            // its script is disabled or destroyed; in Unity, yields such as WaitForSeconds make it
            // wait, and stopping or destroying the script ends it.
            foreach (IEnumerator routine in coroutines.ToArray()) if (!routine.MoveNext()) coroutines.Remove(routine);
        }

        // True while anything is still due: tweens (but endless loops), callbacks, coroutines or touches.
        public static bool Busy => later.Count > 0 || coroutines.Count > 0 || Input.touches.Count > 0 || DG.Tweening.DOTween.Pending;

        public static void Pause(bool paused) {
            foreach (MonoBehaviour b in all.OfType<MonoBehaviour>().ToArray()) if (Running(b)) Send(b, "OnApplicationPause", paused);
        }

        // Unloads the scene and the engine's runtime state, as a new start of the app would. Saved data stays.
        public static void Reset() {
            foreach (Component c in all) c.destroyed = c.owner.destroyed = true;
            all.Clear();
            later.Clear();
            coroutines.Clear();
            Input.touches.Clear();
            Time.time = 0;
            DG.Tweening.DOTween.Clear();
            CloudOnce.Cloud.Reset();
            Lean.Touch.LeanTouch.Reset();
            Vectrosity.VectorLine.Reset();
        }

        static bool Running(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        internal static void Send(Component c, string message, params object[] args) {
            Type type = c.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method)) {
                for (Type t = type; method == null && t != typeof(MonoBehaviour) && t != null; t = t.BaseType) {
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == args.Length);
                }
                messages[(type, message)] = method;
            }
            // An exception thrown by a message leaves Frame at once, unlike Unity, which logs it
            // and goes on with the other scripts.
            try {
                method?.Invoke(c, args.Length == 0 ? null : args);
            } catch (TargetInvocationException e) {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        internal static void Wake(Component c) {
            if (!(c is MonoBehaviour b) || b.destroyed) return;
            if (!b.awake) {
                b.awake = true;
                Send(b, "Awake");
            }
            if (b.enabled) Send(b, "OnEnable");
        }

        internal static void Activate(GameObject go, bool on) {
            foreach (Component c in go.components.ToArray()) {
                if (on) Wake(c);
                else if (c is MonoBehaviour b && b.awake && b.enabled) Send(b, "OnDisable");
            }
            foreach (Transform child in go.transform.children.ToArray()) {
                if (child.gameObject.activeSelf) Activate(child.gameObject, on);
            }
        }
    }

    // What Unity's serializer does to a script's fields: fills null ones, and copies them for Instantiate.
    static class Serialization {
        internal static bool IsSerializableClass(Type t) => t.IsClass && !typeof(Object).IsAssignableFrom(t)
            && t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System");

        internal static void Fill(object o, int depth = 0) {
            if (depth > 7) return;
            // Only public fields are filled here, whereas Unity's serializer also fills private
            // fields marked with SerializeField.
            foreach (FieldInfo f in o.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)) {
                if (f.IsInitOnly || f.IsNotSerialized) continue;
                Type t = f.FieldType;
                object v = f.GetValue(o);
                if (v == null) {
                    if (t == typeof(string)) v = "";
                    else if (t.IsArray) v = Array.CreateInstance(t.GetElementType(), 0);
                    else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) v = Activator.CreateInstance(t);
                    else if (IsSerializableClass(t) && t.GetConstructor(Type.EmptyTypes) != null) v = Activator.CreateInstance(t);
                    else continue;
                    f.SetValue(o, v);
                }
                if (IsSerializableClass(t)) Fill(v, depth + 1);
                else if (v is IList list) {
                    foreach (object e in list) if (e != null && IsSerializableClass(e.GetType())) Fill(e, depth + 1);
                }
            }
        }

        internal static bool TryCopy(object v, Dictionary<Object, Object> map, out object copy) {
            copy = v;
            if (v == null || v is string || v.GetType().IsValueType) return true;
            if (v is Object o) {
                copy = map.TryGetValue(o, out Object m) ? m : o;
                return true;
            }
            Type type = v.GetType();
            if (v is Array a) {
                Array n = Array.CreateInstance(type.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) {
                    TryCopy(a.GetValue(i), map, out object e);
                    n.SetValue(e, i);
                }
                copy = n;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) {
                var n = (IList)Activator.CreateInstance(type);
                foreach (object e in (IList)v) {
                    TryCopy(e, map, out object x);
                    n.Add(x);
                }
                copy = n;
                return true;
            }
            if (!IsSerializableClass(type)) return false;
            copy = Activator.CreateInstance(type);
            for (Type t = type; t != null; t = t.BaseType) {
                // Copies every field, private and NonSerialized ones included, whereas Unity's
                // Instantiate copies only serialized fields and leaves the rest at their defaults.
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    if (TryCopy(f.GetValue(v), map, out object x)) f.SetValue(copy, x);
                }
            }
            return true;
        }
    }
}
