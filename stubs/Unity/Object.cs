// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour): only what the plugin and the example use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// Unity's == treats a destroyed object as null. This class has no such operator, so a
        /// destroyed object stays non-null and only this flag marks it.
        /// </summary>
        internal bool destroyed;

        public virtual string name { get; set; }

        /// Destroys at once rather than at the end of the frame: the object leaves its parent, its children
        /// go with it and each MonoBehaviour gets OnDestroy.
        public static void Destroy(Object obj)
        {
            if (obj == null || obj.destroyed) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
        }

        /// Copies a GameObject with its components' serialized fields and its children.
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copy = GameObject.Copy(original, original.name + "(Clone)");
            copy.transform.SetParent(parent, false);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => (Transform)_components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { _active = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type) { return Attach((Component)Activator.CreateInstance(type)); }

        private Component Attach(Component component)
        {
            component.gameObject = this;
            _components.Add(component);
            // Awake runs here even on an inactive GameObject, and SetActive calls nothing. Unity
            // delays Awake until the object is active and calls OnEnable and OnDisable.
            if (component is MonoBehaviour behaviour) behaviour.Awaken();
            return component;
        }

        public T GetComponent<T>() { return _components.OfType<T>().FirstOrDefault(); }
        public T[] GetComponents<T>() { return _components.OfType<T>().ToArray(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go._active) return;
            found.AddRange(go._components.OfType<T>());
            for (int i = 0; i < go.transform.childCount; i++) Collect(go.transform.GetChild(i).gameObject, includeInactive, found);
        }

        internal void DestroyTree()
        {
            destroyed = true;
            for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.DestroyTree();
            transform.SetParent(null, false);
            foreach (var component in _components.Skip(1).ToArray()) RemoveComponent(component);
        }

        internal void RemoveComponent(Component component)
        {
            component.destroyed = true;
            _components.Remove(component);
            if (component is MonoBehaviour behaviour) behaviour.Retire();
        }

        internal static GameObject Copy(GameObject original, string name)
        {
            // Components are made and woken with default fields and filled in afterwards, so their
            // Awake sees defaults. Unity copies serialized data before the clone's Awake.
            var copy = new GameObject(name, original._components.Select(c => c.GetType()).ToArray());
            copy._active = original._active;
            // Private fields are copied unless marked NonSerialized, whereas Unity copies only
            // public fields and those marked SerializeField.
            for (int i = 0; i < original._components.Count; i++)
            {
                // Serialized state only: the hierarchy links are marked NonSerialized and are rebuilt below.
                for (var t = original._components[i].GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsNotSerialized) f.SetValue(copy._components[i], f.GetValue(original._components[i]));
            }
            for (int i = 0; i < original.transform.childCount; i++)
            {
                var child = original.transform.GetChild(i).gameObject;
                Copy(child, child.name).transform.SetParent(copy.transform, false);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }

        /// Calls the named method, public or private, on every MonoBehaviour of this GameObject.
        public void SendMessage(string methodName)
        {
            // A method that no behaviour has is passed over silently. Unity's SendMessage by
            // default requires a receiver and logs an error.
            foreach (var behaviour in gameObject.GetComponents<MonoBehaviour>()) behaviour.Message(methodName);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        internal void Awaken() { Live.Add(this); Message("Awake"); }
        internal void Retire() { Live.Remove(this); Message("OnDestroy"); }

        /// The engine's frame loop, driven by the host: Update on every live, enabled behaviour whose
        /// GameObject is active, in the order they were added.
        public static void RunFrame()
        {
            foreach (var behaviour in Live.ToArray())
                if (!behaviour.destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy) behaviour.Message("Update");
        }

        internal void Message(string method)
        {
            for (var t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                return;
            }
        }
    }
}
