// Stand-in for the engine's scene objects: Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform and Camera. Destroyed objects compare equal to null, as in the engine.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        HideAndDontSave
    }

    public enum FindObjectsSortMode
    {
        None
    }

    public class Object
    {
        private static int nextInstanceId;
        private readonly int instanceId = ++nextInstanceId;
        private bool destroyed;

        /// <summary>Every live component in the scene, in creation order.</summary>
        internal static readonly List<Component> Live = new List<Component>();

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            // Destruction takes effect at once here, so the object reads as null straight away.
            // Unity defers the actual destruction until after the current Update loop.
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                // Only this object's own components are destroyed. Unlike Unity, objects parented
                // under it stay alive.
                foreach (Component component in gameObject.Components.ToArray()) Destroy(component);
                return;
            }
            Component destroyedComponent = (Component)obj;
            Live.Remove(destroyedComponent);
            destroyedComponent.gameObject.Components.Remove(destroyedComponent);
            if (destroyedComponent is MonoBehaviour behaviour) behaviour.SendMessage("OnDestroy");
        }

        /// <summary>
        /// Does nothing in this stub, whereas Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = new List<T>();
            foreach (Component component in Live)
                if (component is T match && component.gameObject.activeInHierarchy) found.Add(match);
            return found.ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aMissing = a is null || a.destroyed;
            bool bMissing = b is null || b.destroyed;
            return aMissing || bMissing ? aMissing && bMissing : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object obj ? this == obj : other is null && destroyed;
        public override int GetHashCode() => instanceId;
    }

    public sealed class GameObject : Object
    {
        private bool activeSelf = true;
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)Components[0];

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Creates the component and, for a behaviour, calls its Awake.</summary>
        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), nonPublic: true);
            component.gameObject = this;
            component.name = name;
            Components.Add(component);
            Live.Add(component);
            // Awake runs even on an inactive object and OnEnable is never called. Unity waits
            // until the object is active to call Awake and follows it with OnEnable.
            if (component is MonoBehaviour behaviour) behaviour.SendMessage("Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in Components)
                if (component is T match) return match;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        /// <summary>Looks on this object first, then up its parents.</summary>
        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls the engine message of that name, if this behaviour declares one.</summary>
        internal void SendMessage(string message)
        {
            (Type, string) key = (GetType(), message);
            if (!Messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type type = GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            method?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    /// <summary>Positions are world positions; the parent only links objects for hierarchy queries.</summary>
    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Transform parent { get; set; }
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform current = this; current != null; current = current.parent)
                if (current == other) return true;
            return false;
        }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// A fixed 16:9 value, whereas Unity derives a camera's aspect from its viewport size.
        /// </summary>
        public float aspect { get; set; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.3f;
    }
}
