// Stand-in for the host: a small UnityEngine object model (not Unity itself). Objects live in
// scenes, Instantiate deep-copies a hierarchy, and Engine.Frame plays one frame: Start, Update,
// coroutines, LateUpdate. Only what the plug-in calls is here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Object
    {
        internal static readonly List<Object> Alive = new();
        private static int _nextId;
        internal bool Destroyed;
        private readonly int _id = ++_nextId;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags;

        protected Object() { lock (Alive) Alive.Add(this); }

        public int GetInstanceID() => _id;
        public static implicit operator bool(Object o) => o is not null && !o.Destroyed;
        public static bool operator ==(Object a, Object b) => a is null || a.Destroyed ? b is null || b.Destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && !this;
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        /// <summary>
        /// Destroy removes the object at once and ignores the delay, while Unity defers destruction
        /// to the end of the current frame or until the delay has passed.
        /// </summary>
        public static void Destroy(Object o, float delay = 0f) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) c.gameObject.RemoveComponent(c);
            else o.MarkDestroyed();
        }
        internal void MarkDestroyed() { Destroyed = true; lock (Alive) Alive.Remove(this); }
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go) go.transform.root.gameObject.MoveToScene(SceneManager.DontDestroyScene);
        }

        /// <summary>
        /// worldPositionStays is ignored, so the copy always keeps its local values under the new
        /// parent, while Unity with true keeps the original's world position.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var clone = (T)Clone(original, null);
            ((clone as GameObject)?.transform ?? (clone as Component)?.transform).position = position;
            return clone;
        }

        private static Object Clone(Object original, Transform parent)
        {
            var go = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = go.CopyTree(map);
            foreach (var pair in map.Where(p => p.Key is Component).ToList())
                Remap((Component)pair.Value, map);
            copy.transform.SetParent(parent, false);
            if (!parent) copy.MoveToScene(SceneManager.GetActiveScene());
            copy.name = go.name + "(Clone)";
            copy.AwakeTree();
            return original is GameObject ? copy : map[original];
        }

        /// <summary>Points a copied component's references into the copied hierarchy, as Unity's serializer does.</summary>
        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            // Arrays whose element type is not a UnityEngine.Object are left as MemberwiseClone
            // set them, so the copy shares them with the original. Unity gives a copy its own
            // arrays.
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Name is "_gameObject" or "_transformOverride") continue;
                    var v = f.GetValue(c);
                    if (v is Object o && map.TryGetValue(o, out var m)) f.SetValue(c, m);
                    else if (v is UnityEngine.Events.UnityEventBase) f.SetValue(c, Activator.CreateInstance(v.GetType()));
                    else if (v is IList list && v is not Array && list.GetType().IsGenericType)
                    {
                        var fresh = (IList)Activator.CreateInstance(list.GetType());
                        foreach (var e in list) fresh.Add(e is Object eo && map.TryGetValue(eo, out var em) ? em : e);
                        f.SetValue(c, fresh);
                    }
                    else if (v is Array arr && typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()))
                    {
                        var fresh = (Array)arr.Clone();
                        for (int i = 0; i < fresh.Length; i++)
                            if (fresh.GetValue(i) is Object eo && map.TryGetValue(eo, out var em)) fresh.SetValue(em, i);
                        f.SetValue(c, fresh);
                    }
                }
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindAnyObjectByType<T>();
        public static T FindObjectOfType<T>() where T : Object => FindAnyObjectByType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
        {
            lock (Alive)
                return Alive.OfType<T>().Where(o => InScene(o) && (inactive == FindObjectsInactive.Include || IsActive(o))).ToArray();
        }
        internal static bool InScene(Object o) => o is GameObject or Component;
        private static bool IsActive(Object o) => o is GameObject g ? g.activeInHierarchy
            : o is Behaviour b ? b.isActiveAndEnabled : ((Component)o).gameObject.activeInHierarchy;
    }

    /// <summary>Assets: every one made stays findable by Resources.FindObjectsOfTypeAll.</summary>
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { lock (Object.Alive) return Object.Alive.OfType<T>().ToArray(); }
        /// <summary>
        /// Returns the first live object of type T whose name equals the whole path. Unity instead
        /// loads an asset from a Resources folder by its path.
        /// </summary>
        public static T Load<T>(string path) where T : Object => FindObjectsOfTypeAll<T>().FirstOrDefault(o => o.name == path);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _active = true;
        internal Scene SceneOf;
        public string tag = "Untagged";
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            SceneOf = SceneManager.GetActiveScene();
            bool rect = components.Contains(typeof(RectTransform));
            Components.Add(rect ? new RectTransform() : new Transform());
            Components[0].Attach(this);
            foreach (var t in components.Where(t => t != typeof(Transform) && t != typeof(RectTransform))) AddComponent(t);
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public Scene scene => transform.root.gameObject.SceneOf;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Activating only runs Awake on components not yet awoken, and deactivating sends nothing.
        /// Unity also sends OnEnable on each activation and OnDisable on each deactivation.
        /// </summary>
        public void SetActive(bool on)
        {
            if (_active == on) return;
            _active = on;
            if (on) AwakeTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) && transform is not RectTransform)
            {
                var old = transform;
                var rt = new RectTransform();
                rt.Attach(this);
                rt.TakeOver(old);
                Components[0] = rt;
                old.MarkDestroyed();
                return rt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            Components.Add(c);
            if (activeInHierarchy && c is MonoBehaviour mb) mb.Awaken();
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb) mb.Message("OnDestroy");
            Components.Remove(c);
            c.MarkDestroyed();
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) => Components.FirstOrDefault(c => t.IsInstanceOfType(c) && c);
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null && (c as Object); }
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect<T>(GameObject go, bool inactive, List<T> list)
        {
            if (!inactive && !go.activeInHierarchy) return;
            list.AddRange(go.Components.OfType<T>());
            foreach (var child in go.transform.Children.ToList()) Collect(child.gameObject, inactive, list);
        }
        /// <summary>
        /// includeInactive is ignored, and the parameterless overload below also searches inactive
        /// parents, while Unity's default skips inactive objects.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentInParent<T>();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null && (c as Object)) return c; }
            return default;
        }
        public bool CompareTag(string t) => tag == t;

        /// <summary>
        /// Only an exact name matches here, while Unity also accepts a path with '/' separators.
        /// </summary>
        public static GameObject Find(string name)
        {
            lock (Alive) return Alive.OfType<GameObject>().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        }

        public void SendMessage(string method, SendMessageOptions options = SendMessageOptions.RequireReceiver) { foreach (var mb in Components.OfType<MonoBehaviour>().ToList()) mb.Message(method); }

        internal void DestroyTree()
        {
            foreach (var child in transform.Children.ToList()) child.gameObject.DestroyTree();
            // OnDestroy goes to every behaviour, even ones never awoken, and no OnDisable comes
            // before it. Unity sends OnDestroy only to objects that were once active, after
            // OnDisable.
            foreach (var c in Components.ToList()) { if (c is MonoBehaviour mb) mb.Message("OnDestroy"); c.MarkDestroyed(); }
            transform.SetParent(null, false);
            MarkDestroyed();
        }

        internal GameObject CopyTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { _active = _active, tag = tag, layer = layer };
            copy.Components.Clear();
            foreach (var c in Components)
            {
                var cc = c.Copy();
                cc.Attach(copy);
                copy.Components.Add(cc);
                map[c] = cc;
            }
            map[this] = copy;
            foreach (var child in transform.Children)
            {
                var childCopy = child.gameObject.CopyTree(map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (var mb in Components.OfType<MonoBehaviour>().ToList()) mb.Awaken();
            foreach (var child in transform.Children.ToList()) child.gameObject.AwakeTree();
        }

        internal void MoveToScene(Scene s) => SceneOf = s;
    }

    public class Component : Object
    {
        private GameObject _gameObject;
        internal void Attach(GameObject go) { _gameObject = go; }
        /// <summary>
        /// MemberwiseClone keeps the source's instance ID, so a copy's GetInstanceID and
        /// GetHashCode equal its original's, while Unity gives each copy a new ID. It also copies
        /// every field, private and non-serialized ones included, where Unity copies only
        /// serialized fields.
        /// </summary>
        internal virtual Component Copy() { var c = (Component)MemberwiseClone(); c.Destroyed = false; lock (Alive) Alive.Add(c); return c; }

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public override string name { get => _gameObject?.name ?? ""; set { if (_gameObject != null) _gameObject.name = value; } }
        public string tag => _gameObject.tag;
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => _gameObject.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => _gameObject.TryGetComponent(out c);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>();
        public bool CompareTag(string t) => _gameObject.CompareTag(t);
    }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new();
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 eulerAngles, localEulerAngles;

        internal override Component Copy()
        {
            var t = (Transform)base.Copy();
            typeof(Transform).GetField(nameof(Children), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(t, new List<Transform>());
            t._parent = null;
            return t;
        }

        internal void TakeOver(Transform old)
        {
            localPosition = old.localPosition; localScale = old.localScale;
            var parent = old._parent;
            var index = parent != null ? parent.Children.IndexOf(old) : -1;
            if (parent != null) { parent.Children[index] = this; _parent = parent; }
            foreach (var c in old.Children) { c._parent = this; Children.Add(c); }
        }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// worldPositionStays is ignored and local values are always kept, so neither the parent
        /// setter nor the one-argument overload preserves world position as Unity's do.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is not null && p.Destroyed) p = null;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (p is null && gameObject) gameObject.MoveToScene(gameObject.SceneOf.IsValid() ? gameObject.SceneOf : SceneManager.GetActiveScene());
            else if (p is not null) gameObject.MoveToScene(p.gameObject.scene);
        }
        public int GetSiblingIndex() => _parent?.Children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int i)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Max(0, Math.Min(i, _parent.Children.Count)), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 position
        {
            // Rotation plays no part. With a parent at (10,0,0) and scale (2,2,1), a localPosition
            // of (3,1,0) gives world (16,2,0). The setter never divides z by scale. Unity also
            // applies each parent's rotation.
            get => _parent == null ? localPosition : _parent.position + Vector3.Scale(_parent.lossyScale, localPosition);
            set
            {
                if (_parent == null) { localPosition = value; return; }
                var s = _parent.lossyScale;
                var d = value - _parent.position;
                localPosition = new Vector3(s.x != 0 ? d.x / s.x : 0, s.y != 0 ? d.y / s.y : 0, d.z);
            }
        }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale; var d = p - position;
            return new Vector3(s.x != 0 ? d.x / s.x : 0, s.y != 0 ? d.y / s.y : 0, d.z);
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public Vector3 TransformPoint(Vector3 p) => position + Vector3.Scale(lossyScale, p);
        public void Translate(Vector3 d) => position += d;
        /// <summary>Walks the children by index as Unity does, so a child destroyed on the way shifts the rest.</summary>
        public IEnumerator GetEnumerator() { for (int i = 0; i < Children.Count; i++) yield return Children[i]; }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new(.5f, .5f), anchorMax = new(.5f, .5f), pivot = new(.5f, .5f);
        public Vector2 sizeDelta = new(100, 100);
        public Vector2 offsetMin, offsetMax;
        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
        public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal) sizeDelta = new Vector2(size, sizeDelta.y);
            else sizeDelta = new Vector2(sizeDelta.x, size);
        }
        public enum Axis { Horizontal, Vertical }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            // OnEnable and OnDisable fire on every change, even on an inactive object or before
            // Awake. Unity sends them only while the game object is active.
            set { if (_enabled == value) return; _enabled = value; if (this is MonoBehaviour mb) mb.Message(value ? "OnEnable" : "OnDisable"); }
        }
        public bool isActiveAndEnabled => enabled && gameObject && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> Stack = new();
        internal object Waiting;
        internal MonoBehaviour Owner;
        internal bool Done;
    }

    public class YieldInstruction { }
    public class WaitForEndOfFrame : YieldInstruction { }
    public class WaitForFixedUpdate : YieldInstruction { }
    /// <summary>
    /// The end time is fixed when the instance is built, so a cached instance yielded again does
    /// not wait. Unity times it from the yield.
    /// </summary>
    public class WaitForSeconds : YieldInstruction { internal readonly float Until; public WaitForSeconds(float s) { Until = Time.time + s; } }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _until;
        public WaitForSecondsRealtime(float s) { _until = Time.realtimeSinceStartup + s; }
        public override bool keepWaiting => Time.realtimeSinceStartup < _until;
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _f;
        public WaitUntil(Func<bool> f) { _f = f; }
        public override bool keepWaiting => !_f();
    }
    public class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _f;
        public WaitWhile(Func<bool> f) { _f = f; }
        public override bool keepWaiting => _f();
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> All = new();
        internal readonly List<Coroutine> Routines = new();
        private bool _awake, _started;

        internal void Awaken()
        {
            if (_awake) return;
            _awake = true;
            lock (All) All.Add(this);
            Message("Awake");
            if (enabled) Message("OnEnable");
        }

        internal void Message(string method)
        {
            var m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            m?.Invoke(this, null);
        }

        internal void Frame(string method)
        {
            if (!this || !isActiveAndEnabled) return;
            // Start runs just before this behaviour's own first Update, so one object's Update can
            // come before another's Start in the same frame. Unity runs all pending Starts before
            // any Update.
            if (!_started) { _started = true; Message("Start"); }
            Message(method);
        }

        /// <summary>
        /// There is no activity check here, while Unity refuses to start a coroutine on an inactive
        /// object and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { Owner = this };
            co.Stack.Push(routine);
            Routines.Add(co);
            Engine.Step(co);
            return co;
        }
        public void StopCoroutine(Coroutine co) { if (co != null) { co.Done = true; Routines.Remove(co); } }
        public void StopCoroutine(IEnumerator routine) { foreach (var co in Routines.Where(c => c.Stack.Contains(routine)).ToList()) StopCoroutine(co); }
        public void StopAllCoroutines() { foreach (var co in Routines.ToList()) StopCoroutine(co); }
        public void Invoke(string method, float delay) => StartCoroutine(Later(method, delay));
        private IEnumerator Later(string method, float delay) { yield return new WaitForSeconds(delay); Message(method); }
    }

    /// <summary>The stand-in's frame loop; a host (the example, a test) calls Frame once per frame.</summary>
    public static class Engine
    {
        public static void Frame(float dt = 1f / 60f)
        {
            Time.Advance(dt);
            List<MonoBehaviour> all;
            lock (MonoBehaviour.All) { MonoBehaviour.All.RemoveAll(m => !m); all = MonoBehaviour.All.ToList(); }
            foreach (var mb in all) mb.Frame("Update");
            // Only active and enabled behaviours step their coroutines, so disabling a component
            // pauses them and deactivating its object pauses rather than stops them. In Unity,
            // disabling leaves them running and deactivating stops them. A routine started during
            // Update already passes its first yield null in this pass, a frame sooner than in
            // Unity.
            foreach (var mb in all.Where(m => m && m.isActiveAndEnabled))
                foreach (var co in mb.Routines.ToList()) Step(co);
            foreach (var mb in all) mb.Frame("LateUpdate");
            Input.EndFrame();
        }

        /// <summary>Runs a coroutine until its next wait.</summary>
        internal static void Step(Coroutine co)
        {
            while (!co.Done)
            {
                if (!Ready(co.Waiting)) return;
                co.Waiting = null;
                if (co.Stack.Count == 0) { co.Done = true; co.Owner.Routines.Remove(co); return; }
                var top = co.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogError("Coroutine failed: " + e); co.Done = true; co.Owner.Routines.Remove(co); return; }
                if (!more) { co.Stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested and not CustomYieldInstruction) { co.Stack.Push(nested); continue; }
                co.Waiting = y ?? Frame1;
                // WaitForEndOfFrame and WaitForFixedUpdate both just resume at the next frame's
                // coroutine pass. Unity resumes them at the end of this frame or in the physics
                // step.
                if (!Ready(co.Waiting) || ReferenceEquals(co.Waiting, Frame1) || co.Waiting is WaitForEndOfFrame or WaitForFixedUpdate) return;
            }
        }

        private static readonly object Frame1 = new();

        private static bool Ready(object w) => w switch
        {
            null => true,
            Coroutine c => c.Done,
            WaitForSeconds s => Time.time >= s.Until,
            CustomYieldInstruction c => !c.keepWaiting,
            AsyncOperation a => a.isDone,
            _ => true,
        };
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone = true;
        public float progress = 1f;
        public bool allowSceneActivation = true;
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeScale = 1f;
        public static int frameCount { get; private set; }
        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            unscaledTime += dt;
            time += deltaTime;
            frameCount++;
        }
    }

    public static class Debug
    {
        public static void Log(object o) => Console.Error.WriteLine(o);
        public static void LogWarning(object o) => Console.Error.WriteLine(o);
        public static void LogError(object o) => Console.Error.WriteLine(o);
    }

    public class Sprite : Object
    {
        public Rect rect = new(0, 0, 100, 100);
        public float pixelsPerUnit = 100f;
        public Vector2 pivot = new(50, 50);
        public Texture2D texture;
        public Bounds bounds => new(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit));
        public static Sprite Create(Texture2D tex, Rect rect, Vector2 pivot, float ppu = 100f) =>
            new() { texture = tex, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = ppu };
    }

    public class Texture2D : Object
    {
        public int width, height;
        public Texture2D(int w, int h) { width = w; height = h; }
    }

    public class Font : Object { }
}
