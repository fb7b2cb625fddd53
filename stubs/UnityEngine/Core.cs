// Stand-in for the Unity engine: the core members that the CrossPromo plugin calls, doing their real work.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// Gives false only for null; Unity also gives false for an object that has been destroyed.
        /// </summary>
        public static implicit operator bool(Object exists)
        {
            return exists != null;
        }
    }

    public class GameObject : Object
    {
        public string name;
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // Every object gets a RectTransform here, where a new Unity GameObject gets a plain
            // Transform.
            transform = AddComponent<RectTransform>();
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        public RectTransform transform { get; }

        public bool activeSelf { get; private set; } = true;

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            components.Add(component);
            // Awake here depends only on this object's own flag, while Unity waits until the
            // object and all its parents are active.
            if (activeSelf)
            {
                (component as MonoBehaviour)?.Awaken();
            }
            return component;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Activates or deactivates the object; Awake runs when it first becomes active.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            // Only Awake runs here, and only on this object's components; Unity also calls
            // OnEnable, and activation reaches the children too.
            if (value)
            {
                foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>().ToList())
                {
                    behaviour.Awaken();
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public RectTransform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        /// <summary>
        /// The component on this object, else on its nearest parent that has one.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T component = current.GetComponent<T>();
                if (component != null)
                {
                    return component;
                }
            }
            return default;
        }
    }

    public class Transform : Component
    {
        public Transform parent { get; set; }

        public Vector3 eulerAngles { get; set; }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }

        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);
    }

    public class CanvasGroup : Component
    {
        private float value = 1;

        /// <summary>
        /// Opacity, kept between 0 and 1 as Unity does.
        /// </summary>
        public float alpha
        {
            get { return value; }
            set { this.value = Math.Clamp(value, 0, 1); }
        }
    }

    public class Texture : Object
    {
        public int width { get; set; }

        public int height { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public Vector2 size
        {
            get { return new Vector2(width, height); }
            set { width = value.x; height = value.y; }
        }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }
    }

    public static class Time
    {
        /// <summary>
        /// Game time of one frame: the stand-in runs a steady 50 frames a second.
        /// </summary>
        public static float deltaTime => 0.02f;

        internal static double time;
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Runs a listener or an invoked method, logging its exception as Unity does.
        /// </summary>
        internal static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Log(e is TargetInvocationException ? e.InnerException : e);
            }
        }
    }

    public static class Application
    {
        /// <summary>
        /// The page URL, which the host sets; empty by default.
        /// </summary>
        public static string absoluteURL { get; set; } = string.Empty;

        public static void OpenURL(string url)
        {
            // Only prints the URL; nothing is opened, unlike Unity, which hands it to the browser
            // or system.
            Console.WriteLine("OpenURL " + url);
        }
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        public static T FromJson<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, options);
        }
    }

    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value)
        {
            fields.Add(new KeyValuePair<string, string>(fieldName, value));
        }
    }
}
