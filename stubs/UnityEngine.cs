// Stand-in for the Unity engine (UnityEngine.dll): a plain stand-in with only the members that the
// mod, the example and the tests call, so the mod's code runs without the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool _destroyed;

        public string name { get; set; }

        public static implicit operator bool(Object obj) => obj != null && !obj._destroyed;

        /// <summary>
        /// Copies the GameObject with its children and components; an active copy is awoken.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent = null)
        {
            var copy = Copy(original, parent);
            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.AwakeAll();
            return copy;
        }

        private static GameObject Copy(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name) { layer = original.layer, isStatic = original.isStatic };
            copy._activeSelf = original._activeSelf;
            copy.transform.SetParent(parent);
            copy.transform._localPosition = original.transform._localPosition;
            copy.transform.rotation = original.transform.rotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (var component in original._components.Where(c => !(c is Transform)))
            {
                copy._components.Add(component.CopyTo(copy));
            }
            foreach (var child in original.transform._children)
            {
                Copy(child.gameObject, copy.transform);
            }
            return copy;
        }

        public static void Destroy(Object obj)
        {
            // The object is marked destroyed and unparented at once, and no OnDestroy is called.
            // Unity waits until the end of the current frame before destroying it.
            if (obj is GameObject gameObject)
            {
                gameObject.transform.SetParent(null);
                gameObject.DestroyAll();
            }
            else if (obj is Component component)
            {
                component._destroyed = true;
                component.gameObject._components.Remove(component);
            }
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Component =>
            GameObject.s_all.Where(go => includeInactive || go.activeInHierarchy)
                .SelectMany(go => go._components.OfType<T>()).ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            _components.Add(transform);
            s_all.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool isStatic { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            _activeSelf = value;
            AwakeAll();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            AwakeAll();
            return component;
        }

        public T GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Calls Awake once on each behaviour of this object and its children that is active.
        /// </summary>
        internal void AwakeAll()
        {
            if (!activeInHierarchy)
            {
                return;
            }
            foreach (var behaviour in _components.OfType<MonoBehaviour>().Where(b => !b._awoken).ToList())
            {
                behaviour._awoken = true;
                behaviour.Call("Awake");
            }
            foreach (var child in transform._children.ToList())
            {
                child.gameObject.AwakeAll();
            }
        }

        internal void DestroyAll()
        {
            _destroyed = true;
            s_all.Remove(this);
            _components.ForEach(c => c._destroyed = true);
            transform._children.ForEach(c => c.gameObject.DestroyAll());
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) where T : Component => component = GetComponent<T>();

        public T GetComponentInParent<T>() where T : Component
        {
            for (var t = transform; t; t = t.parent)
            {
                var component = t.GetComponent<T>();
                if (component)
                {
                    return component;
                }
            }
            return null;
        }

        internal Component CopyTo(GameObject gameObject)
        {
            // MemberwiseClone leaves array and list fields, such as a Plant's m_grownPrefabs,
            // shared with the original, while Unity's Instantiate gives the copy its own
            // serialized data.
            var copy = (Component)MemberwiseClone();
            copy.gameObject = gameObject;
            if (copy is MonoBehaviour behaviour)
            {
                behaviour._awoken = behaviour._started = false;
            }
            return copy;
        }
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<(MonoBehaviour Owner, IEnumerator Routine)> s_coroutines = new List<(MonoBehaviour, IEnumerator)>();
        internal bool _awoken;
        internal bool _started;

        /// <summary>
        /// Runs the routine to its first yield now, then a step each frame.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            // Yielded values are ignored, so any wait instruction lasts a single frame. RunFrame
            // also steps routines before Update, while Unity resumes plain yields after Update.
            if (routine.MoveNext())
            {
                s_coroutines.Add((this, routine));
            }
        }

        internal static void StepCoroutines()
        {
            foreach (var coroutine in s_coroutines.ToList())
            {
                // A routine stops here only when its owner is destroyed, while Unity also stops it
                // when the owner's object is deactivated.
                if (!coroutine.Owner || !coroutine.Routine.MoveNext())
                {
                    s_coroutines.Remove(coroutine);
                }
            }
        }

        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> _children = new List<Transform>();
        internal Vector3 _localPosition;

        public Transform parent { get; private set; }
        public Quaternion rotation { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>
        /// World position: a child moves with its parent.
        /// </summary>
        public Vector3 position
        {
            // The parent's rotation and scale are ignored: the world position is the parent's
            // position plus the local offset, while Unity applies both.
            get => parent ? parent.position + _localPosition : _localPosition;
            set => _localPosition = parent ? value - parent.position : value;
        }

        public void SetParent(Transform newParent)
        {
            var world = position;
            parent?._children.Remove(this);
            parent = newParent;
            parent?._children.Add(this);
            position = world;
        }

        /// <summary>
        /// Only a direct child with exactly that name is found, while Unity's Find also follows
        /// slash-separated paths.
        /// </summary>
        public Transform Find(string childName) => _children.FirstOrDefault(c => c.gameObject.name == childName);

        public bool IsChildOf(Transform ancestor)
        {
            for (var t = this; t; t = t.parent)
            {
                if (t == ancestor)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// An axis-aligned box of the given size around its transform's position.
    /// </summary>
    public class Collider : Component
    {
        public Vector3 size = Vector3.one;

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>
        /// The box ignores rotation and scale, unlike a rotated or scaled Unity collider.
        /// </summary>
        internal Vector3 Min => transform.position - size * 0.5f;
        internal Vector3 Max => transform.position + size * 0.5f;
    }

    public class Rigidbody : Component
    {
    }

    public enum LODFadeMode
    {
        None,
        CrossFade,
    }

    public class LODGroup : Component
    {
        public LODFadeMode fadeMode { get; set; } = LODFadeMode.CrossFade;
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public float distance { get; set; }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = RaycastAll(origin, direction, maxDistance, layerMask).OrderBy(h => h.distance).FirstOrDefault();
            return hitInfo.collider;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask) =>
            Fill(RaycastAll(origin, direction, maxDistance, layerMask), results);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask) =>
            Fill(Colliders(layerMask).Where(c => (Vector3.Clamp(position, c.Min, c.Max) - position).magnitude <= radius), results);

        private static int Fill<T>(IEnumerable<T> found, T[] results)
        {
            int count = 0;
            foreach (var item in found.Take(results.Length))
            {
                results[count++] = item;
            }
            return count;
        }

        private static IEnumerable<Collider> Colliders(int layerMask) =>
            Object.FindObjectsOfType<Collider>().Where(c => (layerMask & (1 << c.gameObject.layer)) != 0);

        /// <summary>
        /// Slab test of the ray against each box.
        /// </summary>
        private static IEnumerable<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            foreach (var collider in Colliders(layerMask))
            {
                // near starts at 0, so a box that holds the origin is hit at distance 0. Unity's
                // raycasts do not report colliders the ray starts inside.
                float near = 0f, far = maxDistance;
                Vector3 min = collider.Min, max = collider.Max;
                for (int axis = 0; axis < 3 && near <= far; axis++)
                {
                    float o = origin[axis], d = direction[axis];
                    if (Math.Abs(d) < 1e-6f)
                    {
                        far = o < min[axis] || o > max[axis] ? -1f : far;
                        continue;
                    }
                    float t1 = (min[axis] - o) / d, t2 = (max[axis] - o) / d;
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (near <= far)
                {
                    yield return new RaycastHit { collider = collider, point = origin + direction * near, distance = near };
                }
            }
        }
    }

    public static class LayerMask
    {
        private static readonly string[] s_layers = { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain" };

        public static int NameToLayer(string layerName) => Array.IndexOf(s_layers, layerName);

        /// <summary>
        /// A name missing from s_layers gives -1 and so sets bit 31, and a repeated name adds its
        /// bit twice. Unity's GetMask skips unknown names and ORs the bits.
        /// </summary>
        public static int GetMask(params string[] layerNames) => layerNames.Sum(n => 1 << NameToLayer(n));
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }

        /// <summary>
        /// Runs one frame: advances time by the step, steps the coroutines started before this
        /// frame, then calls Start once and Update on the active behaviours.
        /// </summary>
        public static void RunFrame(float step)
        {
            time += step;
            deltaTime = step;
            MonoBehaviour.StepCoroutines();
            var behaviours = Object.FindObjectsOfType<MonoBehaviour>();
            foreach (var behaviour in behaviours.Where(b => !b._started))
            {
                behaviour._started = true;
                behaviour.Call("Start");
            }
            foreach (var behaviour in behaviours.Where(b => b))
            {
                behaviour.Call("Update");
            }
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

        public static Vector2 operator *(Vector2 v, float f) => new Vector2(v.x * f, v.y * f);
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
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);

        public float this[int axis] => axis == 0 ? x : axis == 1 ? y : z;
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public static Vector3 Clamp(Vector3 v, Vector3 min, Vector3 max) =>
            new Vector3(Math.Min(Math.Max(v.x, min.x), max.x), Math.Min(Math.Max(v.y, min.y), max.y), Math.Min(Math.Max(v.z, min.z), max.z));

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.x * f, v.y * f, v.z * f);

        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public Vector3 eulerAngles;

        public static Quaternion identity => default;

        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Min(Math.Max(value, 0f), 1f);
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();

        public static float Range(float min, float max) => min + (float)s_random.NextDouble() * (max - min);

        /// <summary>
        /// A random point inside the circle of radius 1.
        /// </summary>
        public static Vector2 insideUnitCircle
        {
            get
            {
                var angle = Range(0f, 2f * (float)Math.PI);
                var length = (float)Math.Sqrt(s_random.NextDouble());
                return new Vector2((float)Math.Cos(angle) * length, (float)Math.Sin(angle) * length);
            }
        }
    }
}
