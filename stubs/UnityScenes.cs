// Stand-in for the host: scenes, input and the canvas pieces of UnityEngine (not Unity itself).
// SceneManager.LoadScene swaps the active scene at once: the old scene's objects are destroyed
// (DontDestroyOnLoad ones stay) and sceneLoaded / activeSceneChanged fire.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal int Handle;
        internal string Name;
        public string name => Name ?? "";
        public int handle => Handle;
        /// <summary>
        /// Returns the handle, unlike Unity, which gives the scene's position in the build
        /// settings.
        /// </summary>
        public int buildIndex => Handle;
        public bool isLoaded { get { var h = Handle; return h != 0 && SceneManager.Loaded.Any(s => s.Handle == h); } }
        public bool IsValid() => Handle != 0;
        public GameObject[] GetRootGameObjects()
        {
            var h = Handle;
            lock (Object.Alive)
                return Object.Alive.OfType<GameObject>().Where(g => g.transform.parent == null && g.SceneOf.Handle == h).ToArray();
        }
        public bool Equals(Scene o) => Handle == o.Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => Handle;
        public static bool operator ==(Scene a, Scene b) => a.Handle == b.Handle;
        public static bool operator !=(Scene a, Scene b) => a.Handle != b.Handle;
    }

    public static class SceneManager
    {
        private static int _next = 1;
        internal static readonly List<Scene> Loaded = new() { new Scene { Handle = 1, Name = "Init" } };
        internal static readonly Scene DontDestroyScene = new() { Handle = -1, Name = "DontDestroyOnLoad" };
        private static Scene _active = Loaded[0];

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        public static event Action<Scene> sceneUnloaded;

        public static int sceneCount => Loaded.Count;
        public static Scene GetSceneAt(int i) => Loaded[i];
        public static Scene GetActiveScene() => _active;
        public static Scene GetSceneByName(string name) => Loaded.FirstOrDefault(s => s.name == name);
        public static void MoveGameObjectToScene(GameObject go, Scene s) => go.MoveToScene(s);
        /// <summary>
        /// Returns true and raises the event even for a scene that is not loaded, unlike Unity,
        /// which returns false.
        /// </summary>
        public static bool SetActiveScene(Scene s) { var old = _active; _active = s; activeSceneChanged?.Invoke(old, s); return true; }

        public static void LoadScene(string name, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var scene = new Scene { Handle = ++_next, Name = name };
            if (mode == LoadSceneMode.Single)
                foreach (var old in Loaded.ToList()) Unload(old);
            Loaded.Add(scene);
            if (mode == LoadSceneMode.Single) SetActiveScene(scene);
            sceneLoaded?.Invoke(scene, mode);
        }

        public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // Loads at once before returning, unlike Unity, which finishes the load on a later
            // frame.
            LoadScene(name, mode);
            return new AsyncOperation();
        }

        public static AsyncOperation UnloadSceneAsync(string name)
        {
            var s = GetSceneByName(name);
            if (s.IsValid()) Unload(s);
            return new AsyncOperation();
        }

        private static void Unload(Scene s)
        {
            foreach (var root in s.GetRootGameObjects()) Object.DestroyImmediate(root);
            Loaded.RemoveAll(x => x.Handle == s.Handle);
            sceneUnloaded?.Invoke(s);
        }
    }
}

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    /// <summary>Keys pressed for one frame: a host calls Press, the next Engine.Frame sees GetKeyDown, then it clears.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new();
        public static void Press(KeyCode key) => Down.Add(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        /// <summary>
        /// Sees only this frame's presses, unlike Unity, which stays true while the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => Down.Contains(key);
        public static bool anyKeyDown => Down.Count > 0;
        internal static void EndFrame() => Down.Clear();
        /// <summary>
        /// Always 0 for any axis name.
        /// </summary>
        public static float GetAxisRaw(string axis) => 0f;
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public bool overrideSorting;
        public float scaleFactor = 1f;
        /// <summary>
        /// A fixed 1920 by 1080 rectangle, whatever the screen size.
        /// </summary>
        public Rect pixelRect => new(0, 0, 1920, 1080);
    }

    public class CanvasRenderer : Component { }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 local)
        {
            local = (Vector2)rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public class Camera : Behaviour
    {
        public static Camera main { get; set; }
        public float orthographicSize = 8.4f;
        public float aspect = 16f / 9f;
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var c = transform.position;
            float h = orthographicSize, w = h * aspect;
            return new Vector3((p.x - c.x + w) / (2 * w), (p.y - c.y + h) / (2 * h), p.z);
        }
    }

    public class SpriteRenderer : Behaviour
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class Renderer : Behaviour { }

    public class Animator : Behaviour { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        /// <summary>
        /// Play and Stop do nothing here.
        /// </summary>
        public void Play() { }
        public void Stop() { }
    }

    public class AudioClip : Object { }
}
