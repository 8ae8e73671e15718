/*
 * Finds triangles whose winding disagrees with their neighbours and flips the smaller side of each
 * connected region that can be oriented consistently. Analyze flattens the triangle list, or the
 * concatenated submeshes grouped by their component names, and welds vertices by exact position.
 * It records each triangle edge with its direction and sorts these records so that uses of the
 * same edge sit together. Each edge shared by exactly two faces links them with a same-side or
 * opposite-side flag, and a breadth-first walk over these links puts every face on one of two
 * sides. Faces on the side to flip are rewritten in the flat index array and in any submesh that
 * holds them, and the result also returns the counts found along the way.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Stencil
{
    /// <summary>
    /// Holds the mesh and the counts gathered during analysis. The mesh is the input object itself
    /// when nothing was flipped or analysis stopped early, and SkippedReason is non-null only when
    /// a precondition stopped analysis before counting.
    /// </summary>
    internal sealed class MeshWindingRepairResult
    {
        public readonly ReferenceMeshData Mesh;
        /// <summary>
        /// Number of edges shared by two faces that traverse the edge in the same direction, so
        /// their windings disagree.
        /// </summary>
        public readonly int MixedEdges;
        public readonly int RepairedTriangles;
        /// <summary>
        /// Regions left unflipped because they reach a skipped face or cannot be given one
        /// consistent orientation.
        /// </summary>
        public readonly int UnresolvedComponents;
        /// <summary>
        /// Edge keys used by exactly one face within a group.
        /// </summary>
        public readonly int BoundaryEdges;
        /// <summary>
        /// Edge keys used by three or more faces; every face on such an edge is excluded from
        /// repair.
        /// </summary>
        public readonly int NonManifoldEdges;
        /// <summary>
        /// Edge pairs whose two faces lie on the same three welded positions.
        /// </summary>
        public readonly int DuplicatePairs;
        public readonly string SkippedReason;

        public MeshWindingRepairResult(ReferenceMeshData mesh,
            int mixed = 0, int repaired = 0, int unresolved = 0,
            int boundary = 0, int nonManifold = 0, int duplicates = 0,
            string skippedReason = null)
        {
            Mesh = mesh;
            MixedEdges = mixed;
            RepairedTriangles = repaired;
            UnresolvedComponents = unresolved;
            BoundaryEdges = boundary;
            NonManifoldEdges = nonManifold;
            DuplicatePairs = duplicates;
            SkippedReason = skippedReason;
        }
    }

    internal static class MeshWindingRepair
    {
        // Keep the probe bounded on large meshes so the edge and component
        // arrays do not become an unbounded import-time cost.
        internal const int MaxTriangles = 4000000;
        internal const int MaxVertices = 12000000;

        /// <summary>
        /// Form that cannot be cancelled and drops the counts; it returns the input object
        /// unchanged whenever nothing was flipped.
        /// </summary>
        public static ReferenceMeshData Repair(ReferenceMeshData source)
        {
            return Analyze(source, CancellationToken.None).Mesh;
        }

        public static MeshWindingRepairResult Analyze(ReferenceMeshData source,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (source == null || !source.HasGeometry)
                return new MeshWindingRepairResult(source, 0, 0, 0, 0, 0, 0, null);
            // The limits are checked before any per-face array is allocated. Triangles.Length / 3
            // counts faces, so 12,000,003 indices count as 4,000,001 faces and are refused.
            if (source.Vertices.Length > MaxVertices || source.Triangles.Length / 3 > MaxTriangles)
                return new MeshWindingRepairResult(source, 0, 0, 0, 0, 0, 0,
                    "Mesh exceeds automatic repair memory limits.");

            // With submeshes the total is rebuilt from the children starting at zero; without them
            // the flat list is the total. The total must then equal Triangles.Length, so submeshes
            // covering 300 indices over a 303-index flat list are rejected.
            long sourceTriangleCount = source.HasSubmeshes ? 0 : source.Triangles.Length;
            foreach (var child in source.Submeshes)
            {
                if (child.Triangles.Length % 3 != 0)
                    return new MeshWindingRepairResult(source, 0, 0, 0, 0, 0, 0,
                        "Incomplete triangle indices.");
                sourceTriangleCount += child.Triangles.Length;
            }
            if (sourceTriangleCount != source.Triangles.Length || sourceTriangleCount % 3 != 0)
                return new MeshWindingRepairResult(source, 0, 0, 0, 0, 0, 0,
                    "Submesh topology does not match the source mesh.");

            var indices = new int[checked((int)sourceTriangleCount)];
            int triangleCount = indices.Length / 3;
            // scope[f] is the group id of face f. Edges match only within one group, so faces from
            // submeshes with different component names are never linked, even where they share
            // positions.
            var scope = new int[triangleCount];
            if (!source.HasSubmeshes)
            {
                Array.Copy(source.Triangles, indices, indices.Length);
            }
            else
            {
                // Submeshes with the same ordered list of component names share one group id,
                // given in first-seen order. The NUL separator keeps lists such as ["ab","c"] and
                // ["a","bc"] apart.
                var components = new Dictionary<string, int>(StringComparer.Ordinal);
                int at = 0;
                foreach (var child in source.Submeshes)
                {
                    string signature = string.Join("\0", child.ComponentNames);
                    int assigned;
                    if (!components.TryGetValue(signature, out assigned))
                    {
                        assigned = components.Count;
                        components.Add(signature, assigned);
                    }
                    Array.Copy(child.Triangles, 0, indices, at, child.Triangles.Length);
                    // Every child length is a multiple of 3, so at stays on a face boundary. A
                    // 6-index submesh that follows a 9-index one fills faces 3 and 4.
                    for (int f = at / 3; f < (at + child.Triangles.Length) / 3; f++)
                        scope[f] = assigned;
                    at += child.Triangles.Length;
                }
            }

            // ids maps each vertex index to a welded position id, so faces on a seam with split
            // vertices still connect; -1 marks a non-finite position.
            var ids = BuildPositionIds(source.Vertices, token);
            // Each face adds at most three edges, so one Edge per index is enough. partner is
            // indexed by slot (face * 3 + corner) and stays -1 for an edge with no usable
            // neighbour.
            var edges = new Edge[indices.Length];
            var partner = new int[indices.Length];
            for (int i = 0; i < partner.Length; i++) partner[i] = -1;
            // skip marks faces that cannot be repaired; any region that reaches one is left
            // unresolved.
            var skip = new bool[triangleCount];
            int edgeCount = 0;
            for (int f = 0; f < triangleCount; f++)
            {
                // (f & 4095) == 0 polls the token once every 4096 iterations, which keeps the
                // check cheap.
                if ((f & 4095) == 0) token.ThrowIfCancellationRequested();
                int t = f * 3;
                int a = Id(ids, indices[t]), b = Id(ids, indices[t + 1]), c = Id(ids, indices[t + 2]);
                // A face adds no edges, and so links to nothing, when it has an out-of-range
                // index, a non-finite corner, two corners welded to one position, or zero area.
                if (a < 0 || b < 0 || c < 0 || a == b || b == c || c == a
                    || !NonDegenerate(source.Vertices, indices, t))
                {
                    skip[f] = true;
                }
                else
                {
                    // The edges a→b, b→c and c→a follow the stored winding, so the direction bit
                    // in Use reflects how the face is oriented along each edge.
                    AddEdge(edges, ref edgeCount, a, b, scope[f], t);
                    AddEdge(edges, ref edgeCount, b, c, scope[f], t + 1);
                    AddEdge(edges, ref edgeCount, c, a, scope[f], t + 2);
                }
            }
            try
            {
                // Sorting by group and then by the smaller and larger position id puts every use
                // of one undirected edge within a group into a single contiguous run.
                Array.Sort(edges, 0, edgeCount, new EdgeComparer(token));
            }
            catch (InvalidOperationException)
            {
                // Cancellation raised inside IComparer is wrapped in an
                // InvalidOperationException. The operation is cancelled, not
                // invalid, so preserve the cancellation contract.
                token.ThrowIfCancellationRequested();
                throw;
            }
            int mixed = 0, boundary = 0, nonManifold = 0, duplicates = 0;
            for (int e = 0; e < edgeCount;)
            {
                if ((e & 4095) == 0) token.ThrowIfCancellationRequested();
                // Each run [e, end) is one undirected edge key, and its length picks the case: one
                // use, two uses, or more.
                int end = e + 1;
                while (end < edgeCount && edges[e].SameKey(edges[end])) end++;
                int count = end - e;
                if (count == 1) boundary++;
                else if (count != 2)
                {
                    nonManifold++;
                    // An edge used three or more times has no single neighbour to follow, so every
                    // face on it is excluded rather than linked arbitrarily.
                    for (int j = e; j < end; j++)
                        skip[edges[j].Use / 6] = true;
                }
                else
                {
                    var a = edges[e];
                    var b = edges[e + 1];
                    // Use / 6 gives back the face because Use = slot * 2 + bit and slot = face * 3
                    // + corner. For face 5, corner 2 and bit 1, Use is 35 and 35 / 6 = 5, while 35
                    // / 2 = 17 is the slot.
                    int aFace = a.Use / 6, bFace = b.Use / 6;
                    // Two faces on the same three positions are duplicates and
                    // leave their component unresolved.
                    if (SameFace(aFace, bFace, indices, ids))
                    {
                        duplicates++;
                        skip[aFace] = true;
                        skip[bFace] = true;
                        e = end;
                        continue;
                    }
                    // Neighbours wound the same way traverse a shared edge in opposite directions,
                    // so equal bits mean disagreement. Faces (0,1,2) and (1,0,3) run edge 0-1 as
                    // 0→1 and 1→0, get bits 0 and 1, and so agree.
                    bool disagrees = ((a.Use & 1) == (b.Use & 1));
                    if (disagrees) mixed++;
                    // Each slot stores the neighbour face shifted left one bit, with the low bit
                    // set when the neighbour must end up on the opposite side.
                    partner[a.Use / 2] = bFace * 2 + (disagrees ? 1 : 0);
                    partner[b.Use / 2] = aFace * 2 + (disagrees ? 1 : 0);
                }
                e = end;
            }
            // Drops the reference to the edge array so it can be collected before the traversal
            // arrays are allocated.
            edges = null;

            // state is 0 for unvisited and 1 or 2 for a face's side, and visited ends up marking
            // the faces to flip. stack is read at head and appended at tail, so the walk is
            // breadth-first.
            var state = new byte[triangleCount];
            var visited = new bool[triangleCount];
            // A face is enqueued only while its state is still 0 and its state is set at once, so
            // each face enters at most once and triangleCount entries suffice.
            var stack = new int[triangleCount];
            int repaired = 0, unresolved = 0;
            for (int root = 0; root < triangleCount; root++)
            {
                if ((root & 4095) == 0) token.ThrowIfCancellationRequested();
                if (state[root] != 0) continue;
                int head = 0, tail = 0;
                stack[tail++] = root;
                state[root] = 1;
                bool conflict = false;
                // containsOne counts the faces of this region that are assigned side 2.
                int containsOne = 0;
                while (head < tail)
                {
                    if ((head & 4095) == 0) token.ThrowIfCancellationRequested();
                    int f = stack[head++];
                    // Any skipped face reached here marks the whole region unresolved. A skipped
                    // face with no links forms a region of its own and is counted as unresolved
                    // too.
                    conflict |= skip[f];
                    if (state[f] == 2) containsOne++;
                    for (int k = 0; k < 3; k++)
                    {
                        int p = partner[f * 3 + k];
                        if (p < 0) continue;
                        int other = p >> 1;
                        // An agreeing link copies the current side, and a disagreeing one maps 1
                        // to 2 and 2 to 1 through 3 - state.
                        byte value = (p & 1) == 0 ? state[f] : (byte)(3 - state[f]);
                        if (state[other] == 0)
                        {
                            state[other] = value;
                            stack[tail++] = other;
                        }
                        else if (state[other] != value)
                        {
                            // A face required to be on both sides means a cycle of links with an
                            // odd number of disagreements, so no single orientation exists for the
                            // region.
                            conflict = true;
                        }
                    }
                }
                if (conflict)
                {
                    unresolved++;
                    continue;
                }
                // The side holding more faces is kept; on a tie the root's
                // side is kept.
                bool invert = containsOne > tail - containsOne;
                // Faces on the side not kept are marked. With 5 faces of which 3 are on side 2,
                // invert is true and the 2 side-1 faces are marked.
                for (int i = 0; i < tail; i++)
                {
                    if ((state[stack[i]] == 2) ^ invert)
                    {
                        visited[stack[i]] = true;
                        repaired++;
                    }
                }
            }
            // When nothing is flipped the input mesh is returned as is, and the counts still
            // report what was found.
            if (repaired == 0)
                return new MeshWindingRepairResult(source, mixed, 0, unresolved, boundary,
                    nonManifold, duplicates, null);

            token.ThrowIfCancellationRequested();
            for (int f = 0; f < triangleCount; f++)
                if (visited[f]) Swap(indices, f * 3);

            // Submesh faces lie one after another in indices, so triangleOffset, counted in faces,
            // maps submesh face i to flat face triangleOffset + i. A submesh with no flipped face
            // is reused as the same object; a touched one gets a cloned and flipped index array
            // with its other data carried over.
            var repairedSubmeshes = new ReferenceSubmeshData[source.Submeshes.Length];
            int triangleOffset = 0;
            for (int s = 0; s < repairedSubmeshes.Length; s++)
            {
                var child = source.Submeshes[s];
                bool touched = false;
                for (int i = 0; i < child.Triangles.Length / 3; i++)
                    touched |= visited[triangleOffset + i];
                if (!touched)
                {
                    repairedSubmeshes[s] = child;
                }
                else
                {
                    var repairedTriangles = (int[])child.Triangles.Clone();
                    for (int i = 0; i < repairedTriangles.Length / 3; i++)
                        if (visited[triangleOffset + i]) Swap(repairedTriangles, i * 3);
                    repairedSubmeshes[s] = new ReferenceSubmeshData(child.MaterialName,
                        repairedTriangles, child.ComponentNames,
                        child.DiffuseTextureOverridePath);
                }
                triangleOffset += child.Triangles.Length / 3;
            }
            token.ThrowIfCancellationRequested();
            // The source's vertex, UV and normal arrays are passed on, and only the index data
            // differs.
            var mesh = new ReferenceMeshData(source.Vertices, indices, source.UVs,
                source.Normals, repairedSubmeshes);
            return new MeshWindingRepairResult(mesh, mixed, repaired, unresolved, boundary,
                nonManifold, duplicates, null);
        }

        /// <summary>
        /// Gives equal positions one id in first-seen order, so ids run densely from 0: vertices
        /// (0,0,0), (1,0,0) and (0,-0,0) get 0, 1 and 0. Non-finite positions get -1, and the
        /// initial dictionary capacity is capped at 2^18 entries.
        /// </summary>
        private static int[] BuildPositionIds(Float3[] vertices, CancellationToken token)
        {
            var lookup = new Dictionary<PositionKey, int>(
                Math.Min(vertices.Length, 1 << 18));
            var ids = new int[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                if ((i & 4095) == 0) token.ThrowIfCancellationRequested();
                var v = vertices[i];
                if (!Finite(v.X) || !Finite(v.Y) || !Finite(v.Z)) { ids[i] = -1; continue; }
                var key = new PositionKey(v);
                int id;
                if (!lookup.TryGetValue(key, out id))
                {
                    id = lookup.Count;
                    lookup.Add(key, id);
                }
                ids[i] = id;
            }
            return ids;
        }

        private static void AddEdge(Edge[] edges, ref int count, int from, int to,
            int scope, int slot)
        {
            // Stores the undirected key as (min, max) plus a bit that is 1 when the edge runs from
            // the larger id to the smaller. Callers never pass from == to, so >= acts as >.
            edges[count++] = new Edge {
                A = Math.Min(from, to), B = Math.Max(from, to), Scope = scope,
                Use = slot * 2 + (from >= to ? 1 : 0)
            };
        }

        /// <summary>
        /// True when every welded position of the first face is among the second face's three. For
        /// two different faces that already share an edge, this means both lie on the same three
        /// positions, whatever their corner order or winding.
        /// </summary>
        private static bool SameFace(int first, int second, int[] indices, int[] ids)
        {
            for (int i = 0; i < 3; i++)
            {
                int id = ids[indices[first * 3 + i]];
                if (id != ids[indices[second * 3]] && id != ids[indices[second * 3 + 1]]
                    && id != ids[indices[second * 3 + 2]])
                    return false;
            }
            return true;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Computes in double the squared length of the cross product of two edge vectors, which is
        /// four times the squared area. Zero, NaN or infinity rejects the face, so corners (0,0,0),
        /// (1,0,0) and (2,0,0) give a zero cross product and are rejected.
        /// </summary>
        private static bool NonDegenerate(Float3[] vertices, int[] indices, int at)
        {
            var a = vertices[indices[at]];
            var b = vertices[indices[at + 1]];
            var c = vertices[indices[at + 2]];
            double ux = (double)b.X - a.X, uy = (double)b.Y - a.Y, uz = (double)b.Z - a.Z;
            double vx = (double)c.X - a.X, vy = (double)c.Y - a.Y, vz = (double)c.Z - a.Z;
            double cx = uy * vz - uz * vy, cy = uz * vx - ux * vz, cz = ux * vy - uy * vx;
            double squared = cx * cx + cy * cy + cz * cz;
            return squared > 0d && !double.IsNaN(squared) && !double.IsInfinity(squared);
        }

        /// <summary>
        /// Out-of-range indices map to -1 instead of throwing, so a bad index only excludes its own
        /// face.
        /// </summary>
        private static int Id(int[] ids, int index)
        {
            return index >= 0 && index < ids.Length ? ids[index] : -1;
        }

        /// <summary>
        /// Exchanges the second and third corners, turning (a, b, c) into (a, c, b), which reverses
        /// the winding and keeps the first corner in place.
        /// </summary>
        private static void Swap(int[] indices, int at)
        {
            int tmp = indices[at + 1];
            indices[at + 1] = indices[at + 2];
            indices[at + 2] = tmp;
        }

        /// <summary>
        /// Matches the three coordinates by exact float equality with no tolerance, so positions
        /// one ulp apart get different ids.
        /// </summary>
        private struct PositionKey : IEquatable<PositionKey>
        {
            private readonly float x, y, z;
            public PositionKey(Float3 v)
            {
                // -0 and +0 compare as the same position. Vertices are not merged.
                x = v.X == 0f ? 0f : v.X;
                y = v.Y == 0f ? 0f : v.Y;
                z = v.Z == 0f ? 0f : v.Z;
            }
            public bool Equals(PositionKey other)
            {
                return x == other.x && y == other.y && z == other.z;
            }
            public override bool Equals(object value)
            {
                return value is PositionKey && Equals((PositionKey)value);
            }
            public override int GetHashCode()
            {
                return ((x.GetHashCode() * 397) ^ y.GetHashCode()) * 397 ^ z.GetHashCode();
            }
        }

        private struct Edge
        {
            /// <summary>
            /// A, B and Scope form the sort and match key, and Use carries the index slot and
            /// direction bit back to the face.
            /// </summary>
            public int A, B, Scope, Use;
            public bool SameKey(Edge other)
            {
                return A == other.A && B == other.B && Scope == other.Scope;
            }
        }

        private sealed class EdgeComparer : IComparer<Edge>
        {
            private readonly CancellationToken token;
            private int comparisons;
            public EdgeComparer(CancellationToken token)
            {
                this.token = token;
            }
            public int Compare(Edge a, Edge b)
            {
                // Array.Sort calls Compare on the order of n log n times, so the token is polled
                // only once every 65536 calls.
                if ((++comparisons & 65535) == 0) token.ThrowIfCancellationRequested();
                int value = a.Scope.CompareTo(b.Scope);
                if (value != 0) return value;
                value = a.A.CompareTo(b.A);
                return value != 0 ? value : a.B.CompareTo(b.B);
            }
        }
    }
}
