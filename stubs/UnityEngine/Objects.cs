/*
 * Stand-in for the engine's object model, not the engine: objects, components, game objects and
 * transforms hold state only, and nothing is rendered. The caller that plays the engine's part
 * adds components, moves transforms and advances Time. A destroyed object compares equal to null,
 * as the engine reports it; Destroy with a delay takes effect once Time.unscaledTime reaches it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private float destroyAt = float.PositiveInfinity;

        public string name;

        internal virtual bool Alive => Time.unscaledTime < destroyAt;

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!(obj is null))
            {
                obj.destroyAt = Math.Min(obj.destroyAt, Time.unscaledTime + t);
            }
        }

        /// <summary>
        /// A missing or destroyed object equals null; two live objects are equal only when they are
        /// the same object.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || !a.Alive, bGone = b is null || !b.Alive;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => base.GetHashCode();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        internal override bool Alive => base.Alive && (gameObject is null || gameObject.Alive);

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool activeSelf = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Creates the component on this object and calls its Awake, as the engine does.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            componentType.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    /// <summary>
    /// Position only, with no rotation or scale: a child's position is its parent's plus its own
    /// local offset.
    /// </summary>
    public sealed class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition;

        public Transform parent { get; private set; }

        public Vector3 position
        {
            get => parent is null ? localPosition : parent.position + localPosition;
            set => localPosition = parent is null ? value : value - parent.position;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            var world = position;
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = world;
            }
        }

        /// <summary>
        /// The live child whose game object has the given name, or null.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(child => child != null && child.gameObject.name == n);
    }
}
