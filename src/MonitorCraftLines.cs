/*
 * Draws screen-space outline and crease lines over monitor surfaces, one camera pass at a time.
 * Begin captures camera state and clears the per-pass lists. Each Surface call then checks a
 * renderer's materials, bakes skinned meshes, builds or reuses a cached edge list for the selected
 * submeshes, records depth writes into the given command buffer and queues a Drawing. Submit turns
 * the queued drawings into camera-facing quads, rebuilding only when the view or a drawing
 * changed, and draws them with one line material. End evicts cached edges and skin snapshots not
 * touched since Begin, and Dispose releases the meshes and materials the class created.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace Stencil
{
    internal sealed class MonitorCraftLines : IDisposable
    {
        /// <summary>
        /// A crease candidate in model space. A and B are the endpoints from the first triangle
        /// that used it and Normal is that triangle's unit normal. Other is the normal of the most
        /// recent triangle after the first, Faces counts the distinct triangles sharing the edge,
        /// and Sharp records whether any later face met Normal with an absolute cosine under 0.94
        /// (about 20 degrees).
        /// </summary>
        internal struct Edge
        {
            internal Vector3 A, B, Normal, Other;
            internal int Faces;
            internal bool Sharp;
        }

        /// <summary>
        /// An undirected edge between welded vertex ids. Keeping the smaller id in A makes (5,2)
        /// and (2,5) the same key, so both windings of a shared side meet in one entry.
        /// </summary>
        private struct Key : IEquatable<Key>
        {
            internal int A, B;
            internal Key(int a, int b) { A = Math.Min(a, b); B = Math.Max(a, b); }
            public bool Equals(Key other) { return A == other.A && B == other.B; }
            public override bool Equals(object obj) { return obj is Key && Equals((Key)obj); }
            public override int GetHashCode() { return A * 397 ^ B; }
        }
        /// <summary>
        /// A sorted triple of welded ids, so the same three positions in any order or winding count
        /// once. Build uses it to drop duplicated or back-to-back triangles.
        /// </summary>
        private struct Triangle : IEquatable<Triangle>
        {
            private int A, B, C;
            internal Triangle(int a, int b, int c)
            {
                // Three compare-and-swaps sort the ids: (7,3,5) becomes (3,7,5), then (3,5,7), and
                // the third swap leaves it unchanged.
                if (a > b) { int t = a; a = b; b = t; }
                if (b > c) { int t = b; b = c; c = t; }
                if (a > b) { int t = a; a = b; b = t; }
                A = a; B = b; C = c;
            }
            public bool Equals(Triangle other) { return A == other.A && B == other.B && C == other.C; }
            public override bool Equals(object obj) { return obj is Triangle && Equals((Triangle)obj); }
            public override int GetHashCode() { return (A * 397 ^ B) * 397 ^ C; }
        }
        /// <summary>
        /// A vertex position snapped to a grid of the given step, so positions that round to the
        /// same cell weld to one id. With step 1e-5, x values 0.300001 and 0.300004 both round to
        /// 30000.
        /// </summary>
        private struct Point : IEquatable<Point>
        {
            internal long X, Y, Z;
            internal Point(Vector3 p, double step)
            {
                X = (long)Math.Round(p.x / step); Y = (long)Math.Round(p.y / step); Z = (long)Math.Round(p.z / step);
            }
            public bool Equals(Point other) { return X == other.X && Y == other.Y && Z == other.Z; }
            public override bool Equals(object obj) { return obj is Point && Equals((Point)obj); }
            public override int GetHashCode() { return (X.GetHashCode() * 397 ^ Y.GetHashCode()) * 397 ^ Z.GetHashCode(); }
        }
        /// <summary>
        /// The edge list for one mesh and submesh selection, together with the vertex count, bounds
        /// and selection it was built from, so Surface can tell when to rebuild. Failed marks a
        /// build that threw and now holds an empty array.
        /// </summary>
        private sealed class Cached
        {
            internal Edge[] Edges;
            internal Bounds Bounds;
            internal int Vertices, Selection;
            internal bool Failed;
        }
        /// <summary>
        /// The same mesh drawn with a different set of surface submeshes gets a separate edge list.
        /// </summary>
        private struct CacheKey : IEquatable<CacheKey>
        {
            internal Mesh Mesh;
            internal int Selection;
            internal CacheKey(Mesh mesh, int selection) { Mesh = mesh; Selection = selection; }
            public bool Equals(CacheKey other) { return Mesh == other.Mesh && Selection == other.Selection; }
            public override bool Equals(object other) { return other is CacheKey && Equals((CacheKey)other); }
            public override int GetHashCode() { return Mesh.GetHashCode() * 397 ^ Selection; }
        }
        /// <summary>
        /// Bake state for one skinned renderer. Snapshot is the baked mesh that edges are built
        /// from, and the other fields record the inputs of the last bake so UpdateSkin can skip
        /// baking when nothing moved.
        /// </summary>
        private sealed class Skin
        {
            internal Mesh Snapshot, Original;
            internal Matrix4x4 Transform, RenderMatrix;
            internal Matrix4x4[] Pose, Bind;
            internal Transform[] Bones;
            internal float[] Weights;
            internal Bounds Bounds;
            internal int Vertices, Quality;
            internal bool Ready;
        }
        /// <summary>
        /// Growable vertex, index and color buffers for line quads. One instance holds the merged
        /// result, and each parallel worker has its own, so threads never share a list.
        /// </summary>
        private sealed class Geometry
        {
            internal void Clear()
            {
                Vertices.Clear();
                Indices.Clear();
                Colors.Clear();
            }

            internal readonly List<Vector3> Vertices = new List<Vector3>();
            internal readonly List<int> Indices = new List<int>();
            internal readonly List<Color32> Colors = new List<Color32>();
        }
        /// <summary>
        /// One queued surface: its cached edges, its model-to-world matrix and the camera eye
        /// expressed in model space.
        /// </summary>
        private struct Drawing
        {
            internal Edge[] Edges;
            internal Matrix4x4 Matrix;
            internal Vector3 Eye;
            /// <summary>
            /// Edges are compared by reference. A rebuilt cache entry gets a new array, so every
            /// rebuild counts as a change.
            /// </summary>
            public bool Equals(Drawing other)
            {
                return Edges == other.Edges && Matrix.Equals(other.Matrix) && Eye.Equals(other.Eye);
            }
        }
        /// <summary>
        /// Edge lists keyed by mesh and submesh selection; entries survive between passes until End
        /// evicts them.
        /// </summary>
        private readonly Dictionary<CacheKey, Cached> _cache = new Dictionary<CacheKey, Cached>();
        /// <summary>
        /// _used collects meshes touched since Begin, and _stale is scratch space so End can remove
        /// keys after enumerating the dictionary rather than during it.
        /// </summary>
        private readonly HashSet<Mesh> _used = new HashSet<Mesh>();
        private readonly List<CacheKey> _stale = new List<CacheKey>();
        /// <summary>
        /// _skins holds bake state per skinned renderer, and _usedSkins and _staleSkins play the
        /// same eviction role for it.
        /// </summary>
        private readonly Dictionary<SkinnedMeshRenderer, Skin> _skins = new Dictionary<SkinnedMeshRenderer, Skin>();
        private readonly HashSet<SkinnedMeshRenderer> _usedSkins = new HashSet<SkinnedMeshRenderer>();
        private readonly List<SkinnedMeshRenderer> _staleSkins = new List<SkinnedMeshRenderer>();
        /// <summary>
        /// A reused buffer for GetBindposes whose contents are valid only until the next UpdateSkin
        /// call, which is why UpdateSkin copies them into the skin state.
        /// </summary>
        private readonly List<Matrix4x4> _bindposes = new List<Matrix4x4>();
        /// <summary>
        /// _drawings is filled by Surface since the last Begin, while _previousDrawings is the list
        /// the current _geometry was built from.
        /// </summary>
        private readonly List<Drawing> _drawings = new List<Drawing>();
        private readonly List<Drawing> _previousDrawings = new List<Drawing>();
        private readonly Geometry _geometry = new Geometry();
        /// <summary>
        /// Per-worker buffers are kept between rebuilds so their list capacity is reused, and they
        /// are reallocated only when the worker count changes.
        /// </summary>
        private Geometry[] _workers;
        private View _previousView;
        /// <summary>
        /// Stays false until the first build and is reset when uploading fails, so UpdateGeometry
        /// cannot skip a build that never reached the mesh.
        /// </summary>
        private bool _geometryReady;
        private Material _depth, _line;
        private Mesh _mesh;
        /// <summary>
        /// The base line width in pixels, set by Begin; each edge's weight scales it.
        /// </summary>
        private float _pixels;
        /// <summary>
        /// Set after the first missing-shader warning so that warning is logged once.
        /// </summary>
        private bool _missingShader;

        /// <summary>
        /// Normals whose absolute cosine is below 0.75, more than about 41 degrees apart, form a
        /// strong crease.
        /// </summary>
        private const float StrongCreaseCos = 0.75f;
        /// <summary>
        /// When true, every Sharp edge is drawn, not only the strong creases. It is copied into
        /// each View, so toggling it triggers a rebuild.
        /// </summary>
        internal bool Details;
        /// <summary>
        /// A value snapshot of the camera state from Begin plus Details and the pixel width. It is
        /// passed by value to Emit so worker threads read no instance fields, and it is compared
        /// with the last built view to detect changes.
        /// </summary>
        private struct View : IEquatable<View>
        {
            internal Vector3 _position, _forward, _right, _up;
            internal Matrix4x4 _project;
            internal bool _orthographic;
            internal bool Details;
            internal float _height, _width, _near, _halfSpan, _tan, _pixels;
            public bool Equals(View other)
            {
                return _position.Equals(other._position) && _forward.Equals(other._forward) &&
                    _right.Equals(other._right) && _up.Equals(other._up) && _project.Equals(other._project) &&
                    _orthographic == other._orthographic && Details == other.Details &&
                    _height == other._height && _width == other._width && _near == other._near &&
                    _halfSpan == other._halfSpan && _tan == other._tan && _pixels == other._pixels;
            }
            /// <summary>
            /// Applies the combined projection-view matrix with a perspective divide and maps x and
            /// y from -1..1 to 0..1 viewport coordinates. The z component is replaced by the
            /// caller's depth along the camera's forward axis, which Segment uses to size the quad.
            /// </summary>
            private Vector3 Project(Vector3 point, float depth)
            {
                float denominator = _project.m30 * point.x + _project.m31 * point.y +
                    _project.m32 * point.z + _project.m33;
                return new Vector3(((_project.m00 * point.x + _project.m01 * point.y +
                    _project.m02 * point.z + _project.m03) / denominator + 1) * 0.5f,
                    ((_project.m10 * point.x + _project.m11 * point.y + _project.m12 * point.z + _project.m13) /
                        denominator + 1) * 0.5f, depth);
            }
            /// <summary>
            /// Appends one camera-facing quad covering the world segment a-b. It appends nothing if
            /// the segment is wholly behind the near plane, off screen, or under 0.2 pixels long.
            /// </summary>
            internal void Segment(Geometry output, Vector3 a, Vector3 b, float weight)
            {
                var vertices = output.Vertices;
                var indices = output.Indices;
                var colors = output.Colors;
                // da and db are distances along the view direction, and an endpoint behind the
                // near plane is slid along the segment onto it. For example, da -1, db 3 and near
                // 0.1 give t = 1.1 / 4 = 0.275.
                float da = Vector3.Dot(a - _position, _forward), db = Vector3.Dot(b - _position, _forward);
                float near = _near;
                if (da < near && db < near) return;
                if (da < near) a = Vector3.Lerp(a, b, (near - da) / (db - da));
                else if (db < near) b = Vector3.Lerp(b, a, (near - db) / (da - db));
                // da and db still hold the unclipped depths, so the clamp gives a moved endpoint
                // the near distance.
                da = Math.Max(near, da); db = Math.Max(near, db);
                Vector3 pa = Project(a, da), pb = Project(b, db);
                // Rejects the segment only when both endpoints lie past the same viewport edge, so
                // a segment crossing a corner diagonally is kept.
                if (Math.Max(pa.x, pb.x) < 0 || Math.Min(pa.x, pb.x) > 1 ||
                    Math.Max(pa.y, pb.y) < 0 || Math.Min(pa.y, pb.y) > 1) return;
                Vector2 screen = new Vector2((pb.x - pa.x) * _width, (pb.y - pa.y) * _height);
                // A squared pixel length under 0.04 means a length under 0.2 pixels.
                if (screen.sqrMagnitude < 0.04f) return;
                // sx runs along the segment's screen direction and sy perpendicular to it. Both
                // are built from the camera's right and up vectors, so the quad lies parallel to
                // the image plane.
                Vector3 sx = (_right * screen.x + _up * screen.y).normalized;
                screen = new Vector2(-screen.y, screen.x).normalized;
                Vector3 sy = _right * screen.x + _up * screen.y;
                // Half the view height in world units at an endpoint's depth spans _height / 2
                // pixels, so halfA * outside equals pixels * weight / 2 pixels in world units.
                // With pixels 2 and weight 1.1 the quad is 2.2 pixels wide at both ends.
                float outside = _pixels * weight / _height;
                float halfA = _orthographic ? _halfSpan : pa.z * _tan;
                float halfB = _orthographic ? halfA : pb.z * _tan;
                // Each end is extended by its own half width, giving square caps.
                a -= sx * (halfA * outside); b += sx * (halfB * outside);
                int baseIndex = vertices.Count;
                vertices.Add(a - sy * (halfA * outside));
                vertices.Add(a + sy * (halfA * outside));
                vertices.Add(b + sy * (halfB * outside));
                vertices.Add(b - sy * (halfB * outside));
                indices.Add(baseIndex); indices.Add(baseIndex + 1); indices.Add(baseIndex + 2);
                indices.Add(baseIndex); indices.Add(baseIndex + 2); indices.Add(baseIndex + 3);
                // The vertices are white; the tint comes from the line material's _Color.
                var color = new Color32(255, 255, 255, 255);
                for (int i = 0; i < 4; i++) colors.Add(color);
            }
        }
        /// <summary>
        /// Ranks an edge for a viewpoint given in model space. It returns 2 for open boundaries and
        /// for silhouettes, where one face points toward the eye and the other away. It returns 1
        /// for sharp edges that are strong creases, or for any sharp edge when details is on, and 0
        /// to skip. In orthographic mode eye is already a direction toward the camera; otherwise
        /// the direction is taken from the edge midpoint.
        /// </summary>
        internal static int Priority(Edge edge, Vector3 eye, bool orthographic, bool details)
        {
            Vector3 direction = orthographic ? eye : eye - (edge.A + edge.B) * 0.5f;
            if (edge.Faces == 1 || (edge.Faces == 2 &&
                Vector3.Dot(edge.Normal, direction) * Vector3.Dot(edge.Other, direction) < 0))
                return 2;
            return edge.Sharp && (details ||
                Math.Abs(Vector3.Dot(edge.Normal, edge.Other)) < StrongCreaseCos) ? 1 : 0;
        }
        /// <summary>
        /// The width factor: 1.1 for priority 2, 0.825 for strong creases, and 0.55 for the milder
        /// sharp edges that only Details lets through.
        /// </summary>
        internal static float Weight(Edge edge, int priority)
        {
            if (priority == 2) return 1.1f;
            return Math.Abs(Vector3.Dot(edge.Normal, edge.Other)) < StrongCreaseCos ? 0.825f : 0.55f;
        }
        /// <summary>
        /// Welds vertices by snapped position, then walks whole triangles and merges their sides by
        /// welded id pair. A trailing one or two indices are ignored, and duplicate triangles and
        /// triangles with near-zero area add no edges.
        /// </summary>
        internal static Edge[] Build(Vector3[] vertices, int[] triangles)
        {
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
            foreach (Vector3 p in vertices) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            // The grid step is a millionth of the bounding-box diagonal and at least 1e-7, so a
            // mesh 10 units across welds on a 1e-5 grid.
            double step = Math.Max(1e-7, (max - min).magnitude * 1e-6);
            var points = new Dictionary<Point, int>();
            int[] weld = new int[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                Point p = new Point(vertices[i], step); int id;
                // Ids are handed out in first-seen order, so weld[i] is a dense index.
                if (!points.TryGetValue(p, out id)) { id = points.Count; points.Add(p, id); }
                weld[i] = id;
            }
            var edges = new Dictionary<Key, Edge>();
            var emitted = new HashSet<Triangle>();
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                // The duplicate check uses welded ids, so a copy built from split vertices is
                // still skipped.
                if (!emitted.Add(new Triangle(weld[a], weld[b], weld[c]))) continue;
                Vector3 n = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                // A near-zero cross product means a collinear or collapsed triangle, whose normal
                // would be meaningless.
                if (n.sqrMagnitude < 1e-20f) continue;
                n /= (float)Math.Sqrt(n.sqrMagnitude);
                Add(edges, vertices, weld, a, b, n); Add(edges, vertices, weld, b, c, n); Add(edges, vertices, weld, c, a, n);
            }
            Edge[] result = new Edge[edges.Count]; edges.Values.CopyTo(result, 0);
            return result;
        }
        /// <summary>
        /// Records one triangle side. The first triangle fixes the endpoints and Normal; later ones
        /// overwrite Other and can set Sharp but never clear it.
        /// </summary>
        private static void Add(Dictionary<Key, Edge> edges, Vector3[] vertices, int[] weld, int a, int b, Vector3 normal)
        {
            // Sides whose ends welded together have zero length and are skipped.
            if (weld[a] == weld[b]) return;
            Key key = new Key(weld[a], weld[b]); Edge edge;
            if (!edges.TryGetValue(key, out edge)) edge = new Edge { A = vertices[a], B = vertices[b], Normal = normal };
            else { edge.Other = normal; edge.Sharp |= Math.Abs(Vector3.Dot(edge.Normal, normal)) < 0.94f; }
            edge.Faces++; edges[key] = edge;
        }

        /// <summary>
        /// Starts a pass for one camera: it clears this pass's drawings and used sets and captures
        /// camera state for culling, projection and quad sizing. It must precede Surface, because
        /// Surface reads _frustum and the eye fields.
        /// </summary>
        internal void Begin(Camera camera, float pixels)
        {
            _pixels = pixels;
            _drawings.Clear();
            _used.Clear();
            _usedSkins.Clear();
            Transform t = camera.transform;
            _position = t.position; _forward = t.forward; _right = t.right; _up = t.up;
            _project = camera.projectionMatrix * camera.worldToCameraMatrix;
            _orthographic = camera.orthographic;
            // These planes are in world space, matching renderer.bounds in Surface.
            _frustum = GeometryUtility.CalculateFrustumPlanes(_project);
            // Clamped to 1 so the divisions in Segment never divide by zero.
            _height = Math.Max(1, camera.pixelHeight);
            _width = Math.Max(1, camera.pixelWidth);
            // Set slightly beyond the camera near plane so clipped endpoints stay in front of it.
            _near = camera.nearClipPlane * 1.001f;
            _halfSpan = camera.orthographicSize;
            // fieldOfView is the full vertical angle in degrees; dividing by 360 instead of 180
            // gives the tangent of half that angle, which Segment needs.
            _tan = (float)Math.Tan(camera.fieldOfView * Math.PI / 360.0);
        }
        private Vector3 _position, _forward, _right, _up;
        private Matrix4x4 _project;
        private Plane[] _frustum;
        private bool _orthographic;
        private float _height, _width, _near, _halfSpan, _tan;
        private View CurrentView()
        {
            return new View {
                _position = _position, _forward = _forward, _right = _right, _up = _up,
                _project = _project, _orthographic = _orthographic, Details = Details,
                _height = _height, _width = _width, _near = _near, _halfSpan = _halfSpan, _tan = _tan,
                _pixels = _pixels
            };
        }
        /// <summary>
        /// Draws edges start through end-1 of one drawing. Each edge is ranked from the drawing's
        /// model-space eye and, if kept, transformed to world space and widened by Segment. The
        /// method is static and writes only to output, so workers can run it on disjoint ranges.
        /// </summary>
        private static void Emit(View view, Drawing drawing, Geometry output, int start, int end)
        {
            Edge[] edges = drawing.Edges;
            Matrix4x4 model = drawing.Matrix;
            for (int edgeIndex = start; edgeIndex < end; edgeIndex++)
            {
                Edge edge = edges[edgeIndex];
                int priority = Priority(edge, drawing.Eye, view._orthographic, view.Details);
                if (priority > 0) view.Segment(output, model.MultiplyPoint3x4(edge.A),
                    model.MultiplyPoint3x4(edge.B), Weight(edge, priority));
            }
        }
        /// <summary>
        /// Rebuilds the quad buffers only if the view or the queued drawings differ from the last
        /// build, and returns whether it did. The comparison is ordered, so the same drawings in
        /// another order still trigger a rebuild.
        /// </summary>
        private bool UpdateGeometry()
        {
            View view = CurrentView();
            bool unchanged = _geometryReady && view.Equals(_previousView) &&
                _drawings.Count == _previousDrawings.Count;
            if (unchanged)
            {
                for (int i = 0; i < _drawings.Count; i++)
                {
                    Drawing drawing = _drawings[i];
                    if (!drawing.Equals(_previousDrawings[i])) { unchanged = false; break; }
                }
            }
            if (unchanged) return false;
            long edgeCount = 0;
            foreach (Drawing drawing in _drawings) edgeCount += drawing.Edges.Length;
            // Below 32768 edges one thread builds the quads. Otherwise up to 4 workers are used,
            // leaving one core free, so 8 cores give 4 workers and 2 cores give 1.
            int workers = edgeCount < 32768 ? 1 :
                Math.Min(4, Math.Max(1, Environment.ProcessorCount - 1));
            RebuildGeometry(workers);
            _previousView = view;
            // The list is copied rather than aliased, because Begin clears _drawings on the next
            // pass.
            _previousDrawings.Clear();
            _previousDrawings.AddRange(_drawings);
            _geometryReady = true;
            return true;
        }
        /// <summary>
        /// Splits all queued edges, taken in drawing order, into equal contiguous ranges, one per
        /// worker.
        /// </summary>
        private void RebuildGeometry(int workers)
        {
            _geometry.Clear();
            View view = CurrentView();
            if (workers <= 1)
            {
                foreach (Drawing drawing in _drawings)
                    Emit(view, drawing, _geometry, 0, drawing.Edges.Length);
                return;
            }
            if (_workers == null || _workers.Length != workers)
            {
                _workers = new Geometry[workers];
                for (int i = 0; i < workers; i++) _workers[i] = new Geometry();
            }
            long total = 0;
            foreach (Drawing drawing in _drawings) total += drawing.Edges.Length;
            Parallel.For(0, workers, new ParallelOptions { MaxDegreeOfParallelism = workers }, worker =>
            {
                Geometry output = _workers[worker];
                output.Clear();
                // long arithmetic keeps total * worker from overflowing. With 100000 edges and 3
                // workers the ranges are 0-33333, 33333-66666 and 66666-100000.
                long first = total * worker / workers, stop = total * (worker + 1) / workers;
                long at = 0;
                foreach (Drawing drawing in _drawings)
                {
                    int count = drawing.Edges.Length;
                    // Converts the global range to this drawing's local indices, clamped to
                    // 0..count; at is the global index of the drawing's first edge.
                    int start = (int)Math.Min(count, Math.Max(0, first - at));
                    int end = (int)Math.Max(0, Math.Min(count, stop - at));
                    if (start < end) Emit(view, drawing, output, start, end);
                    at += count;
                    // Any later drawings lie wholly past this worker's range.
                    if (at >= stop) break;
                }
            });
            // Parallel.For returns after every writer has finished; the main thread then concatenates in
            // deterministic index order and changes Unity objects alone.
            foreach (Geometry part in _workers)
            {
                // A worker's indices are local to its own buffer, so each is shifted by the vertex
                // count already merged.
                int offset = _geometry.Vertices.Count;
                _geometry.Vertices.AddRange(part.Vertices);
                _geometry.Colors.AddRange(part.Colors);
                foreach (int index in part.Indices) _geometry.Indices.Add(index + offset);
            }
        }

        public MonitorCraftLines()
        {
        }
        /// <summary>
        /// Queues lines for one renderer and adds its depth writes to depth. It returns false when
        /// no lines can be drawn for it: no surface material, missing shader, no mesh, no selected
        /// submesh, or a failed edge build. It returns true when a drawing was queued or the
        /// renderer lay outside the frustum. materials defaults to the renderer's shared materials
        /// and is matched to submeshes by index.
        /// </summary>
        internal bool Surface(Renderer renderer, Rendering.CommandBuffer depth, Color color,
            IList<Material> materials = null)
        {
            if (materials == null) materials = renderer.sharedMaterials;
            if (!MonitorMaterials.HasSurface(materials)) return false;
            if (!Materials(color)) return false;
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            Mesh mesh;
            bool live = false;
            Matrix4x4 transformToWorld;
            if (skinned != null)
            {
                if (skinned.sharedMesh == null) return false;
                // The renderer and any existing snapshot are marked used before frustum culling,
                // so a renderer briefly off screen keeps its bake and cached edges through End.
                _usedSkins.Add(skinned);
                Skin state;
                if (_skins.TryGetValue(skinned, out state)) _used.Add(state.Snapshot);
                if (!GeometryUtility.TestPlanesAABB(_frustum, renderer.bounds)) return true;
                // The snapshot mesh is created on the first visible pass and stays the same object
                // across bakes.
                if (state == null) { state = new Skin { Snapshot = new Mesh { hideFlags = HideFlags.HideAndDontSave } };
                    _skins.Add(skinned, state); }
                // A bake rewrites the snapshot in place, so live forces an edge rebuild even when
                // its vertex count and bounds happen to match the cached ones.
                live = UpdateSkin(skinned, state);
                mesh = state.Snapshot;
                transformToWorld = skinned != null ?
                    CraftMeshGeometry.BakedToWorld(skinned.transform.position, skinned.transform.rotation) :
                    renderer.localToWorldMatrix;
            }
            else
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null) return false;
                _used.Add(mesh);
                if (!GeometryUtility.TestPlanesAABB(_frustum, renderer.bounds)) return true;
                transformToWorld = renderer.localToWorldMatrix;
            }
            // Hashes which submeshes use surface materials. With three submeshes drawn as yes, no,
            // yes it runs 17*31+1 = 528, 528*31 = 16368, 16368*31+1 = 507409.
            int selection = 17;
            int selected = 0;
            for (int i = 0; i < mesh.subMeshCount; i++)
            {
                bool draw = i < materials.Count && MonitorMaterials.Surface(materials[i]);
                selection = selection * 31 + (draw ? 1 : 0);
                if (draw) selected++;
            }
            if (selected == 0) return false;
            _used.Add(mesh);
            // Scope edges with the exact triangles that drew its surface.
            var key = new CacheKey(mesh, selection);
            Cached cached;
            if (!_cache.TryGetValue(key, out cached)) { cached = new Cached(); _cache.Add(key, cached); }
            if (cached.Edges == null || live || cached.Vertices != mesh.vertexCount ||
                cached.Bounds != mesh.bounds || cached.Selection != selection)
            {
                try
                {
                    // Meshes over a million vertices go to the catch path, which leaves them
                    // without lines.
                    if (mesh.vertexCount > 1000000) throw new InvalidOperationException(
                        "Mesh exceeds the line geometry budget.");
                    bool[] selectedSubmeshes = new bool[mesh.subMeshCount];
                    for (int i = 0; i < selectedSubmeshes.Length && i < materials.Count; i++)
                        selectedSubmeshes[i] = MonitorMaterials.Surface(materials[i]);
                    // Only triangles of the selected submeshes reach Build, so a side shared with
                    // an unselected submesh has one face and is drawn as a boundary.
                    int[] triangles = CraftMeshGeometry.Triangles(mesh, selectedSubmeshes);
                    Edge[] edges = Build(mesh.vertices, triangles);
                    // Keep smooth boundaries but drop triangulation diagonals.
                    var retained = new List<Edge>();
                    // A two-faced edge is dropped only if it is not Sharp and its normals lie
                    // within about 0.08 degrees. This removes the diagonal of a flat quad but
                    // keeps edges across gently curved faces.
                    foreach (Edge edge in edges)
                        if (edge.Faces != 2 || edge.Sharp || Math.Abs(Vector3.Dot(edge.Normal, edge.Other)) < 0.999999f)
                            retained.Add(edge);
                    cached.Edges = retained.ToArray();
                    cached.Failed = false;
                }
                catch (Exception error)
                {
                    // Submit no lines only for this one monitor rather than failing in the global
                    // rendering callback every frame.
                    if (!cached.Failed) DebugLog.WriteWarning("Monitor lines skipped for " + mesh.name + ". " +
                        error.Message);
                    // The warning fires only on the first failure since the last success. The
                    // empty array, together with the inputs recorded below, stops retries until
                    // the mesh, the selection or the skin changes.
                    cached.Edges = new Edge[0]; cached.Failed = true;
                }
                cached.Vertices = mesh.vertexCount; cached.Bounds = mesh.bounds; cached.Selection = selection;
            }
            if (cached.Failed) return false;
            // Depth-only materials draw the renderer itself. Surface submeshes are redrawn with
            // _depth, which has depth writing on and a clear color.
            for (int s = 0; s < mesh.subMeshCount && s < materials.Count; s++)
            {
                if (materials[s] == null) continue;
                if (MonitorMaterials.DepthOnly(materials[s])) depth.DrawRenderer(renderer, materials[s], s);
                else if (MonitorMaterials.Surface(materials[s])) depth.DrawMesh(mesh, transformToWorld, _depth, s, 0);
            }
            Matrix4x4 inverse = transformToWorld.inverse;
            // The camera is moved into model space so Priority can use the untransformed normals:
            // its position in perspective mode, or the direction toward it in orthographic mode.
            Vector3 eye = _orthographic ? inverse.MultiplyVector(-_forward) : inverse.MultiplyPoint3x4(_position);
            _drawings.Add(new Drawing { Edges = cached.Edges, Matrix = transformToWorld, Eye = eye });
            return true;
        }
        /// <summary>
        /// Bakes the renderer into state.Snapshot when any recorded input differs from the last
        /// call, and returns whether it baked. Every recorded input is refreshed even when nothing
        /// changed.
        /// </summary>
        private bool UpdateSkin(SkinnedMeshRenderer renderer, Skin state)
        {
            Mesh source = renderer.sharedMesh;
            Transform[] bones = renderer.bones;
            source.GetBindposes(_bindposes);
            var bind = _bindposes;
            Matrix4x4 transform = renderer.transform.localToWorldMatrix;
            Matrix4x4 renderToWorld = renderer.localToWorldMatrix;
            int quality = (int)renderer.quality;
            // A renderer quality of 0 is replaced with the project-wide skin weight setting, so a
            // change there also triggers a bake.
            if (quality == 0) quality = (int)QualitySettings.skinWeights;
            int shapeCount = source.blendShapeCount;
            bool changed = !state.Ready || state.Original != source ||
                state.Vertices != source.vertexCount || state.Bounds != source.bounds ||
                !state.Transform.Equals(transform) || !state.RenderMatrix.Equals(renderToWorld) ||
                state.Quality != quality || state.Pose == null || state.Pose.Length != bones.Length ||
                state.Bind == null || state.Bind.Length != bind.Count || state.Weights == null ||
                state.Weights.Length != shapeCount;
            // A Cloth component forces a bake on every call.
            if (renderer.GetComponent("Cloth") != null) changed = true;
            if (state.Pose == null || state.Pose.Length != bones.Length) state.Pose = new Matrix4x4[bones.Length];
            if (state.Weights == null || state.Weights.Length != shapeCount) state.Weights = new float[shapeCount];
            for (int i = 0; i < bones.Length; i++)
            {
                // A missing bone records a zero matrix.
                Matrix4x4 matrix = bones[i] != null ? bones[i].localToWorldMatrix : Matrix4x4.zero;
                if (!state.Pose[i].Equals(matrix) || state.Bones == null || i >= state.Bones.Length ||
                    state.Bones[i] != bones[i]) changed = true;
                state.Pose[i] = matrix;
            }
            // Bind poses are compared only when nothing else changed, and reaching the comparison
            // guarantees that state.Bind already has bind.Count entries.
            if (!changed) for (int i = 0; i < bind.Count; i++) if (!state.Bind[i].Equals(bind[i])) { changed = true; break; }
            for (int i = 0; i < shapeCount; i++)
            {
                float weight = renderer.GetBlendShapeWeight(i);
                if (state.Weights[i] != weight) changed = true;
                state.Weights[i] = weight;
            }
            state.Original = source; state.Vertices = source.vertexCount; state.Bounds = source.bounds;
            state.Transform = transform; state.RenderMatrix = renderToWorld; state.Quality = quality; state.Bones = bones;
            if (state.Bind == null || state.Bind.Length != bind.Count) state.Bind = new Matrix4x4[bind.Count];
            bind.CopyTo(state.Bind);
            // Ready is cleared around BakeMesh, so if the bake throws, the next call bakes again.
            if (changed) { state.Ready = false; renderer.BakeMesh(state.Snapshot); state.Ready = true; }
            return changed;
        }
        /// <summary>
        /// Uploads rebuilt quads into the shared dynamic mesh and queues one draw with the line
        /// material. When nothing changed, the previous upload is drawn again.
        /// </summary>
        internal void Submit(Rendering.CommandBuffer commands)
        {
            if (UpdateGeometry() || _mesh == null) try
            {
                if (_mesh == null)
                {
                    _mesh = new Mesh { hideFlags = HideFlags.HideAndDontSave };
                    // 32-bit indices are used because the line mesh can exceed 65535 vertices.
                    _mesh.indexFormat = Rendering.IndexFormat.UInt32;
                    _mesh.MarkDynamic();
                }
                _mesh.Clear();
                _mesh.SetVertices(_geometry.Vertices);
                _mesh.SetColors(_geometry.Colors);
                _mesh.SetTriangles(_geometry.Indices, 0);
            }
            catch
            {
                // Forces the next Submit to rebuild and upload instead of treating a half-uploaded
                // mesh as current.
                _geometryReady = false;
                throw;
            }
            // All lines in this draw share _line's color, which is whatever the latest Surface
            // call set.
            if (_geometry.Indices.Count > 0) commands.DrawMesh(_mesh, Matrix4x4.identity, _line, 0, 0);
        }
        // Retire keys for meshes unused in every command buffer of this frame.
        internal void End()
        {
            // Destroyed meshes and renderers compare equal to null, so their entries are evicted
            // as well.
            _stale.Clear();
            foreach (KeyValuePair<CacheKey, Cached> item in _cache)
                if (item.Key.Mesh == null || !_used.Contains(item.Key.Mesh)) _stale.Add(item.Key);
            foreach (CacheKey key in _stale) _cache.Remove(key);
            _staleSkins.Clear();
            foreach (KeyValuePair<SkinnedMeshRenderer, Skin> item in _skins)
                if (item.Key == null || !_usedSkins.Contains(item.Key)) _staleSkins.Add(item.Key);
            foreach (SkinnedMeshRenderer key in _staleSkins)
            { UnityEngine.Object.Destroy(_skins[key].Snapshot); _skins.Remove(key); }
            _staleSkins.Clear();
        }

        /// <summary>
        /// Destroys every mesh and material this instance created, including skin snapshots, and
        /// empties all state. After that, Materials and Submit would create fresh objects.
        /// </summary>
        public void Dispose()
        {
            if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
            if (_depth != null) UnityEngine.Object.Destroy(_depth);
            if (_line != null) UnityEngine.Object.Destroy(_line); foreach (Skin state in _skins.Values) UnityEngine.Object.Destroy(state.Snapshot);
            _geometry.Clear(); _drawings.Clear(); _previousDrawings.Clear(); _workers = null; _geometryReady = false;
            _mesh = null; _depth = _line = null; _skins.Clear(); _cache.Clear(); _used.Clear(); _usedSkins.Clear(); _staleSkins.Clear(); _bindposes.Clear();
        }

        /// <summary>
        /// Creates the depth and line materials once from a built-in colored shader and sets the
        /// line color on every call. If the shader cannot be found it returns false, warns once,
        /// and retries the lookup on each later call.
        /// </summary>
        private bool Materials(Color color)
        {
            if (_depth == null)
            {
                Shader shader = Shader.Find("Hidden/Internal-Colored");
                if (shader == null)
                {
                    if (!_missingShader) DebugLog.WriteWarning("Monitor line shader is unavailable; " +
                        "retaining original surfaces.");
                    _missingShader = true;
                    return false;
                }
                _depth = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                _depth.SetColor("_Color", Color.clear); _depth.SetInt("_SrcBlend", 0);
                _depth.SetInt("_DstBlend", 1); _depth.SetInt("_ZWrite", 1); _depth.SetInt("_ZTest", 4);
                _depth.SetInt("_Cull", 0);
                // The line material copies the depth material's settings, then turns off depth
                // writes, changes the blending and adds a negative depth bias.
                _line = new Material(_depth) { hideFlags = HideFlags.HideAndDontSave };
                _line.SetInt("_ZWrite", 0); _line.SetInt("_SrcBlend", 5); _line.SetInt("_DstBlend", 10);
                _line.SetFloat("_ZBias", -1);
            }
            _line.SetColor("_Color", color);
            return true;
        }
    }
}
