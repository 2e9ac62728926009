// Stand-in for the Unity engine (UnityEngine): the objects, hierarchy, behaviour life cycle and
// maths that the plug-in and the example call. It is not Unity: nothing is rendered or simulated,
// and a frame is one step of Frames.Run. Several network clients share this process (see
// Photon.cs): each root object belongs to the client that created it, and each behaviour runs
// with its client current.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.destroyed;
            bool bGone = b is null || b.destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Clones the whole hierarchy of a GameObject, or of a component's GameObject, with every
        /// component and its field values, then wakes the cloned behaviours.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent = null) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var clones = new Dictionary<Object, Object>();
            GameObject copy = Clone(source, clones);
            copy.name = source.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, false);
            // Unlike Unity, which wakes only objects that are active in the hierarchy, this stub
            // calls Awake on every cloned behaviour, including those under inactive objects.
            foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
                behaviour.Call("Awake");
            return (T)clones[original];
        }

        private static GameObject Clone(GameObject source, Dictionary<Object, Object> clones)
        {
            var copy = new GameObject(source.name);
            copy.SetActive(source.activeSelf);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            clones[source] = copy;
            clones[source.transform] = copy.transform;
            // Each component is copied field by field, so a field that points at another object of
            // the source hierarchy still points at the source after cloning, unlike Unity, which
            // redirects such references to the matching clones.
            foreach (Component component in source.components.Where(c => c is not Transform))
                clones[component] = copy.Attach(component.Copy());
            foreach (Transform child in source.transform)
                Clone(child.gameObject, clones).transform.SetParent(copy.transform, false);
            return copy;
        }

        /// <summary>Destroys at once: a GameObject with its children and components, or one component.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            // Unlike Unity, which finishes destruction at the end of the frame, this stub removes
            // the object and calls OnDestroy before returning.
            if (obj is GameObject gameObject)
            {
                gameObject.transform.SetParent(null);
                gameObject.Dispose();
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                component.Dispose();
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private readonly Player creator = PhotonNetwork.LocalPlayer;

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
            Frames.objects.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>The client whose copy this object is: the one that created its root.</summary>
        public Player client => transform.parent != null ? transform.parent.gameObject.client : creator;

        /// <summary>
        /// Only the flag changes here: unlike Unity, no OnEnable or OnDisable is called.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            // Awake runs even when the object is inactive, unlike Unity, which waits until the
            // object is activated.
            var component = (T)Attach(new T());
            (component as MonoBehaviour)?.Call("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        /// <summary>This object's components and its descendants', depth first; inactive ones only when asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeSelf) return Array.Empty<T>();
            return components.OfType<T>()
                .Concat(transform.Children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        internal Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) Frames.behaviours.Add(behaviour);
            return component;
        }

        internal void Dispose()
        {
            foreach (Transform child in transform) child.gameObject.Dispose();
            foreach (Component component in components.ToArray()) component.Dispose();
            destroyed = true;
            Frames.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual Component Copy() => (Component)MemberwiseClone();

        internal virtual void Dispose() => destroyed = true;
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> children = new();

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        // Kept for the callers; world positions do not scale.
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }
        internal Transform[] Children => children.ToArray();

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        /// <summary>Searches the direct children only.</summary>
        public Transform Find(string name) => children.FirstOrDefault(c => c.name == name);

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public IEnumerator GetEnumerator() => Children.GetEnumerator();
    }

    public class MonoBehaviour : Component
    {
        private List<IEnumerator> coroutines = new();
        private bool started;

        /// <summary>Runs the routine at once up to its first yield, then resumes it once per frame.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            // Every yield waits exactly one frame, whatever value is yielded, unlike Unity, where
            // objects such as WaitForSeconds set the delay.
            if (routine.MoveNext()) coroutines.Add(routine);
        }

        internal void Call(string method)
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null)
                {
                    found.Invoke(this, null);
                    return;
                }
            }
        }

        /// <summary>One frame: Start before the first Update, then the coroutines that ran before it.</summary>
        internal void Tick()
        {
            IEnumerator[] running = coroutines.ToArray();
            if (!started)
            {
                started = true;
                Call("Start");
            }
            if (destroyed) return;
            Call("Update");
            foreach (IEnumerator routine in running)
            {
                if (destroyed) return;
                if (!routine.MoveNext()) coroutines.Remove(routine);
            }
        }

        internal override Component Copy()
        {
            var copy = (MonoBehaviour)base.Copy();
            copy.coroutines = new List<IEnumerator>();
            copy.started = false;
            return copy;
        }

        internal override void Dispose()
        {
            Frames.behaviours.Remove(this);
            coroutines.Clear();
            Call("OnDestroy");
            base.Dispose();
        }
    }

    /// <summary>The engine's player loop, which the example and the tests drive.</summary>
    public static class Frames
    {
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<MonoBehaviour> behaviours = new();

        /// <summary>The number of the frame that runs next (or is running).</summary>
        public static int count { get; private set; }

        /// <summary>Runs frames: each active behaviour with its client current, then the network.</summary>
        public static void Run(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                foreach (MonoBehaviour behaviour in behaviours.ToArray())
                {
                    if (behaviour != null && behaviour.gameObject.activeInHierarchy)
                        PhotonNetwork.RunAs(behaviour.gameObject.client, behaviour.Tick);
                }
                PhotonNetwork.DeliverQueued();
                count++;
            }
        }

        /// <summary>Unloads the scene: destroys every object.</summary>
        public static void Clear()
        {
            foreach (GameObject gameObject in objects.ToArray())
            {
                if (gameObject.transform.parent == null) Object.Destroy(gameObject);
            }
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public bool forceRenderingOff;
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
    }

    public class FixedJoint : Component
    {
        public Rigidbody connectedBody;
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

        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

        // Equal within a small distance, as in the engine.
        public static bool operator ==(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return d.x * d.x + d.y * d.y + d.z * d.z < 1e-10f;
        }

        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", x, y, z);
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

        public static Quaternion identity => new(0, 0, 0, 1);

        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }
}
