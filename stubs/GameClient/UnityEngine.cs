// Stand-in for UnityEngine's core (UnityEngine.CoreModule): the clock, screen, maths, scene objects and their
// components. Every live Object is kept in one list, which the finders search; positions are world positions.
// The host does the engine's part: it advances Time.realtimeSinceStartup, calls Awake, Update and
// OnApplicationQuit, and resumes the coroutines waiting in MonoBehaviour.EndOfFrame after each frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float realtimeSinceStartup;
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);

        public static int Max(int a, int b) => Math.Max(a, b);

        public static float Min(float a, float b) => Math.Min(a, b);

        public static int Min(int a, int b) => Math.Min(a, b);

        public static float Abs(float f) => Math.Abs(f);

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public enum HideFlags
    {
        HideAndDontSave = 61
    }

    public class Object
    {
        internal static readonly List<Object> All = new List<Object>();

        public string name;
        public HideFlags hideFlags;

        public Object()
        {
            All.Add(this);
        }

        public static void Destroy(Object obj) => All.RemoveAll(o => o == obj || o is Component c && c.gameObject == obj);

        public static Object FindObjectOfType(Type type) => All.FirstOrDefault(type.IsInstanceOfType);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        public readonly Transform transform;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public bool activeInHierarchy => true;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            component.name = name;
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform => gameObject.transform;

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component => All.OfType<T>()
            .Where(c => c.transform.IsChildOf(transform))
            .ToArray();
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation;
        public Transform parent;

        public void SetParent(Transform parent, bool worldPositionStays) => this.parent = parent;

        internal bool IsChildOf(Transform other) => this == other || parent != null && parent.IsChildOf(other);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public sealed class WaitForEndOfFrame
    {
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Coroutines waiting for the end of the frame; the host resumes them.</summary>
        public static readonly List<IEnumerator> EndOfFrame = new List<IEnumerator>();

        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                EndOfFrame.Add(routine);
            }
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Bounds bounds;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));

        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
    }

    /// <summary>Carried, not applied: the stand-in's cameras look along +z.</summary>
    public struct Quaternion
    {
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards) => default(Quaternion);
    }

    public struct Bounds
    {
        public Vector3 center, extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 min => center - extents;

        public Vector3 max => center + extents;

        public void Encapsulate(Bounds bounds)
        {
            var low = Vector3.Min(min, bounds.min);
            var high = Vector3.Max(max, bounds.max);
            center = (low + high) * 0.5f;
            extents = (high - low) * 0.5f;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct RectInt
    {
        public int x, y, width, height;

        public RectInt(int x, int y, int width, int height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static implicit operator Color32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        private static byte ToByte(float value) => (byte)Math.Round(Mathf.Clamp(value, 0f, 1f) * 255f);
    }
}
