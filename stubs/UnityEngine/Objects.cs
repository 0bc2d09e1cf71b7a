// Stand-in for the engine's object model (UnityEngine); not the real engine. Objects, components,
// the transform hierarchy and behaviours, with the engine's rules as the scripts rely on them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        private string m_name = "";

        public virtual string name
        {
            get => m_name;
            set => m_name = value;
        }

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && m_destroyed);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Destroys at the end of the current frame, or at once outside a frame.</summary>
        public static void Destroy(Object obj) => EngineLoop.Destroy(obj);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool m_active = true;

        /// <summary>
        /// Any string is kept here; the engine throws when a tag not defined in the project is
        /// assigned.
        /// </summary>
        public string tag = "Untagged";
        /// <summary>
        /// No range check here; the engine accepts only layers 0 to 31.
        /// </summary>
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
        }

        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == m_active) return;
            bool before = activeInHierarchy;
            m_active = value;
            if (before != activeInHierarchy) EngineLoop.ActivationChanged(this, !before);
        }

        public bool CompareTag(string t) => tag == t;

        /// <summary>On an inactive object the component wakes when the object is activated.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b) EngineLoop.Register(b);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (!c.m_destroyed && c is T t) return t;
            }
            return default(T);
        }

        public void SendMessage(string methodName, object value)
        {
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour b && !b.m_destroyed) EngineLoop.Send(b, methodName, value);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in gameObject.components)
            {
                if (!c.m_destroyed && c is T t) found.Add(t);
            }
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too here; the engine's form without includeInactive
            // returns components only from active objects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        public T GetComponentInChildren<T>()
        {
            T[] all = GetComponentsInChildren<T>(false);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.components)
            {
                if (!c.m_destroyed && c is T tc) found.Add(tc);
            }
            foreach (Transform child in t.children) Collect(child, includeInactive, found);
        }

        public void SendMessage(string methodName, object value) => gameObject.SendMessage(methodName, value);
    }

    /// <summary>Local pose relative to the parent; world pose through the parents. No scale.</summary>
    public class Transform : Component
    {
        private Transform m_parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localEulerAngles
        {
            get => localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value);
        }

        /// <summary>Keeps the world pose, as the engine does by default.</summary>
        public void SetParent(Transform newParent)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            if (m_parent != null) m_parent.children.Remove(this);
            m_parent = newParent;
            if (newParent != null) newParent.children.Add(this);
            position = pos;
            rotation = rot;
            if (wasActive != gameObject.activeInHierarchy) EngineLoop.ActivationChanged(gameObject, !wasActive);
        }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.position + m_parent.rotation * localPosition;
            set => localPosition = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>Looks at direct children only.</summary>
        public Transform Find(string childName)
        {
            foreach (Transform c in children)
            {
                // A name with slashes is compared whole here, whereas the engine follows it as a
                // path down through grandchildren.
                if (c.gameObject.name == childName) return c;
            }
            return null;
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        /// <summary>Turning a woken behaviour off calls its OnDisable; on again, its OnEnable.</summary>
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour b && b.m_awake && gameObject.activeInHierarchy)
                {
                    EngineLoop.Call(b, value ? "OnEnable" : "OnDisable");
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awake;
        internal bool m_started;

        /// <summary>Runs to the first yield at once, then each frame after Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal int resumeFrame;
        internal float resumeTime;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
}
