// Stand-in for UnityEngine: the object model (objects, components, game objects), the math types,
// rigid bodies and the real-time clock, with only the members the plugin and the stand-in game use.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;

        // Calls the named method on this object, as Unity calls Awake, Update and OnDestroy.
        public void SendMessage(string methodName)
        {
            // Only this component is searched and a missing method is silently skipped, whereas
            // Unity calls the method on every MonoBehaviour of the game object and by default logs
            // an error when none has it.
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Transform
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private readonly List<GameObject> _children = new List<GameObject>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public Transform transform { get; } = new Transform();
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            // No Awake runs here, unlike Unity's AddComponent, so callers send it themselves
            // through SendMessage.
            var component = new T { gameObject = this };
            _components.Add(component);
            return component;
        }

        public void AddChild(GameObject child) => _children.Add(child);

        public T GetComponent<T>() where T : Component => (T)GetComponent(typeof(T));

        public Component GetComponent(Type type) => _components.Find(type.IsInstanceOfType);

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!activeSelf && !includeInactive)
                return null;
            Component own = GetComponent(type);
            if (own != null)
                return own;
            foreach (GameObject child in _children)
            {
                Component found = child.GetComponentInChildren(type, includeInactive);
                if (found != null)
                    return found;
            }
            return null;
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
    }

    public struct Vector3 : IEquatable<Vector3>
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

        public static Vector3 zero => default;
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        /// <summary>
        /// This is an exact comparison, unlike Unity, where == also treats vectors closer than 1e-5
        /// as equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
        public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);

        public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is Vector3 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion : IEquatable<Quaternion>
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        /// <summary>
        /// This compares exactly, component by component, unlike Unity, where == compares by dot
        /// product with a tolerance.
        /// </summary>
        public static bool operator ==(Quaternion a, Quaternion b) => a.Equals(b);
        public static bool operator !=(Quaternion a, Quaternion b) => !a.Equals(b);

        public bool Equals(Quaternion other) => x == other.x && y == other.y && z == other.z && w == other.w;
        public override bool Equals(object obj) => obj is Quaternion other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double _skipped;

        public static double realtimeSinceStartupAsDouble => Clock.Elapsed.TotalSeconds + _skipped;

        // Stand-in only: lets a test or the example move the clock on instead of waiting.
        public static void Skip(double seconds) => _skipped += seconds;
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
    }
}
