/*
 * Provides ray picking against the visible geometry of parts, plus helpers for point-to-point
 * distance and rescaling. PartMeasurementPicker, on the main thread, gathers each part's enabled
 * mesh filters and skinned renderers and copies their vertices and visible triangle indices. It
 * then starts a background task that builds one PointMeasurementMesh hierarchy per distinct
 * geometry. Tick collects the finished hierarchies, and only after that can Pick carry a world ray
 * into each surface's local space and keep the nearest hit in world space. Dispose cancels the
 * build and drops all state.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Stencil
{
    // First-hit picking against the visible model through a binary triangle
    // AABB hierarchy. The result is a true ray/triangle intersection point,
    // not a vertex or collider sample.
    public sealed class PointMeasurementMesh
    {
        /// <summary>
        /// Ranges of 12 faces or fewer become leaves that are tested face by face.
        /// </summary>
        private const int LeafCount = 12;
        private readonly Float3[] _vertices;
        private readonly int[] _indices;
        /// <summary>
        /// _faces holds the starting offset in _indices of each usable face; Build reorders it in
        /// place so every node covers one contiguous range.
        /// </summary>
        private readonly int[] _faces;
        private readonly CancellationToken _cancel;
        /// <summary>
        /// _nodes[0] is the root, and internal nodes refer to their children by position in this
        /// list.
        /// </summary>
        private readonly List<Node> _nodes = new List<Node>();
        /// <summary>
        /// Only faces whose three indices are in range with finite corners enter the hierarchy, and
        /// a trailing partial triple is ignored. If no face qualifies, no node is built and Pick
        /// always returns false.
        /// </summary>
        public PointMeasurementMesh(Float3[] vertices, int[] indices, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            _vertices = vertices;
            _indices = indices;
            _cancel = cancel;
            var valid = new List<int>(indices.Length / 3);
            for (var i = 0; i + 2 < indices.Length; i += 3)
            {
                if ((i & 4095) == 0) cancel.ThrowIfCancellationRequested();
                if (Valid(indices[i]) && Valid(indices[i + 1]) && Valid(indices[i + 2]))
                    valid.Add(i);
            }
            _faces = valid.ToArray();
            if (_faces.Length > 0) Build(0, _faces.Length);
        }

        private bool Valid(int i)
        {
            if (i < 0 || i >= _vertices.Length) return false;
            var v = _vertices[i];
            return Finite(v.X) && Finite(v.Y) && Finite(v.Z);
        }
        private static bool Finite(float x)
        {
            return !float.IsNaN(x) && !float.IsInfinity(x);
        }
        public static double DistanceBetweenFrames
            (Matrix4x4 frameA, Vector3 a, Matrix4x4 frameB, Vector3 b)
        {
            // Distance between two points given in separate affine frames,
            // retaining nonuniform scales in all three axes.
            double x = (double)frameB.m03 - frameA.m03
                + (double)frameB.m00 * b.x + (double)frameB.m01 * b.y + (double)frameB.m02 * b.z
                - (double)frameA.m00 * a.x - (double)frameA.m01 * a.y - (double)frameA.m02 * a.z;
            double y = (double)frameB.m13 - frameA.m13
                + (double)frameB.m10 * b.x + (double)frameB.m11 * b.y + (double)frameB.m12 * b.z
                - (double)frameA.m10 * a.x - (double)frameA.m11 * a.y - (double)frameA.m12 * a.z;
            double z = (double)frameB.m23 - frameA.m23
                + (double)frameB.m20 * b.x + (double)frameB.m21 * b.y + (double)frameB.m22 * b.z
                - (double)frameA.m20 * a.x - (double)frameA.m21 * a.y - (double)frameA.m22 * a.z;
            // Only the top three rows of each matrix are applied, translation column included, so
            // the bottom row is ignored. With identity frames, a = (0,0,0) and b = (3,4,0) give
            // sqrt(9 + 16) = 5.
            return Math.Sqrt(x * x + y * y + z * z);
        }
        private Vector3 Vertex(int i)
        {
            var v = _vertices[i];
            return new Vector3(v.X, v.Y, v.Z);
        }
        /// <summary>
        /// Centroid coordinate of a face on one axis, used only to pick its side of a split.
        /// </summary>
        private float Center(int face, int axis)
        {
            return (Vertex(_indices[face])[axis]
                + Vertex(_indices[face + 1])[axis]
                + Vertex(_indices[face + 2])[axis]) / 3f;
        }
        /// <summary>
        /// Computes the bounds of _faces[start, start + count), appends the node, and splits ranges
        /// larger than LeafCount along the longest axis at its midpoint. The node is a struct
        /// copied into the list before recursion, so its child links are written back at the end,
        /// with Count = 0 marking it internal. Returns the node's position in _nodes.
        /// </summary>
        private int Build(int start, int count)
        {
            _cancel.ThrowIfCancellationRequested();
            var node = new Node {
                Min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue),
                Max = new Vector3(float.MinValue, float.MinValue, float.MinValue),
                Start = start, Count = count
            };
            for (int p = start; p < start + count; p++)
            {
                if ((p & 4095) == 0) _cancel.ThrowIfCancellationRequested();
                var face = _faces[p];
                for (int v = 0; v < 3; v++)
                {
                    var point = Vertex(_indices[face + v]);
                    node.Min = Vector3.Min(node.Min, point);
                    node.Max = Vector3.Max(node.Max, point);
                }
            }
            var index = _nodes.Count;
            _nodes.Add(node);
            if (count <= LeafCount) return index;
            var extent = node.Max - node.Min;
            // On ties x wins over y and y over z, so an extent of (2, 2, 1) splits on x.
            int axis = (extent.x >= extent.y && extent.x >= extent.z) ? 0
                : (extent.y >= extent.z ? 1 : 2);
            float middle = (node.Min[axis] + node.Max[axis]) * 0.5f;
            int left = start, right = start + count - 1;
            // Faces with a centroid below the middle stay on the left and the rest are swapped to
            // the end; when the loop stops, left is the first face of the upper part.
            for (int swaps = 0; left <= right; )
            {
                if ((swaps++ & 4095) == 0) _cancel.ThrowIfCancellationRequested();
                if (Center(_faces[left], axis) < middle) left++; else
                {
                    var f = _faces[left];
                    _faces[left] = _faces[right];
                    _faces[right--] = f;
                }
            }
            // When every centroid falls on one side, such as 20 faces with the same centroid, the
            // range is split by count into 10 and 10. Since count exceeds 12 here, neither child
            // is empty and recursion always shrinks.
            if (left == start || left == start + count) left = start + count / 2;
            node.Count = 0;
            node.Left = Build(start, left - start);
            node.Right = Build(left, start + count - left);
            _nodes[index] = node;
            return index;
        }
        /// <summary>
        /// Returns the nearest hit forward of origin. direction need not be normalised, a near-zero
        /// direction is refused, and a null visible accepts every hit.
        /// </summary>
        public bool Pick(Vector3 origin, Vector3 direction,
            Func<Vector3, bool> visible, out Vector3 point)
        {
            point = default(Vector3);
            if (_nodes.Count == 0 || direction.sqrMagnitude < 1e-20f) return false;
            float closest = float.MaxValue;
            bool hit = false;
            Search(0, origin, direction, visible, ref closest, ref point, ref hit);
            return hit;
        }
        private void Search(int index, Vector3 origin, Vector3 direction,
            Func<Vector3, bool> visible, ref float closest, ref Vector3 point, ref bool hit)
        {
            var node = _nodes[index];
            // near starts at 0 so boxes wholly behind the origin are rejected, and far starts at
            // the current nearest hit so boxes beyond it are pruned.
            float near = 0f, far = closest;
            for (int axis = 0; axis < 3; axis++)
            {
                // When the ray is parallel to an axis, the slab division is unusable, so the
                // origin must already lie inside that slab.
                if (Math.Abs(direction[axis]) < 1e-20f)
                {
                    if (origin[axis] < node.Min[axis] || origin[axis] > node.Max[axis])
                        return;
                    continue;
                }
                float a = (node.Min[axis] - origin[axis]) / direction[axis];
                float b = (node.Max[axis] - origin[axis]) / direction[axis];
                near = Math.Max(near, Math.Min(a, b));
                far = Math.Min(far, Math.Max(a, b));
                if (near > far) return;
            }
            // Both children are searched in list order; pruning comes from closest shrinking after
            // hits in the first child.
            if (node.Count == 0)
            {
                Search(node.Left, origin, direction, visible, ref closest, ref point, ref hit);
                Search(node.Right, origin, direction, visible, ref closest, ref point, ref hit);
                return;
            }
            for (int p = node.Start; p < node.Start + node.Count; p++)
            {
                var face = _faces[p];
                var v0 = Vertex(_indices[face]);
                var edge1 = Vertex(_indices[face + 1]) - v0;
                var edge2 = Vertex(_indices[face + 2]) - v0;
                // Möller–Trumbore test: a det near zero relative to the edge1 and h lengths means
                // the ray runs parallel to the face plane. u and v are barycentric coordinates,
                // and the 1e-6 slack lets hits exactly on an edge or corner still count.
                var h = Vector3.Cross(direction, edge2);
                float det = Vector3.Dot(edge1, h);
                if (Math.Abs(det) <= 1e-8f * Math.Sqrt(edge1.sqrMagnitude * h.sqrMagnitude)) continue;
                float inverse = 1f / det;
                var delta = origin - v0;
                float u = Vector3.Dot(delta, h) * inverse;
                if (u < -1e-6f || u > 1.000001f) continue;
                var q = Vector3.Cross(delta, edge1);
                float v = Vector3.Dot(direction, q) * inverse;
                if (v < -1e-6f || u + v > 1.000001f) continue;
                // depth is the ray parameter in multiples of direction, equal to distance only for
                // a unit direction; closest is compared in these same units throughout one Pick
                // call.
                float depth = Vector3.Dot(edge2, q) * inverse;
                if (depth < 0f || depth >= closest || !Finite(depth)) continue;
                var candidate = origin + direction * depth;
                // A hit rejected by visible is skipped without ending the search, so a farther
                // accepted face can still win.
                if (visible != null && !visible(candidate)) continue;
                closest = depth;
                point = candidate;
                hit = true;
            }
        }
        /// <summary>
        /// Multiplies each component of scale by target / distance. It fails, leaving result equal
        /// to scale, on a distance at or below 1e-9, a non-positive or non-finite target, or any
        /// scaled component that is non-finite or below 1e-6, which also rejects negative scales.
        /// Scale (1, 2, 1) with distance 2 and target 3 becomes (1.5, 3, 1.5).
        /// </summary>
        public static bool CalibratedScale(Float3 scale, double distance,
            double target, out Float3 result)
        {
            result = scale;
            if (distance <= 1e-9 || double.IsNaN(distance) || double.IsInfinity(distance)
                || target <= 0d || double.IsNaN(target) || double.IsInfinity(target))
                return false;
            double factor = target / distance;
            float x = (float)(scale.X * factor), y = (float)(scale.Y * factor),
                z = (float)(scale.Z * factor);
            if (!Finite(x) || !Finite(y) || !Finite(z) || x < 1e-6f || y < 1e-6f
                || z < 1e-6f) return false;
            result = new Float3(x, y, z);
            return true;
        }

        private struct Node
        {
            internal Vector3 Min, Max;
            internal int Start, Count, Left, Right;
        }
    }

    internal sealed class PartMeasurementPicker : IDisposable
    {
        private readonly List<Surface> _surfaces = new List<Surface>();
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        /// <summary>
        /// The task yields one index per Geometry entry in the same order, so Surface.Mesh
        /// addresses both lists.
        /// </summary>
        private Task<PointMeasurementMesh[]> _task;
        /// <summary>
        /// Set only by Tick, and Ready and Pick depend on it.
        /// </summary>
        private PointMeasurementMesh[] _indexes;
        internal bool Ready => _indexes != null;
        internal bool HasSurfaces => _surfaces.Count > 0;
        internal PartMeasurementPicker(IList<Part> parts)
        {
            var geometry = new List<Geometry>();
            var cache = new Dictionary<int, int>();
            bool warned = false;
            if (parts != null) foreach (var part in parts)
            if (part && part.transform)
            {
                // Meshes are searched under the part's "model" child when there is one, otherwise
                // under the whole part transform.
                var model = part.transform.Find("model");
                var root = model ? model : part.transform;
                foreach (var filter in root.GetComponentsInChildren<MeshFilter>(false))
                {
                    var renderer = filter.GetComponent<Renderer>();
                    // The GetComponentInParent check drops renderers that belong to a nested part,
                    // so each surface goes to its nearest owning part.
                    if (!renderer || !renderer.enabled || renderer.forceRenderingOff
                        || filter.GetComponentInParent<Part>() != part) continue;
                    try
                    {
                        var mesh = filter.sharedMesh;
                        // Meshes that are not readable are skipped because their vertex and index
                        // data cannot be read on the CPU.
                        if (!mesh || !mesh.isReadable) continue;
                        var selected = CraftMeshGeometry.VisibleSubmeshes(
                            renderer.sharedMaterials, mesh.subMeshCount);
                        if (!CraftMeshGeometry.Any(selected)) continue;
                        // Filters using the same mesh with the same visible-submesh selection
                        // share one geometry entry. A different selection reads a new copy, and
                        // the cache then points at that newest copy.
                        int key = mesh.GetInstanceID(), id;
                        if (!cache.TryGetValue(key, out id) || !CraftMeshGeometry.SameSelection(
                            geometry[id].Selection, selected))
                        {
                            id = geometry.Count;
                            geometry.Add(Read(mesh, selected));
                            cache[key] = id;
                        }
                        _surfaces.Add(new Surface { Part = part,
                            Frame = filter.transform, Renderer = renderer, Mesh = id });
                    }
                    catch (Exception ex)
                    {
                        // One unreadable surface must not disable point
                        // measurement for the craft.
                        if (!warned) { warned = true;
                            DebugLog.WriteWarning("Could not read a measurement surface: "
                                + ex.Message); }
                    }
                }

                // Bake each skinned renderer in its current pose; picking
                // maps the baked mesh through the renderer's own transform.
                foreach (var skinned in root.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                {
                    if (!skinned.enabled || skinned.forceRenderingOff
                        || skinned.GetComponentInParent<Part>() != part
                        || skinned.sharedMesh == null) continue;
                    var selected = CraftMeshGeometry.VisibleSubmeshes(
                        skinned.sharedMaterials, skinned.sharedMesh.subMeshCount);
                    if (!CraftMeshGeometry.Any(selected)) continue;
                    // Each bake yields its own copy, so skinned geometry is never shared, and the
                    // temporary Mesh is destroyed in finally whether reading succeeded or not.
                    Mesh baked = null;
                    try
                    {
                        baked = new Mesh();
                        skinned.BakeMesh(baked);
                        int id = geometry.Count;
                        geometry.Add(Read(baked, selected));
                        _surfaces.Add(new Surface { Part = part, Frame = skinned.transform,
                            Renderer = skinned, Mesh = id, Skinned = true });
                    }
                    catch (Exception ex)
                    {
                        if (!warned) { warned = true;
                            DebugLog.WriteWarning("Could not read a skinned measurement surface: "
                                + ex.Message); }
                    }
                    finally { if (baked) UnityEngine.Object.Destroy(baked); }
                }
            }
            var token = _cancel.Token;
            _task = Task.Run(() => {
                // This owns copies of immutable arrays and begins integer
                // index construction immediately. No Unity object crosses
                // the thread boundary; picking remains unavailable until
                // the completed indexes are handed back on the main thread.
                var result = new PointMeasurementMesh[geometry.Count];
                // Each index build polls the token, so Dispose can stop the loop partway and the
                // task then ends cancelled.
                for (int i = 0; i < result.Length; i++)
                    result[i] = new PointMeasurementMesh(
                        geometry[i].Vertices, geometry[i].Indices, token);
                return result;
            }, token);
        }
        private sealed class Surface
        {
            internal Part Part; internal Transform Frame;
            internal Renderer Renderer; internal int Mesh; internal bool Skinned;
        }
        private sealed class Geometry
        {
            internal Float3[] Vertices; internal int[] Indices;
            internal bool[] Selection;
        }
        // The geometry is copied, so it is immutable once queued.
        private static Geometry Read(Mesh mesh, bool[] selected)
        {
            // Copies positions into Float3 values and takes the triangles of the selected
            // submeshes; Selection is kept so later filters can test whether a cached entry
            // matches.
            var vertices = mesh.vertices;
            var copy = new Float3[vertices.Length];
            for (int i = 0; i < copy.Length; i++) copy[i] =
                new Float3(vertices[i].x, vertices[i].y, vertices[i].z);
            return new Geometry { Vertices = copy,
                Indices = CraftMeshGeometry.Triangles(mesh, selected), Selection = selected };
        }
        /// <summary>
        /// Polls the build without blocking. GetResult rethrows a failure or cancellation to the
        /// caller, and the finally clears _task either way, so a failed build is not retried and
        /// Ready stays false.
        /// </summary>
        internal void Tick()
        {
            if (_task == null || !_task.IsCompleted) return;
            try { _indexes = _task.GetAwaiter().GetResult(); }
            finally { _task = null; }
        }
        /// <summary>
        /// Tests each surface whose part, transform and renderer still exist, are enabled and are
        /// active in the hierarchy. Hits are compared by squared world distance because depths from
        /// different local spaces are not comparable, and the method returns false until Tick has
        /// published the indexes.
        /// </summary>
        internal bool Pick(Ray ray, out Part part, out Vector3 point)
        {
            part = null; point = default(Vector3);
            if (!Ready) return false;
            float closest = float.MaxValue;
            foreach (var surface in _surfaces)
            {
                if (!surface.Part || !surface.Frame || !surface.Renderer
                    || !surface.Renderer.enabled
                    || !surface.Frame.gameObject.activeInHierarchy) continue;
                // Skinned surfaces use a matrix built from the frame's position and rotation only;
                // other surfaces use the full localToWorldMatrix.
                var toWorld = surface.Skinned
                    ? CraftMeshGeometry.BakedToWorld(surface.Frame.position,
                        surface.Frame.rotation)
                    : surface.Frame.localToWorldMatrix;
                // The ray enters mesh space through the inverse, with the origin mapped as a point
                // and the direction as a vector without translation.
                var frame = toWorld.inverse;
                Vector3 local;
                if (!_indexes[surface.Mesh].Pick(frame.MultiplyPoint3x4(ray.origin),
                    frame.MultiplyVector(ray.direction), null, out local)) continue;
                var world = toWorld.MultiplyPoint3x4(local);
                float distance = (world - ray.origin).sqrMagnitude;
                if (distance >= closest) continue;
                closest = distance; part = surface.Part; point = world;
            }
            return part != null;
        }
        /// <summary>
        /// Cancels the build and disposes the token source. A faulted task's exception is read in a
        /// continuation so it is observed, while a cancelled task is not faulted and OnlyOnFaulted
        /// skips it.
        /// </summary>
        public void Dispose()
        {
            _cancel.Cancel();
            _cancel.Dispose();
            if (_task != null) _task.ContinueWith(t => { var ignored = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
            // After this, Ready and HasSurfaces are both false.
            _task = null; _indexes = null; _surfaces.Clear();
        }
    }
}
