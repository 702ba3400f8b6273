/*
 * Stand-in for the Unity engine, which can't be had here: objects with their bool test, game objects
 * with components, and frames that move the unscaled time and call each Update.
 */
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// Here only null gives false. In Unity, a destroyed object also tests false.
        /// </summary>
        public static implicit operator bool(Object target) => target is not null;

        public static GameObject Instantiate(GameObject original)
        {
            // The copies join no live list and get no Awake, so Time.Frame never calls their
            // Update. Unity runs Awake on instantiated behaviours.
            var copy = new GameObject(original.name + "(Clone)");
            foreach (var component in original.components)
                copy.Add((Component)component.MemberwiseClone());
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> live = new();

        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = Add(new T());
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.live.Add(behaviour);
                behaviour.Call("Awake");
            }
            return component;
        }

        internal T Add<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => (T)components.Find(component => component is T);
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);

        public static float SqrMagnitude(Vector3 v) => v.x * v.x + v.y * v.y + v.z * v.z;
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }

        public static void Frame(float seconds)
        {
            unscaledTime += seconds;
            foreach (var behaviour in MonoBehaviour.live)
                behaviour.Call("Update");
        }
    }
}
