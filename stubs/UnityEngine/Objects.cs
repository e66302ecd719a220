// Stand-in of the Unity engine: objects, components and the scene they live in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// This Object has no == overload, so a destroyed object is not equal to null here, unlike in
    /// Unity.
    /// </summary>
    public class Object
    {
        public string name { get; set; } = "";
        internal bool destroyed;

        /// <summary>
        /// Destruction happens at once here, and the object leaves the scene immediately; Unity
        /// waits until the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null || obj.destroyed) return;
            obj.destroyed = true;
            if (obj is GameObject go)
            {
                GameObject.Scene.Remove(go);
                foreach (var c in go.Components.ToArray()) Destroy(c);
            }
            else if (obj is Component c)
            {
                c.gameObject.Components.Remove(c);
                if (c is MonoBehaviour mb) mb.Call("OnDestroy");
            }
        }

        public static T FindObjectOfType<T>() where T : Object =>
            GameObject.Scene.Where(go => go.activeSelf).SelectMany(go => go.Components).OfType<T>().FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Scene.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<Renderer>();
            go.AddComponent<Collider>();
            return go;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
    }

    public class Renderer : Component { public Material sharedMaterial; }
    public class Collider : Component { }

    public class Camera : Component
    {
        public float fieldOfView = 60f;
        /// <summary>
        /// The first active Camera found counts as main here; Unity takes an enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main => FindObjectOfType<Camera>();

        /// A plain perspective projection: pixels from the bottom left, z the depth in front.
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            var p = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            float f = Screen.height * 0.5f / MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(Screen.width * 0.5f + p.x / p.z * f, Screen.height * 0.5f + p.y / p.z * f, p.z);
        }
    }

    public class Shader
    {
        public string name;
        /// <summary>
        /// Find never gives null here; Unity gives null for a shader name it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { }
        public bool HasProperty(string property) => true;
        public void SetColor(string property, Color color) { }
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { }
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public class AsyncOperation
    {
        public virtual bool isDone => true;
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        public void StartCoroutine(IEnumerator routine) => Player.StartRoutine(this, routine);

        /// Calls a message method by name, as Unity does, whatever its access.
        internal void Call(string message)
        {
            var method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"{GetType().Name}.{message}: {e.InnerException}"); }
        }
    }
}

namespace UnityEngine.Rendering
{
    public static class GraphicsSettings
    {
        public static object currentRenderPipeline => null;
    }
}
