// Stand-in for the Unity engine (UnityEngine): a plain stand-in, not the engine.
// Only the members that this project calls; written from their callers here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// シーン上のオブジェクト
    /// </summary>
    public class Object
    {
        static readonly List<Object> liveObjects = new List<Object>();

        public static T FindObjectOfType<T>() where T : Object
        {
            // This also returns components on inactive GameObjects, unlike Unity, which skips them
            // by default.
            return liveObjects.OfType<T>().FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return liveObjects.OfType<T>().ToArray();
        }

        /// <summary>
        /// GameObject とそのコンポーネントをシーンから外す。有効なものは OnDisable が呼ばれる
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Runs at once and only accepts a GameObject, unlike Unity, which destroys at the end
            // of the frame, also accepts components and calls OnDestroy.
            foreach (var component in ((GameObject)obj).components)
            {
                if (component is Behaviour behaviour && behaviour.enabled)
                {
                    SendLifecycle(component, "OnDisable");
                }
                liveObjects.Remove(component);
            }
        }

        internal static void Register(Object obj)
        {
            liveObjects.Add(obj);
        }

        /// <summary>
        /// エンジンと同じく Awake, OnEnable などを名前で呼ぶ
        /// </summary>
        internal static void SendLifecycle(Object obj, string methodName)
        {
            obj.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(obj, null);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        /// <summary>
        /// 有効な GameObject なら Awake と OnEnable をすぐ呼ぶ。無効なら SetActive(true) まで待つ
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            component.gameObject = this;
            components.Add(component);
            Register(component);
            if (active)
            {
                enable(component);
            }
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public void SetActive(bool value)
        {
            if (active == value)
            {
                return;
            }
            active = value;
            foreach (var component in components)
            {
                if (value)
                {
                    enable(component);
                }
                else
                {
                    // Sent to every component, unlike Unity, which sends OnDisable only to enabled
                    // behaviours.
                    SendLifecycle(component, "OnDisable");
                }
            }
        }

        /// <summary>
        /// Awake は最初の一回だけ、OnEnable は有効になるたびに呼ぶ
        /// </summary>
        static void enable(Component component)
        {
            if (!component.awoken)
            {
                component.awoken = true;
                SendLifecycle(component, "Awake");
            }
            // OnEnable is sent even when a behaviour's enabled is false, unlike Unity.
            SendLifecycle(component, "OnEnable");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        internal bool awoken;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this sends no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Canvas : Behaviour
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeFieldAttribute : Attribute
    {
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>
        /// 起動してからの実時間(秒)
        /// </summary>
        public static float time
        {
            // Read fresh on each call, unlike Unity, where it holds one value for the whole frame
            // and follows timeScale.
            get { return (float)clock.Elapsed.TotalSeconds; }
        }
    }

    public static class Mathf
    {
        public static int Min(int a, int b)
        {
            return Math.Min(a, b);
        }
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

        public bool Equals(Vector3 other)
        {
            return x == other.x && y == other.y && z == other.z;
        }

        public override bool Equals(object obj)
        {
            return obj is Vector3 other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(x, y, z);
        }

        public static bool operator ==(Vector3 a, Vector3 b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(Vector3 a, Vector3 b)
        {
            return !a.Equals(b);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);
}
