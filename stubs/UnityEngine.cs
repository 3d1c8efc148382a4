// Stand-in for the Unity engine, UI, TextMeshPro and Input System: objects and the player loop, no rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public static implicit operator bool(Object obj) => obj != null && !obj.destroyed;

        public static GameObject Instantiate(GameObject original, Transform parent) => Engine.Instantiate(original, parent, original.transform.position);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => Engine.Instantiate(original, null, position);

        /// <summary>
        /// Does nothing here; Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Destruction takes effect at once here; Unity defers it to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToList()) Destroy(child.gameObject);
                foreach (Component each in gameObject.components.ToList()) Destroy(each);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                Engine.Send(component, "OnDisable");
                Engine.Send(component, "OnDestroy");
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool asset;

        public GameObject()
        {
            Engine.objects.Add(this);
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new() => Engine.Attach(this, new T(), !asset);

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() where T : Component =>
            GetComponent<T>() ?? transform.children.Select(child => child.gameObject.GetComponentInChildren<T>()).FirstOrDefault(found => found != null);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : Component => gameObject.GetComponentInChildren<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        /// <summary>
        /// A plain value with no parent offset, where Unity's position is in world space through
        /// the parent chain.
        /// </summary>
        public Vector3 position;
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        /// <summary>
        /// Runs to the first yield at once and returns nothing; whatever is yielded, Engine.Frame
        /// resumes the routine next frame, whereas Unity honours waits such as WaitForSeconds and
        /// returns a Coroutine.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) Engine.routines.Add((this, routine));
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class CanvasGroup : Component
    {
        public float alpha = 1;
    }

    public class Texture : Object { }

    public enum TextureFormat { RGBA32 }

    public class Texture2D : Texture
    {
        /// <summary>
        /// Keeps no pixels: size, format and data are ignored.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { }
        public void LoadRawTextureData(byte[] data) { }
        public void Apply() { }
    }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    public class SerializeField : Attribute { }

    public class CreateAssetMenuAttribute : Attribute
    {
        public string menuName;
    }

    public record struct Vector2(float x, float y);

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 zero => default;
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color white => new Color(1, 1, 1, 1);
    }

    public static class Debug
    {
        public static void Log(object message, Object context = null) => Console.WriteLine(message);
        public static void LogWarning(object message, Object context = null) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message, Object context = null) => Console.WriteLine("Error: " + message);
    }

    public static class Time
    {
        /// <summary>
        /// Fixed at 0.1 seconds per Engine.Frame, unlike Unity's measured frame time.
        /// </summary>
        public static float deltaTime => 0.1f;
    }

    public enum KeyCode { T }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => keys.Contains(key);
        public static void Press(KeyCode key) => keys.Add(key); // stand-in only
    }

    public static class Random
    {
        public static int Range(int minInclusive, int maxExclusive) => System.Random.Shared.Next(minInclusive, maxExclusive);
    }

    // Stand-in only: what the Unity editor and player loop do with a scene.
    public static class Engine
    {
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine)> routines = new List<(MonoBehaviour, IEnumerator)>();

        public static GameObject Asset()
        {
            GameObject asset = new GameObject { asset = true };
            objects.Remove(asset);
            return asset;
        }

        public static void Frame()
        {
            foreach (MonoBehaviour behaviour in Behaviours().Where(behaviour => !behaviour.started))
            {
                behaviour.started = true;
                Send(behaviour, "Start");
            }
            foreach (MonoBehaviour behaviour in Behaviours())
                if (behaviour) Send(behaviour, "Update");
            foreach (var running in routines.ToList())
                if (!running.owner || !running.routine.MoveNext()) routines.Remove(running);
            Input.keys.Clear();
        }

        public static void Quit()
        {
            foreach (MonoBehaviour behaviour in Behaviours())
                if (behaviour) Send(behaviour, "OnApplicationQuit");
            foreach (GameObject gameObject in objects.ToList()) Object.Destroy(gameObject);
            objects.Clear();
        }

        internal static void Send(object target, string message, params object[] args) =>
            target.GetType().GetMethod(message, Members)?.Invoke(target, args);

        internal static T Attach<T>(GameObject gameObject, T component, bool wake) where T : Component
        {
            component.gameObject = gameObject;
            gameObject.components.Add(component);
            if (wake) Wake(component);
            return component;
        }

        internal static GameObject Instantiate(GameObject original, Transform parent, Vector3 position)
        {
            List<Component> fresh = new List<Component>();
            GameObject copy = Clone(original, parent, fresh);
            copy.transform.position = position;
            fresh.ForEach(Wake);
            return copy;
        }

        static List<MonoBehaviour> Behaviours() => objects.Where(gameObject => gameObject).SelectMany(gameObject => gameObject.components).OfType<MonoBehaviour>().ToList();

        static void Wake(Component component)
        {
            Send(component, "Awake");
            if (component) Send(component, "OnEnable");
        }

        static GameObject Clone(GameObject original, Transform parent, List<Component> fresh)
        {
            GameObject copy = new GameObject();
            parent?.children.Add(copy.transform);
            copy.transform.position = original.transform.position;
            foreach (Component component in original.components.Where(component => component is not Transform))
            {
                // Fields are copied by reference, so a field pointing at an object inside the
                // original still points there; Unity remaps such references to the clone's own
                // objects.
                Component instance = (Component)Activator.CreateInstance(component.GetType());
                foreach (FieldInfo field in component.GetType().GetFields(Members))
                    if (field.IsPublic || field.IsDefined(typeof(SerializeField))) field.SetValue(instance, field.GetValue(component));
                fresh.Add(Attach(copy, instance, false));
            }
            foreach (Transform child in original.transform.children) Clone(child.gameObject, copy.transform, fresh);
            return copy;
        }
    }
}

namespace UnityEngine.UI
{
    public class RawImage : Component
    {
        public Texture texture;
        public Color color = Color.white;
    }
}

namespace UnityEngine.InputSystem
{
    public class PlayerInput : Component { }

    public class InputAction
    {
        public record struct CallbackContext(object value)
        {
            public T ReadValue<T>() => (T)value;
        }
    }
}

namespace UnityEngine.Assertions { }

namespace UnityEngine.Serialization { }

namespace TMPro
{
    public class TMP_Text : UnityEngine.Component
    {
        public string text;
    }
}
