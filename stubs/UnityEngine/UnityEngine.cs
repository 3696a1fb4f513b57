// Stand-in for the Unity engine (UnityEngine), not Unity's code: only the members that the launcher
// scripts call, the host's few (new GameObject, AddComponent, dataPath's setter) and the frame loop.
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace UnityEngine
{
    public class Component
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class MonoBehaviour : Component
    {
        public void StartCoroutine(IEnumerator routine) => PlayerLoop.StartCoroutine(routine);
    }

    public class Transform : Component
    {
        public Quaternion rotation = Quaternion.Euler(0, 0, 0);
    }

    public class GameObject
    {
        public string name;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }
        readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            PlayerLoop.pending.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Only the flag changes: scripts on a hidden object still get Start, Update and
        /// coroutines, unlike Unity, which stops them.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public void SendMessage(string methodName)
        {
            if (components.Count(component => PlayerLoop.Call(component, methodName)) == 0)
                Console.WriteLine($"SendMessage {methodName} has no receiver!");
        }
    }

    public struct Quaternion
    {
        System.Numerics.Quaternion value;

        public static Quaternion Euler(float x, float y, float z) => new()
        {
            value = System.Numerics.Quaternion.CreateFromYawPitchRoll(y * MathF.PI / 180, x * MathF.PI / 180, z * MathF.PI / 180)
        };

        public static Quaternion operator *(Quaternion a, Quaternion b) => new() { value = a.value * b.value };
    }

    public static class Screen
    {
        /// <summary>
        /// Does nothing here, unlike Unity, which resizes the player window.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen) { }
    }

    public static class Application
    {
        internal static bool quitting;
        public static string dataPath { get; set; }
        public static void Quit() => quitting = true;
        public static void OpenURL(string url) => Console.WriteLine("OpenURL " + url);
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Public properties are written too, unlike Unity, which writes only serializable fields.
        /// </summary>
        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj);

        public static T FromJson<T>(string json)
        {
            var obj = (T)RuntimeHelpers.GetUninitializedObject(typeof(T));
            try { JsonConvert.PopulateObject(json, obj); }
            catch (JsonException e) { throw new ArgumentException(e.Message, e); }
            return obj;
        }
    }

    public class YieldInstruction
    {
        internal Func<bool> keepWaiting = () => false;
    }

    public class AsyncOperation : YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        public WaitForSeconds(float seconds)
        {
            // Counts wall-clock time, unlike Unity, which counts scaled game time.
            var until = DateTime.Now.AddSeconds(seconds);
            keepWaiting = () => DateTime.Now < until;
        }
    }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    // The engine's frame loop: Start once for each script in the order they were added, before its
    // first Update; Update every frame; then each coroutine whose yield is over goes on to its next one.
    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> pending = new();
        static readonly List<MonoBehaviour> behaviours = new();
        static readonly List<IEnumerator> coroutines = new();

        // A new scene: no scripts, no coroutines, not quitting.
        public static void Clear()
        {
            pending.Clear();
            behaviours.Clear();
            coroutines.Clear();
            Application.quitting = false;
        }

        // Runs frames until Application.Quit or stop(), which is asked after each frame; true if it quit.
        public static bool Run(Func<bool> stop)
        {
            do
            {
                var waiting = coroutines.ToArray();
                foreach (var behaviour in pending.ToArray())
                {
                    pending.Remove(behaviour);
                    behaviours.Add(behaviour);
                    Call(behaviour, "Start");
                }
                foreach (var behaviour in behaviours.ToArray()) Call(behaviour, "Update");
                foreach (var routine in waiting)
                    if (!(routine.Current is YieldInstruction yield && yield.keepWaiting()) && !Step(routine))
                        coroutines.Remove(routine);
                Thread.Sleep(15);
            } while (!stop() && !Application.quitting);
            return Application.quitting;
        }

        internal static void StartCoroutine(IEnumerator routine)
        {
            if (Step(routine)) coroutines.Add(routine);
        }

        static bool Step(IEnumerator routine)
        {
            try { return routine.MoveNext(); }
            catch (Exception e) { Console.WriteLine(e); return false; }
        }

        // Calls the script's method of that name, as Unity's messages do; false if it has none.
        internal static bool Call(object target, string name)
        {
            var method = target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            try { method?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Console.WriteLine(e); }
            return method != null;
        }
    }
}

// Only the namespace is used (a using in three scripts); nothing in it is called.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
