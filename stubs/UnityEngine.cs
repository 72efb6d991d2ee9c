// Stand-in for the Unity engine: only the members the plug-in and the start call. Nothing is
// drawn or heard; objects, components, parents, frames and keys are kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        private bool m_destroyed;

        /// <summary>False for a null or destroyed object, as Unity's own check.</summary>
        public static implicit operator bool(Object exists)
        {
            return !ReferenceEquals(exists, null) && !exists.m_destroyed;
        }

        /// <summary>Destroy an object; a GameObject takes its components and children with it.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction takes effect at once here, so the object reads as false straight after
            // the call and its components leave the list now; Unity only marks it and destroys it
            // at the end of the current frame.
            if (!obj) return;
            obj.m_destroyed = true;
            var component = obj as Component;
            if (component != null) { component.gameObject.m_components.Remove(component); return; }
            var gameObject = (GameObject)obj;
            foreach (Component part in gameObject.m_components) part.m_destroyed = true;
            foreach (Transform child in gameObject.transform.m_children.ToArray()) Destroy(child.gameObject);
            gameObject.transform.SetParent(null);
        }

        /// <summary>A new root object with a copy of each of the original's components.</summary>
        public static GameObject Instantiate(GameObject original)
        {
            // Only the root's own components are copied, each as a shallow memberwise copy, and
            // its children are left out; Unity's Instantiate clones the whole hierarchy under the
            // original as well.
            var copy = new GameObject(original.name + "(Clone)");
            copy.SetActive(original.activeSelf);
            copy.transform.localPosition = original.transform.localPosition;
            foreach (Component component in original.m_components)
            {
                if (component is Transform) continue;
                copy.Attach((Component)component.MemberwiseClone());
            }
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            m_components.Add(transform);
        }

        public Transform transform { get; private set; }

        public bool activeSelf
        {
            get { return m_active; }
        }

        internal bool activeInHierarchy
        {
            get { return m_active && (!transform.parent || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            m_active = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            return Attach((Component)Activator.CreateInstance(type));
        }

        public T GetComponent<T>()
        {
            return m_components.OfType<T>().FirstOrDefault();
        }

        // Adds the component and runs its Awake, as the engine does.
        internal Component Attach(Component component)
        {
            component.gameObject = this;
            m_components.Add(component);
            var behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                Engine.s_behaviours.Add(behaviour);
                // Awake runs at once even when the object is inactive, as the item prefabs are
                // when they get their components; Unity holds Awake back until the object first
                // becomes active.
                Engine.Call(behaviour, "Awake");
            }
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        /// <summary>This object's components of type T, then its children's.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform transform, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !transform.gameObject.activeSelf) return;
            found.AddRange(transform.gameObject.m_components.OfType<T>());
            foreach (Transform child in transform.m_children) Collect(child, includeInactive, found);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;

        public Transform parent { get; private set; }

        public Vector3 position
        {
            // Parent positions are simply added up, with no rotation or scale, where Unity applies
            // each parent's full transform.
            get { return parent ? parent.position + localPosition : localPosition; }
        }

        public void SetParent(Transform newParent)
        {
            SetParent(newParent, true);
        }

        // Positions are kept local here, so the second argument changes nothing.
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parent) parent.m_children.Remove(this);
            parent = newParent;
            if (newParent) newParent.m_children.Add(this);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class AudioClip : Object
    {
        public float length { get; set; }
    }

    public class AudioSource : MonoBehaviour
    {
        public AudioClip clip;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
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

        public static Vector3 zero
        {
            get { return new Vector3(0f, 0f, 0f); }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }
    }

    public enum KeyCode { None, Insert, Home, End, Delete, UpArrow, DownArrow, RightArrow, LeftArrow, RightControl }

    public static class Time
    {
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        internal static KeyCode s_down;
        internal static KeyCode[] s_held = new KeyCode[0];

        public static bool GetKeyDown(KeyCode key)
        {
            return key != KeyCode.None && key == s_down;
        }

        public static bool GetKey(KeyCode key)
        {
            return Array.IndexOf(s_held, key) >= 0;
        }
    }

    /// <summary>The engine's frame loop, which the start drives.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();

        /// <summary>A new game: no behaviours, time and frames from zero, no keys.</summary>
        public static void Reset()
        {
            s_behaviours.Clear();
            Time.time = 0f;
            Time.frameCount = 0;
            Input.s_down = KeyCode.None;
            Input.s_held = new KeyCode[0];
        }

        /// <summary>One frame of the given length: the last key goes down in it while the others
        /// are held, and every live behaviour on an active object gets its Update.</summary>
        public static void Frame(float seconds, params KeyCode[] keys)
        {
            Time.time += seconds;
            Time.frameCount++;
            Input.s_down = keys.Length > 0 ? keys[keys.Length - 1] : KeyCode.None;
            Input.s_held = keys;
            s_behaviours.RemoveAll(behaviour => !behaviour);
            foreach (MonoBehaviour behaviour in s_behaviours.ToArray())
            {
                if (behaviour && behaviour.gameObject.activeInHierarchy) Call(behaviour, "Update");
            }
            Input.s_down = KeyCode.None;
            Input.s_held = new KeyCode[0];
        }

        // Runs the behaviour's own Awake or Update, private or not, if it has one.
        internal static void Call(MonoBehaviour behaviour, string method)
        {
            for (Type type = behaviour.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found == null) continue;
                ((Action)Delegate.CreateDelegate(typeof(Action), behaviour, found))();
                return;
            }
        }
    }
}
