// Stand-in for the Unity engine: renderers, meshes, colliders, physics, animator and camera as plain data (no renderer, audio or editor is rebuilt).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Shader : Object
    {
        /// <summary>
        /// A new shader is always returned, even for a name that does not exist, whereas Unity
        /// returns null for an unknown shader.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        Dictionary<string, float> floats = new Dictionary<string, float>();
        Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader?.name;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            floats = new Dictionary<string, float>(source.floats);
            vectors = new Dictionary<string, Vector4>(source.vectors);
            colors = new Dictionary<string, Color>(source.colors);
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : Color.white;
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float f) ? f : 0;
        public void SetVector(string name, Vector4 value) => vectors[name] = value;
        public Vector4 GetVector(string name) => vectors.TryGetValue(name, out Vector4 v) ? v : default;
    }

    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        [System.NonSerialized]
        bool instanced;

        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get => shared.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set { shared = (Material[])value.Clone(); instanced = false; }
        }

        // As Unity: the first access gives this renderer its own copies.
        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    shared = shared.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    instanced = true;
                }
                return (Material[])shared.Clone();
            }
            set { shared = (Material[])value.Clone(); instanced = true; }
        }

        public Material material
        {
            get => materials.FirstOrDefault();
            set
            {
                if (shared.Length == 0)
                {
                    shared = new Material[1];
                }
                shared[0] = value;
                instanced = true;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        /// <summary>
        /// Unlike Unity, setting triangles here is not checked against the vertex count, so
        /// out-of-range indices are kept.
        /// </summary>
        public int[] triangles { get; set; } = new int[0];
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// The getter hands back the shared mesh itself, whereas Unity's mesh getter gives the
        /// filter its own copy on first access.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal bool Usable => enabled && gameObject.activeInHierarchy;

        internal void WorldBox(out Vector3 min, out Vector3 max)
        {
            Vector3 c = transform.TransformPoint(center), s = Vector3.Scale(size, transform.lossyScale);
            Vector3 h = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)) / 2;
            min = c - h;
            max = c + h;
        }
    }

    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);

        static IEnumerable<BoxCollider> Boxes() => Host.objects.ToArray().SelectMany(o => o.GetComponents<BoxCollider>()).Where(b => b.Usable);

        /// <summary>
        /// Only enabled BoxColliders on active objects are tested; a MeshCollider or any other
        /// collider never blocks the ray, unlike in Unity.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance)
        {
            Vector3 d = direction.normalized;
            foreach (BoxCollider box in Boxes())
            {
                box.WorldBox(out Vector3 min, out Vector3 max);
                float[] o = { origin.x, origin.y, origin.z }, dir = { d.x, d.y, d.z }, lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
                float near = 0, far = maxDistance;
                bool inside = true;
                for (int i = 0; i < 3 && near <= far; i++)
                {
                    inside &= o[i] >= lo[i] && o[i] <= hi[i];
                    if (dir[i] == 0)
                    {
                        if (o[i] < lo[i] || o[i] > hi[i])
                        {
                            far = -1;
                        }
                        continue;
                    }
                    float t1 = (lo[i] - o[i]) / dir[i], t2 = (hi[i] - o[i]) / dir[i];
                    near = Mathf.Max(near, Mathf.Min(t1, t2));
                    far = Mathf.Min(far, Mathf.Max(t1, t2));
                }
                if (!inside && near <= far)
                {
                    return true;
                }
            }
            return false;
        }

        // Gravity, velocity, and contact with static boxes: a body coming from above rests on a box's top
        // with friction, one coming from a side stops at that face, and one already inside (a collider that
        // was just added) is pushed out the shortest way.
        internal static void Step(float dt)
        {
            Rigidbody[] bodies = Host.objects.ToArray().SelectMany(o => o.GetComponents<Rigidbody>()).ToArray();
            foreach (Rigidbody body in bodies)
            {
                if (!body || body.isKinematic || !body.gameObject.activeInHierarchy)
                {
                    continue;
                }
                Transform t = body.transform;
                BoxCollider[] own = body.GetComponentsInChildren<BoxCollider>().Where(b => b.enabled).ToArray();
                Bounds(own, t.position, out Vector3 min0, out Vector3 max0);
                if (body.useGravity)
                {
                    body.velocity += gravity * dt;
                }
                t.position += body.velocity * dt;
                bool grounded = false;
                foreach (BoxCollider box in Boxes().Where(b => !bodies.Any(r => r && b.transform.IsChildOf(r.transform))))
                {
                    Bounds(own, t.position, out Vector3 min, out Vector3 max);
                    box.WorldBox(out Vector3 bmin, out Vector3 bmax);
                    // How far the body must move along -x, +x, -y, +y, -z, +z to leave the box.
                    float[] push = { bmin.x - max.x, bmax.x - min.x, bmin.y - max.y, bmax.y - min.y, bmin.z - max.z, bmax.z - min.z };
                    if (push[0] >= 0 || push[1] <= 0 || push[2] >= 0 || push[3] <= 0 || push[4] >= 0 || push[5] <= 0)
                    {
                        continue;
                    }
                    const float eps = 1e-4f;
                    int side = min0.y >= bmax.y - eps ? 3 : max0.x <= bmin.x + eps ? 0 : min0.x >= bmax.x - eps ? 1 : max0.z <= bmin.z + eps ? 4 : min0.z >= bmax.z - eps ? 5 : -1;
                    if (side < 0)
                    {
                        side = Enumerable.Range(0, 6).OrderBy(i => Mathf.Abs(push[i])).First();
                    }
                    Vector3 normal = side < 2 ? Vector3.right : side < 4 ? Vector3.up : Vector3.forward;
                    Vector3 along = Vector3.Scale(body.velocity, normal);
                    t.position += normal * push[side];
                    // The velocity into the face stops.
                    if ((along.x + along.y + along.z) * push[side] < 0)
                    {
                        body.velocity -= along;
                    }
                    grounded |= side == 3;
                }
                if (grounded)
                {
                    // Resting contact has the default friction (0.6), which slows a sliding body.
                    Vector3 slide = new Vector3(body.velocity.x, 0, body.velocity.z);
                    body.velocity = slide * Mathf.Max(0, 1 - 0.6f * -gravity.y * dt / Mathf.Max(slide.magnitude, 1e-6f));
                }
            }
        }

        static void Bounds(BoxCollider[] boxes, Vector3 at, out Vector3 min, out Vector3 max)
        {
            min = max = at;
            for (int i = 0; i < boxes.Length; i++)
            {
                boxes[i].WorldBox(out Vector3 a, out Vector3 b);
                min = i == 0 ? a : new Vector3(Mathf.Min(min.x, a.x), Mathf.Min(min.y, a.y), Mathf.Min(min.z, a.z));
                max = i == 0 ? b : new Vector3(Mathf.Max(max.x, b.x), Mathf.Max(max.y, b.y), Mathf.Max(max.z, b.z));
            }
        }
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        /// <summary>
        /// Any name is accepted, and one that was never set reads false. Unity only knows
        /// parameters defined in the controller and logs a warning for others.
        /// </summary>
        public bool GetBool(string name) => bools.TryGetValue(name, out bool b) && b;
        public void SetBool(string name, bool value) => bools[name] = value;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60;
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);

        public static Camera main => Host.objects.Where(o => o.CompareTag("MainCamera") && o.activeInHierarchy).Select(o => o.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);

        // A plain perspective projection: the camera looks along its forward axis.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float w = rect.width * Screen.width, h = rect.height * Screen.height;
            float f = 1 / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2);
            float x = p.x * f / (w / h * p.z), y = p.y * f / p.z;
            return new Vector3(rect.x * Screen.width + (x + 1) / 2 * w, rect.y * Screen.height + (y + 1) / 2 * h, p.z);
        }
    }

    public class Sprite : Object
    {
    }

    public static class Resources
    {
        /// <summary>
        /// Load always returns null and UnloadAsset does nothing, unlike Unity, which loads an
        /// asset present under a Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        public static void UnloadAsset(Object assetToUnload) { }
    }
}
