// Stand-in for UniVRM (UniGLTF.GltfParser, VRM.VRMImporterContext): reads the .vrm file (a GLB) with SharpGLTF.Core
// and builds its scene as a plain GameObject tree; no humanoid, material or spring bone import.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SharpGLTF.Validation;
using UnityEngine;
using ModelRoot = SharpGLTF.Schema2.ModelRoot;
using Node = SharpGLTF.Schema2.Node;

namespace UniGLTF
{
    public class GltfParser
    {
        public string Path { get; private set; }
        public ModelRoot Model { get; private set; }

        public void ParsePath(string path)
        {
            Path = path;
            // Validation is skipped: UniVRM loads files that strict glTF checks may refuse.
            using (var stream = File.OpenRead(path))
            {
                Model = ModelRoot.ReadGLB(stream, new SharpGLTF.Schema2.ReadSettings { Validation = ValidationMode.Skip });
            }
        }
    }
}

namespace VRM
{
    public class VRMImporterContext
    {
        private readonly UniGLTF.GltfParser parser;
        private readonly List<Renderer> renderers = new List<Renderer>();

        public VRMImporterContext(UniGLTF.GltfParser parser)
        {
            this.parser = parser;
        }

        public GameObject Root { get; private set; }

        public string GLTF
        {
            get
            {
                var m = parser.Model;
                return "glTF " + m.Asset.Version + " (" + m.Asset.Generator + "): " + m.LogicalNodes.Count + " nodes, "
                    + m.LogicalMeshes.Count + " meshes, extensions: " + string.Join(", ", m.ExtensionsUsed);
            }
        }

        public void Load()
        {
            Root = new GameObject(Path.GetFileNameWithoutExtension(parser.Path));
            foreach (var node in parser.Model.DefaultScene.VisualChildren)
            {
                AddNode(node, Root.transform);
            }
            Root.AddComponent<Animator>();
        }

        private void AddNode(Node node, Transform parent)
        {
            var go = new GameObject(node.Name ?? "node_" + node.LogicalIndex);
            go.transform.SetParent(parent, false);
            var t = node.LocalTransform.GetDecomposed();
            go.transform.localPosition = new Vector3(t.Translation.X, t.Translation.Y, t.Translation.Z);
            go.transform.localRotation = new Quaternion(t.Rotation.X, t.Rotation.Y, t.Rotation.Z, t.Rotation.W);
            go.transform.localScale = new Vector3(t.Scale.X, t.Scale.Y, t.Scale.Z);
            if (node.Mesh != null)
            {
                var vertices = new List<Vector3>();
                var triangles = new List<int>();
                foreach (var primitive in node.Mesh.Primitives)
                {
                    int first = vertices.Count;
                    vertices.AddRange(primitive.GetVertexAccessor("POSITION").AsVector3Array().Select(v => new Vector3(v.X, v.Y, v.Z)));
                    foreach (var (a, b, c) in primitive.GetTriangleIndices())
                    {
                        triangles.AddRange(new[] { first + a, first + b, first + c });
                    }
                }
                // Only vertex positions and triangle indices are copied, with no normals, UVs or
                // skinning. Node transforms and vertices keep glTF's right-handed axes, whereas
                // UniVRM converts them to Unity's left-handed space.
                go.AddComponent<MeshFilter>().mesh = new Mesh { vertices = vertices.ToArray(), triangles = triangles.ToArray() };
                var renderer = go.AddComponent<MeshRenderer>();
                renderer.material = new Material(Shader.Find("Standard"));
                renderer.enabled = false;
                renderers.Add(renderer);
            }
            foreach (var child in node.VisualChildren)
            {
                AddNode(child, go.transform);
            }
        }

        /// <summary>
        /// An empty body: UniVRM sets updateWhenOffscreen on the model's skinned mesh renderers,
        /// which this stub never creates.
        /// </summary>
        public void EnableUpdateWhenOffscreen()
        {
        }

        public void ShowMeshes()
        {
            foreach (var renderer in renderers)
            {
                renderer.enabled = true;
            }
        }
    }
}
