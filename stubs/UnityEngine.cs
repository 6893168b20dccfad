// Stand-in for the engine's GameObject side (UnityEngine) and its input system
// (UnityEngine.InputSystem): GameObjects with components, Instantiate, Destroy, MonoBehaviour,
// Transform, the vector types, Debug.LogError to standard error, Random.Range, the attributes the
// project uses, and input actions whose values the host sets as the keyboard and mouse. Leaves out
// scenes, rendering, physics, messages such as Awake and Update, serialization and input bindings.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<GameObject> LiveGameObjects = new List<GameObject>();
        internal bool m_Destroyed;

        public string name;

        /// <summary>
        /// A copy of a GameObject with copies of its components.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject gameObject = original as GameObject;
            GameObject copy = new GameObject(gameObject.name);
            copy.transform.SetPositionAndRotation(gameObject.transform.position, gameObject.transform.rotation);
            foreach (Component component in gameObject.m_Components.Skip(1))
            {
                Component componentCopy = (Component)component.MemberwiseClone();
                componentCopy.gameObject = copy;
                copy.m_Components.Add(componentCopy);
            }
            return copy as T;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            (copy as GameObject)?.transform.SetPositionAndRotation(position, rotation);
            return copy;
        }

        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                LiveGameObjects.Remove(gameObject);
                foreach (Component component in gameObject.m_Components)
                    component.m_Destroyed = true;
            }
            obj.m_Destroyed = true;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return LiveGameObjects.SelectMany(g => g.m_Components.Prepend<Object>(g)).OfType<T>().ToArray();
        }

        /// <summary>
        /// A destroyed object compares equal to null.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            return ReferenceEquals(a, b) || (a is null || a.m_Destroyed) && (b is null || b.m_Destroyed);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();
    }

    public enum FindObjectsSortMode
    {
        None
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            m_Components.Add(new Transform { gameObject = this });
            LiveGameObjects.Add(this);
        }

        public Transform transform => (Transform)m_Components[0];

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            m_Components.Add(component);
            return component;
        }

        public T GetComponent<T>() => m_Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator *(Vector2 v, float d) => new Vector2(v.x * d, v.y * d);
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

        public static Vector3 zero => default;
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
    }

    public static class Mathf
    {
        public const float Rad2Deg = 57.29578f;
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Random
    {
        private static readonly System.Random s_Random = new System.Random();

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (float)s_Random.NextDouble() * (maxInclusive - minInclusive);
        }
    }

    public enum RuntimeInitializeLoadType
    {
        AfterAssembliesLoaded
    }

    /// <summary>
    /// The stand-in's default-world start calls each method that carries it, once.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }
}

namespace UnityEngine.Serialization
{
    /// <summary>
    /// Present so that the namespace exists; the project uses nothing from it.
    /// </summary>
    internal static class SerializationNamespace
    {
    }
}

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value,
        Button
    }

    public class InputAction
    {
        public readonly string name;
        public readonly InputActionType type;
        public readonly string expectedControlType;
        internal object m_Value;
        internal bool m_Pressed;

        public InputAction(string name, InputActionType type = InputActionType.Value, string expectedControlType = "Axis")
        {
            this.name = name;
            this.type = type;
            this.expectedControlType = expectedControlType;
            InputSystem.Actions[name] = this;
        }

        public bool enabled { get; private set; }

        public void Enable() => enabled = true;

        public TValue ReadValue<TValue>() where TValue : struct => enabled && m_Value is TValue value ? value : default;

        public bool WasPressedThisFrame() => enabled && m_Pressed;
    }

    /// <summary>
    /// The host's side: it plays the keyboard and mouse by setting action values.
    /// </summary>
    public static class InputSystem
    {
        internal static readonly Dictionary<string, InputAction> Actions = new Dictionary<string, InputAction>();

        /// <summary>
        /// Sets an action's value: one number for an axis or a button, two for a Vector2. A
        /// nonzero value presses a button until the next Update. False for an unknown action or
        /// a value of the wrong size.
        /// </summary>
        public static bool SetValue(string actionName, float[] value)
        {
            if (!Actions.TryGetValue(actionName, out InputAction action) || value.Length != (action.expectedControlType == "Vector2" ? 2 : 1))
                return false;
            action.m_Value = value.Length == 2 ? new Vector2(value[0], value[1]) : value[0];
            action.m_Pressed = action.type == InputActionType.Button && value[0] != 0f;
            return true;
        }

        /// <summary>
        /// Ends the frame: presses are over and buttons are released.
        /// </summary>
        public static void Update()
        {
            foreach (InputAction action in Actions.Values)
            {
                action.m_Pressed = false;
                if (action.type == InputActionType.Button)
                    action.m_Value = 0f;
            }
        }
    }
}
