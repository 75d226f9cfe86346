// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI): only the members the scripts call.
// It draws nothing. The host (example/, tests/) plays the engine: it sets Time.deltaTime, the
// device id, the input of the next GUI pass and the touch keyboard, and calls the behaviours.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static readonly List<Object> live = new List<Object>();
        public string name;

        /// <summary>
        /// Finds components of inactive objects too, unlike Unity, which by default skips objects
        /// that are not active.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            return live.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// The copy's behaviours get no Awake here, unlike Unity, which calls Awake on them when
        /// the copy is active.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)original.Clone();
        }

        /// <summary>
        /// Removes the object at once and sends no OnDestroy; Unity destroys at the end of the
        /// frame and calls OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                go.transform.SetParent(null);
                foreach (Transform child in go.transform.children.ToArray())
                    Destroy(child.gameObject);
                live.RemoveAll(o => o is Component c && c.gameObject == go);
            }
            live.Remove(obj);
        }

        internal virtual Object Clone()
        {
            return (Object)MemberwiseClone();
        }

        internal static void Register(Object obj)
        {
            live.Add(obj);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken;
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        Transform parent;

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
    }

    public class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();
        public Transform transform;
        public bool activeSelf = true;

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            components.Add(transform);
            foreach (Type type in types.Where(t => !typeof(Transform).IsAssignableFrom(t)))
                AddComponent(type);
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            Register(c);
            if (activeSelf)
                Wake();
            return c;
        }

        // Unity calls Awake once, when the behaviour is added to an active object or its object
        // is activated.
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value)
                Wake();
        }

        void Wake()
        {
            foreach (MonoBehaviour b in components.OfType<MonoBehaviour>().Where(b => !b.awoken).ToList())
            {
                b.awoken = true;
                Call(b, "Awake");
            }
        }

        // Calls the named message (Awake, Update, OnGUI, ...) on each behaviour of this object.
        public void SendMessage(string methodName)
        {
            foreach (MonoBehaviour b in components.OfType<MonoBehaviour>().ToList())
                Call(b, methodName);
        }

        static void Call(MonoBehaviour b, string methodName)
        {
            MethodInfo method = b.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                method?.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        internal override Object Clone()
        {
            GameObject copy = new GameObject(name, transform.GetType());
            copy.activeSelf = activeSelf;
            foreach (Component c in components.Where(c => !(c is Transform)))
            {
                Component cc = (Component)c.Clone();
                cc.gameObject = copy;
                copy.components.Add(cc);
                Register(cc);
            }
            foreach (Transform child in transform.children)
                ((GameObject)child.gameObject.Clone()).transform.SetParent(copy.transform);
            Register(copy);
            return copy;
        }
    }

    public static class Time
    {
        public static float deltaTime;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier = Environment.MachineName;
    }

    public static class Application
    {
        public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed values here; Unity reports the real screen or window size.
        /// </summary>
        public static int width = 1280;
        public static int height = 720;
    }

    // Kept as "key=value" lines in one small file, so settings survive a restart.
    public static class PlayerPrefs
    {
        public static string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SlimeChat", "PlayerPrefs.txt");
        static Dictionary<string, int> values;

        static Dictionary<string, int> Values => values ??= File.Exists(FilePath)
            ? File.ReadAllLines(FilePath).Select(l => l.Split('=')).ToDictionary(p => p[0], p => int.Parse(p[1]))
            : new Dictionary<string, int>();

        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out int v) ? v : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value;

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, Values.Select(p => p.Key + "=" + p.Value));
        }

        // Forgets what was read, as a new start of the program does.
        public static void Reload() => values = null;
    }

    public enum TouchScreenKeyboardType { Default }

    // The host types into the open keyboard (Current) and presses done or cancel.
    public class TouchScreenKeyboard
    {
        public static TouchScreenKeyboard Current;
        public string text;
        public bool done;
        public bool wasCanceled;

        /// <summary>
        /// Only the text is kept and nothing is shown; Unity opens the keyboard with these options.
        /// </summary>
        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType type, bool autocorrection, bool multiline, bool secure, bool alert, string textPlaceholder)
        {
            return Current = new TouchScreenKeyboard { text = text };
        }
    }

    // The device: Settings.Secure's "android_id" is SystemInfo.deviceUniqueIdentifier.
    public class AndroidJavaObject
    {
        /// <summary>
        /// Returns a new empty object for any method and arguments without calling anything, where
        /// Unity calls the Java method.
        /// </summary>
        public T Call<T>(string methodName, params object[] args) => (T)(object)new AndroidJavaObject();
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        readonly string className;

        public AndroidJavaClass(string className)
        {
            this.className = className;
        }

        public T GetStatic<T>(string fieldName) => (T)(object)new AndroidJavaObject();

        public T CallStatic<T>(string methodName, params object[] args)
        {
            if (className == "android.provider.Settings$Secure" && methodName == "getString" && Equals(args[1], "android_id"))
                return (T)(object)SystemInfo.deviceUniqueIdentifier;
            throw new NotSupportedException(className + "." + methodName);
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text = string.Empty;
    }

    public class InputField : Component
    {
        public string text = string.Empty;
        public bool isFocused;
    }

    public class Scrollbar : Component
    {
        public float value = 1f;
    }
}
