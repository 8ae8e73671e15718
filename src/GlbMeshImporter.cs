/*
 * Reads a binary glTF 2.0 file into one merged mesh, a material list and a set of warnings. Import
 * checks the header and chunks, parses the JSON, and reads materials before any geometry so
 * primitives can look them up by index. It then walks the node tree from the scene roots,
 * multiplying transforms down the tree. Each primitive's data is read through Accessor and
 * ReadElements from the single embedded buffer, turned into triangles in world space with z
 * negated, and appended to shared vertex, normal, UV and index lists, with one submesh per
 * primitive. State accumulates and is never cleared, and malformed input throws
 * InvalidDataException while valid but unhandled features throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace Stencil
{
    /// <summary>
    /// Holds the state of a single import, so the lists below keep growing across calls to Import.
    /// </summary>
    internal sealed class GlbMeshImporter
    {
        /// <summary>
        /// Largest accepted file size in bytes, checked against the stream length before any chunk
        /// is read.
        /// </summary>
        private const int MaximumBytes = 512 * 1024 * 1024;

        /// <summary>
        /// Upper bound on output vertices, enforced by EnsureCapacity and also used as the
        /// per-accessor element limit for vector accessors.
        /// </summary>
        private const int MaximumVertices = 8000000;

        /// <summary>
        /// Upper bound on output indices, enforced by EnsureCapacity and also used as the
        /// per-accessor element limit for scalar accessors.
        /// </summary>
        private const int MaximumIndices = 24000000;

        /// <summary>
        /// Output positions, normals and UVs stay parallel, so a given index refers to the same
        /// vertex in all three lists.
        /// </summary>
        private readonly List<Float3> _vertices = new List<Float3>();

        private readonly List<Float3> _normals = new List<Float3>();

        private readonly List<Float2> _uvs = new List<Float2>();

        /// <summary>
        /// Indices into _vertices for every submesh together; each submesh also keeps its own copy
        /// of its slice.
        /// </summary>
        private readonly List<int> _triangles = new List<int>();

        private readonly List<ReferenceSubmeshData> _submeshes = new List<ReferenceSubmeshData>();

        /// <summary>
        /// Source materials in file order, then the fallback material, then any vertex-colour
        /// variants appended during geometry reading.
        /// </summary>
        private readonly List<MaterialInfo> _materials = new List<MaterialInfo>();

        /// <summary>
        /// A set, so a warning raised by many materials or primitives appears only once in the
        /// result.
        /// </summary>
        private readonly HashSet<string> _warnings = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Mesh names already handed out, used to give repeated node or mesh names a numeric
        /// suffix.
        /// </summary>
        private readonly HashSet<string> _names = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Node indices already entered, used to reject nodes that are reached twice, whether
        /// through a cycle or through two parents.
        /// </summary>
        private readonly HashSet<int> _visited = new HashSet<int>();

        /// <summary>
        /// Texture cache keyed by texture index, alpha mode and, for MASK, the alpha and cutoff
        /// values.
        /// </summary>
        private readonly Dictionary<string, ReferenceTextureData> _textureData =
            new Dictionary<string, ReferenceTextureData>();

        private Dictionary<string, object> _root;

        /// <summary>
        /// Contents of the BIN chunk; the buffer's declared byteLength may be up to three bytes
        /// shorter because of chunk padding.
        /// </summary>
        private byte[] _bin;

        private int _binLength;

        /// <summary>
        /// Number of materials declared in the file, which is also the index of the fallback
        /// material.
        /// </summary>
        private int _sourceMaterialCount;

        /// <summary>
        /// Full path of the input, built into texture keys so textures from different files stay
        /// distinct.
        /// </summary>
        private string _source;

        private List<object> _nodes;

        private List<object> _meshes;

        private List<object> _accessors;

        private List<object> _views;

        /// <summary>
        /// Reads the header and chunks, then the JSON tree, then materials, then geometry.
        /// Materials must come first because ReadPrimitive indexes _materials using
        /// _sourceMaterialCount.
        /// </summary>
        internal GlbImportResult Import(string path)
        {
            _source = Path.GetFullPath(path);
            using (var file = new BinaryReader(File.OpenRead(path)))
            {
                var length = file.BaseStream.Length;
                // The header is three unsigned 32-bit words: the GLB magic number, the container
                // version, which must be 2, and the total length, which must equal the real stream
                // length.
                if (length < 20 || length > MaximumBytes || file.ReadUInt32() != 0x46546C67 ||
                    file.ReadUInt32() != 2 || file.ReadUInt32() != length)
                    throw Bad("header or version");
                string json = null;
                var chunks = 0;
                // Each chunk has a 32-bit size and a 32-bit type followed by its data. The size
                // must be a multiple of four, fit in the remaining bytes and fit in an int for
                // ReadBytes.
                while (file.BaseStream.Position < length)
                {
                    if (length - file.BaseStream.Position < 8)
                        throw Bad("chunk header");
                    var size = file.ReadUInt32();
                    var type = file.ReadUInt32();
                    if (size % 4 != 0 || size > length - file.BaseStream.Position || size > int.MaxValue)
                        throw Bad("chunk length");
                    // The counter is incremented here, so inside the loop body it equals this
                    // chunk's position counting from 1.
                    if (chunks++ == 0 && type != 0x4E4F534A)
                        throw Bad("first chunk must be JSON");
                    if (type == 0x4E4F534A)
                    {
                        if (json != null || size > 16u * 1024 * 1024)
                            throw Bad("JSON chunk");
                        // The strict UTF-8 decoder throws on invalid byte sequences instead of
                        // substituting characters.
                        json = new UTF8Encoding(false, true).GetString(file.ReadBytes((int)size));
                    }
                    else if (type == 0x004E4942)
                    {
                        // BIN is accepted only as the second chunk and only once.
                        if (_bin != null || chunks != 2)
                            throw Bad("BIN chunk");
                        _bin = file.ReadBytes((int)size);
                    }
                    else
                    {
                        // Chunks of unknown type are skipped by their declared size.
                        file.BaseStream.Seek(size, SeekOrigin.Current);
                    }
                }
                if (json == null)
                    throw Bad("missing JSON");
                _root = ReferenceJson.Read(json);
            }

            var asset = Map(Get(_root, "asset"));
            // minVersion is optional, but when it is present it must also be 2.0.
            if (Text(asset, "version") != "2.0" ||
                Get(asset, "minVersion") != null && Text(asset, "minVersion") != "2.0")
                throw Bad("requires glTF 2.0");
            // Any required extension outside the two handled ones stops the import, because
            // geometry read without it would be wrong.
            foreach (var required in Array(_root, "extensionsRequired"))
            {
                if (!(required is string))
                    throw Bad("extension name");
                if ((string)required != "KHR_mesh_quantization" &&
                    (string)required != "KHR_texture_transform")
                    throw Unsupported("required extension " + required);
            }
            var buffers = Array(_root, "buffers");
            // Only one buffer is accepted, and it must have no uri, meaning it is the embedded BIN
            // chunk.
            if (buffers.Count != 1 || Get(Map(buffers[0]), "uri") != null || _bin == null)
                throw Unsupported("external or multiple buffers");
            _binLength = Int(Map(buffers[0]), "byteLength");
            // Example: a BIN chunk of 100 bytes accepts a declared byteLength from 97 to 100.
            if (_binLength < 1 || _binLength > _bin.Length || _bin.Length - _binLength > 3)
                throw Bad("buffer length");
            _nodes = Array(_root, "nodes");
            _meshes = Array(_root, "meshes");
            _accessors = Array(_root, "accessors");
            _views = Array(_root, "bufferViews");
            // Caps object counts before the graph walk, which allocates per node.
            if (_nodes.Count > 100000 || _accessors.Count > 100000 || _views.Count > 100000)
                throw Bad("object count limit");
            ReadMaterials();
            // Animations are not read; the static node transforms are used as they stand.
            if (Array(_root, "animations").Count > 0)
                _warnings.Add("GLB animation is not played; default node transforms are used.");
            var scenes = Array(_root, "scenes");
            if (scenes.Count > 0)
            {
                // With scenes present, only the roots of the selected scene (default 0) are
                // walked, so nodes outside it are left out.
                foreach (var value in Array(At(scenes, Int(_root, "scene", 0)), "nodes"))
                    Visit(Index(value), Matrix4x4.identity, 0);
            }
            else
            {
                // With no scenes, every node that is nobody's child is treated as a root. Nodes
                // that sit in a cycle have no such root, stay unvisited, and are caught by the
                // count check below.
                var childIndices = new HashSet<int>();
                foreach (var nodeValue in _nodes)
                    foreach (var childValue in Array(Map(nodeValue), "children"))
                    {
                        var index = Index(childValue);
                        // Called only for its range check on the child index.
                        At(_nodes, index);
                        childIndices.Add(index);
                    }
                for (var i = 0; i < _nodes.Count; i++)
                    if (!childIndices.Contains(i))
                        Visit(i, Matrix4x4.identity, 0);
                if (_visited.Count != _nodes.Count)
                    throw Bad("cyclic node graph");
            }
            // Fails when the selected roots reach no mesh with triangles, as well as when the file
            // has no meshes at all.
            if (_triangles.Count == 0)
                throw Bad("no triangle geometry in the selected scene");
            var materials = new ReferenceMaterialDefinition[_materials.Count];
            for (var i = 0; i < materials.Length; i++)
                materials[i] = _materials[i].Definition;
            return new GlbImportResult
            {
                Mesh = new ReferenceMeshData(_vertices.ToArray(), _triangles.ToArray(), _uvs.ToArray(),
                    _normals.ToArray(), _submeshes.ToArray()),
                Materials = materials,
                Warnings = new List<string>(_warnings).ToArray()
            };
        }

        /// <summary>
        /// Depth-first walk of the node tree. The world matrix is the parent's matrix times the
        /// node's local matrix, so transforms compose from the root downward.
        /// </summary>
        private void Visit(int index, Matrix4x4 parent, int depth)
        {
            // The depth limit bounds recursion, and the visited set rejects a node reached twice,
            // which covers both cycles and shared children.
            if (depth > 128 || !_visited.Add(index))
                throw Bad("cyclic or multiply parented node graph");
            var node = At(_nodes, index);
            var world = parent * Transform(node);
            if (Get(node, "mesh") != null)
            {
                if (Get(node, "skin") != null)
                    throw Unsupported("skinned meshes");
                var mesh = At(_meshes, Int(node, "mesh"));
                // Prefers the node name, then the mesh name, then "Part"; blank names also become
                // "Part".
                var baseName = Text(node, "name", Text(mesh, "name", "Part"));
                if (string.IsNullOrWhiteSpace(baseName))
                    baseName = "Part";
                var name = baseName;
                // Example: a third node named "Wheel" becomes "Wheel (3)" once "Wheel" and "Wheel
                // (2)" are taken.
                for (var n = 2; !_names.Add(name); n++) name = baseName + " (" + n + ")";
                foreach (var value in Array(mesh, "primitives"))
                    ReadPrimitive(Map(value), world, name);
            }
            foreach (var value in Array(node, "children"))
                Visit(Index(value), world, depth + 1);
        }

        /// <summary>
        /// Turns one primitive into triangles in world space and appends them as one submesh.
        /// Positions, normals and UVs are read per source vertex first, then the triangles emit
        /// output vertices, shared when source normals exist and one per corner when flat normals
        /// are generated.
        /// </summary>
        private void ReadPrimitive(Dictionary<string, object> primitive, Matrix4x4 world, string name)
        {
            // Modes 4, 5 and 6 are accepted; the loop further down treats 4 as a plain list, 5 as
            // a strip and 6 as a fan.
            var mode = Int(primitive, "mode", 4);
            if (mode < 4 || mode > 6)
                throw Unsupported("non-triangle primitive mode " + mode);
            if (Array(primitive, "targets").Count > 0)
                throw Unsupported("morph targets");
            var attributes = Map(Get(primitive, "attributes"));
            if (Get(attributes, "POSITION") == null)
                throw Unsupported("missing POSITION, possibly compressed geometry");
            var positions = Accessor(Int(attributes, "POSITION"), 3);
            var count = positions.Length / 3;
            var normals = Get(attributes, "NORMAL") != null
                ? Accessor(Int(attributes, "NORMAL"), 3)
                : null;
            // A missing material maps to _sourceMaterialCount, the fallback slot. An explicit
            // index must be below that count, so it can never name the fallback or a vertex-colour
            // variant.
            var materialId = Int(primitive, "material", _sourceMaterialCount);
            if (materialId < 0 || materialId >= _sourceMaterialCount && Get(primitive, "material") != null)
                throw Bad("material index");
            var material = _materials[materialId];
            // A vertex colour swaps in a derived material, which also decides which TEXCOORD set
            // is read next.
            if (Get(attributes, "COLOR_0") != null)
                material = VertexColorMaterial(material, Int(attributes, "COLOR_0"), count);
            var uvName = "TEXCOORD_" + material.TexCoord;
            var uvValues = Get(attributes, uvName) != null
                ? Accessor(Int(attributes, uvName), 2)
                : null;
            // A base colour texture requires the UV set named by its material.
            if (material.Definition.EmbeddedDiffuseTexture != null && uvValues == null)
                throw Bad("missing " + uvName + " for base color texture");
            if (normals != null && normals.Length != count * 3 ||
                uvValues != null && uvValues.Length != count * 2)
                throw Bad("attribute lengths");
            var sourceIndices = new List<int>();
            if (Get(primitive, "indices") != null)
            {
                var indexAccessor = At(_accessors, Int(primitive, "indices"));
                var component = Int(indexAccessor, "componentType");
                if ((component != 5121 && component != 5123 && component != 5125) ||
                    Flag(indexAccessor, "normalized"))
                    throw Bad("index accessor type");
                // Index values come back as doubles; each must be a whole number inside the
                // primitive's vertex range.
                foreach (var raw in Accessor(Int(primitive, "indices"), 1))
                {
                    if (raw < 0 || raw >= count || raw != Math.Truncate(raw))
                        throw Bad("vertex index");
                    sourceIndices.Add((int)raw);
                }
            }
            else
            {
                for (var i = 0; i < count; i++)
                    sourceIndices.Add(i);
            }
            if (sourceIndices.Count < 3)
                throw Bad("primitive has fewer than three indices");
            // Lists use the indices as given, while strips and fans produce one triangle per index
            // after the first two. Example: a 5-index strip gives (5 - 2) * 3 = 9 indices.
            var triangleIndexCount = mode == 4
                ? sourceIndices.Count
                : checked((sourceIndices.Count - 2) * 3);
            // Early bound check using the worst case: flat normals need one vertex per triangle
            // corner, supplied normals need at most one per source vertex, and double-sided
            // doubles both counts.
            EnsureCapacity(checked((normals == null ? triangleIndexCount : count) *
                (material.DoubleSided ? 2 : 1)), checked(triangleIndexCount * (material.DoubleSided ? 2 : 1)));
            var triangles = new List<int>();
            if (mode == 4)
            {
                if (sourceIndices.Count % 3 != 0)
                    throw Bad("triangle index count");
                triangles.AddRange(sourceIndices);
            }
            else
                for (var i = 2; i < sourceIndices.Count; i++)
                {
                    // Fan triangles share the first index. Strip triangles alternate order so
                    // winding stays consistent. Example: i = 2 gives (0, 1, 2) and i = 3 gives (2,
                    // 1, 3).
                    triangles.Add(mode == 6 ? sourceIndices[0] : sourceIndices[i - 2 + i % 2]);
                    triangles.Add(mode == 6 ? sourceIndices[i - 1] : sourceIndices[i - 1 - i % 2]);
                    triangles.Add(sourceIndices[i]);
                }
            // Normals are transformed by the inverse transpose so non-uniform scale keeps them
            // perpendicular. The determinant also rejects transforms that collapse geometry.
            var normalMatrix = NormalMatrix(world, out var determinant);
            if (float.IsNaN(determinant) || float.IsInfinity(determinant) ||
                Math.Abs(determinant) < 1E-20f)
                throw Bad("singular node transform");
            // Negating z below mirrors the mesh, which flips triangle orientation, so the second
            // and third corners are swapped to restore it. A negative determinant already mirrors
            // the mesh, so the two mirrorings cancel and no swap is needed.
            var reverse = determinant > 0;
            var worldPositions = new Float3[count];
            var worldNormals = new Float3[count];
            var worldUv = new Float2[count];
            for (var i = 0; i < count; i++)
            {
                var p = world.MultiplyPoint3x4(new Vector3(
                    (float)positions[i * 3], (float)positions[i * 3 + 1], (float)positions[i * 3 + 2]));
                if (!Finite(p.x) || !Finite(p.y) || !Finite(p.z)) throw Bad("non-finite transformed vertex");
                // z is negated to move from the right-handed source space into the left-handed
                // space Unity uses.
                worldPositions[i] = new Float3(p.x, p.y, -p.z);
                if (normals != null)
                {
                    var n = Normalize(normalMatrix.MultiplyVector(new Vector3(
                        (float)normals[i * 3], (float)normals[i * 3 + 1], (float)normals[i * 3 + 2])));
                    // After Normalize, a zero or degenerate source normal has squared length near
                    // zero, so this rejects it.
                    if (n.sqrMagnitude < 0.5f || !Finite(n.x) || !Finite(n.y) || !Finite(n.z))
                        throw Bad("invalid normal");
                    worldNormals[i] = new Float3(n.x, n.y, -n.z);
                }
                var rawU = uvValues == null ? 0f : (float)uvValues[i * 2];
                var rawV = uvValues == null ? 0f : (float)uvValues[i * 2 + 1];
                // Applies the texture transform in order scale, rotate, then offset. V is then
                // flipped because the texture origin is at the opposite vertical edge. Example:
                // with no transform, a raw v of 0.25 becomes 0.75.
                var scaledU = rawU * material.Scale.x;
                var scaledV = rawV * material.Scale.y;
                var cos = (float)Math.Cos(material.Rotation);
                var sin = (float)Math.Sin(material.Rotation);
                var u = material.Offset.x + cos * scaledU - sin * scaledV;
                var v = 1f - (material.Offset.y + sin * scaledU + cos * scaledV);
                if (!Finite(u) || !Finite(v)) throw Bad("non-finite texture coordinate");
                worldUv[i] = new Float2(u, v);
            }
            var currentTriangles = new List<int>();
            // Without source normals each triangle gets its face normal, and every corner becomes
            // its own vertex through Append, which gives flat shading.
            if (normals == null)
            {
                for (var i = 0; i < triangles.Count; i += 3)
                {
                    var a = triangles[i];
                    // Uses the same corner order as the emitted triangle, so the cross product
                    // points toward the front face.
                    var b = triangles[i + (reverse ? 2 : 1)];
                    var c = triangles[i + (reverse ? 1 : 2)];
                    var geometric = Normalize(Vector3.Cross(
                        Vector(worldPositions[b]) - Vector(worldPositions[a]),
                        Vector(worldPositions[c]) - Vector(worldPositions[a])));
                    foreach (var vertex in new[] { a, b, c })
                        Append(worldPositions[vertex], new Float3(geometric.x, geometric.y, geometric.z),
                            worldUv[vertex], currentTriangles);
                }
            }
            else
            {
                // Checks that this primitive's source vertices and indices still fit.
                EnsureCapacity(count, triangles.Count * (material.DoubleSided ? 2 : 1));
                // Maps a source vertex to its output index, so vertices are shared only within
                // this primitive and only the ones a triangle uses are emitted.
                var oriented = new Dictionary<int, int>();
                for (var i = 0; i < triangles.Count; i += 3)
                    foreach (var source in new[] { triangles[i], triangles[i + (reverse ? 2 : 1)],
                        triangles[i + (reverse ? 1 : 2)] })
                    {
                        if (!oriented.TryGetValue(source, out var output))
                        {
                            output = _vertices.Count;
                            oriented.Add(source, output);
                            _vertices.Add(worldPositions[source]);
                            _normals.Add(worldNormals[source]);
                            _uvs.Add(worldUv[source]);
                        }
                        currentTriangles.Add(output);
                    }
            }
            // Double-sided materials get a back copy of every output vertex with its normal
            // negated. Each triangle is emitted again with its last two corners swapped so it
            // faces the other way.
            if (material.DoubleSided)
            {
                // Snapshot of the front-face indices, because the loop appends to the same list it
                // reads.
                var existing = currentTriangles.ToArray();
                var duplicates = new Dictionary<int, int>();
                for (var i = 0; i < existing.Length; i += 3)
                    foreach (var source in new[] { existing[i], existing[i + 2], existing[i + 1] })
                    {
                        if (!duplicates.TryGetValue(source, out var duplicate))
                        {
                            EnsureCapacity(1, 1);
                            duplicate = _vertices.Count;
                            duplicates.Add(source, duplicate);
                            var n = _normals[source];
                            _vertices.Add(_vertices[source]);
                            _normals.Add(new Float3(-n.X, -n.Y, -n.Z));
                            _uvs.Add(_uvs[source]);
                        }
                        currentTriangles.Add(duplicate);
                    }
            }
            // Final index check. Earlier checks compared against _triangles before this
            // primitive's indices were added.
            EnsureCapacity(0, currentTriangles.Count);
            _triangles.AddRange(currentTriangles);
            // Submesh indices point into the shared vertex list, so they stay valid as other
            // primitives append after them.
            _submeshes.Add(new ReferenceSubmeshData(material.Definition.Name, currentTriangles.ToArray(),
                new[] { name }, null));
        }

        /// <summary>
        /// Appends one vertex with its normal and UV and records its index. A zero normal from a
        /// degenerate face passes; only NaN or infinity is rejected.
        /// </summary>
        private void Append(Float3 p, Float3 n, Float2 uv, List<int> indices)
        {
            if (!Finite(n.X) || !Finite(n.Y) || !Finite(n.Z)) throw Bad("non-finite generated normal");
            EnsureCapacity(1, indices.Count + 1);
            indices.Add(_vertices.Count);
            _vertices.Add(p);
            _normals.Add(n);
            _uvs.Add(uv);
        }

        /// <summary>
        /// Throws when adding the given counts would exceed the global limits. Long arithmetic
        /// keeps the sum itself from overflowing.
        /// </summary>
        private void EnsureCapacity(int vertices, int indices)
        {
            if ((long)_vertices.Count + vertices > MaximumVertices ||
                (long)_triangles.Count + indices > MaximumIndices)
                throw Bad("expanded geometry limit");
        }

        private static Vector3 Vector(Float3 v) { return new Vector3(v.X, v.Y, v.Z); }

        /// <summary>
        /// Length is computed in double so large components do not overflow when squared. A
        /// near-zero vector returns zero instead of dividing by a tiny length.
        /// </summary>
        private static Vector3 Normalize(Vector3 value)
        {
            var magnitude = Math.Sqrt(
                (double)value.x * value.x + (double)value.y * value.y + (double)value.z * value.z);
            return magnitude < 1E-30
                ? Vector3.zero
                : new Vector3((float)(value.x / magnitude), (float)(value.y / magnitude),
                    (float)(value.z / magnitude));
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Builds a node's local matrix either from a 16-number matrix or from translation,
        /// rotation and scale, with a missing part taking its identity value. The two forms may not
        /// be mixed.
        /// </summary>
        private static Matrix4x4 Transform(Dictionary<string, object> node)
        {
            if (Get(node, "matrix") != null)
            {
                if (Get(node, "translation") != null || Get(node, "rotation") != null ||
                    Get(node, "scale") != null)
                    throw Bad("matrix combined with TRS");
                var v = Numbers(node, "matrix", 16, null);
                var matrix = new Matrix4x4();
                // Values are column-major: each run of four fills one column. Example: values 12,
                // 13 and 14 land in the translation column.
                for (var i = 0; i < 16; i++) matrix[i % 4, i / 4] = v[i];
                // The bottom row must be 0 0 0 1, so the matrix is affine and MultiplyPoint3x4
                // loses nothing.
                if (matrix.m30 != 0 || matrix.m31 != 0 || matrix.m32 != 0 || matrix.m33 != 1)
                    throw Bad("non-affine node matrix");
                return matrix;
            }
            var t = Numbers(node, "translation", 3, new float[3]);
            var s = Numbers(node, "scale", 3, new[] { 1f, 1f, 1f });
            var r = Numbers(node, "rotation", 4, new[] { 0f, 0f, 0f, 1f });
            // The quaternion is normalised before use so its length does not scale the mesh. A
            // near-zero quaternion has no direction and is rejected.
            var length = Math.Sqrt((double)r[0] * r[0] + (double)r[1] * r[1] + (double)r[2] * r[2] +
                (double)r[3] * r[3]);
            if (length < 1E-10)
                throw Bad("zero node quaternion");
            var qx = (float)(r[0] / length);
            var qy = (float)(r[1] / length);
            var qz = (float)(r[2] / length);
            var qw = (float)(r[3] / length);
            var m = Matrix4x4.identity;
            // Each column is a rotation column multiplied by the scale on that axis, so the matrix
            // is rotation times scale, with the translation in the last column. Example: the
            // identity quaternion with scale (2, 3, 4) gives a diagonal of 2, 3, 4.
            m.m00 = (1 - 2 * (qy * qy + qz * qz)) * s[0];
            m.m01 = 2 * (qx * qy - qz * qw) * s[1];
            m.m02 = 2 * (qx * qz + qy * qw) * s[2];
            m.m03 = t[0];
            m.m10 = 2 * (qx * qy + qz * qw) * s[0];
            m.m11 = (1 - 2 * (qx * qx + qz * qz)) * s[1];
            m.m12 = 2 * (qy * qz - qx * qw) * s[2];
            m.m13 = t[1];
            m.m20 = 2 * (qx * qz - qy * qw) * s[0];
            m.m21 = 2 * (qy * qz + qx * qw) * s[1];
            m.m22 = (1 - 2 * (qx * qx + qy * qy)) * s[2];
            m.m23 = t[2];
            return m;
        }

        /// <summary>
        /// Returns the inverse transpose of the upper 3x3 and outputs its determinant. The cross
        /// products of the columns, divided by the determinant, are the rows of the inverse, and
        /// storing them as columns transposes them.
        /// </summary>
        private static Matrix4x4 NormalMatrix(Matrix4x4 m, out float determinant)
        {
            var c0 = new Vector3(m.m00, m.m10, m.m20);
            var c1 = new Vector3(m.m01, m.m11, m.m21);
            var c2 = new Vector3(m.m02, m.m12, m.m22);
            var r0 = Vector3.Cross(c1, c2);
            var r1 = Vector3.Cross(c2, c0);
            var r2 = Vector3.Cross(c0, c1);
            determinant = Vector3.Dot(c0, r0);
            var result = Matrix4x4.identity;
            // With a zero determinant the unscaled cross products are returned; the caller rejects
            // that case anyway.
            if (determinant != 0)
            {
                r0 /= determinant;
                r1 /= determinant;
                r2 /= determinant;
            }
            result.m00 = r0.x; result.m10 = r0.y; result.m20 = r0.z;
            result.m01 = r1.x; result.m11 = r1.y; result.m21 = r1.z;
            result.m02 = r2.x; result.m12 = r2.y; result.m22 = r2.z;
            return result;
        }

        /// <summary>
        /// Returns an accessor's values flattened as doubles, count times components long. Values
        /// come from its buffer view, or start as zeros when it has none, and sparse entries then
        /// overwrite single elements.
        /// </summary>
        private double[] Accessor(int index, int components)
        {
            var accessor = At(_accessors, index);
            // The declared type must match the shape the caller expects, such as SCALAR for 1 or
            // VEC3 for 3.
            if (Text(accessor, "type") != (components == 1 ? "SCALAR" : "VEC" + components))
                throw Bad("accessor shape");
            var count = Int(accessor, "count");
            var component = Int(accessor, "componentType");
            // Called only to reject an unknown component type before any allocation.
            ComponentSize(component);
            if (count < 1 || count > (components == 1 ? MaximumIndices : MaximumVertices))
                throw Bad("accessor count");
            var normalized = Flag(accessor, "normalized");
            // Normalisation is rejected for the two 4-byte types, 32-bit unsigned and float.
            if (normalized && (component == 5125 || component == 5126))
                throw Bad("normalized accessor type");
            var values = new double[checked(count * components)];
            if (Get(accessor, "bufferView") != null)
                ReadElements(values, count, components, component, normalized,
                    At(_views, Int(accessor, "bufferView")), Int(accessor, "byteOffset", 0), false);
            else if (Int(accessor, "byteOffset", 0) != 0)
                throw Bad("accessor without buffer view has an offset");
            if (Get(accessor, "sparse") != null)
            {
                var sparse = Map(Get(accessor, "sparse"));
                var sparseCount = Int(sparse, "count");
                // Sparse data can replace at most every element.
                if (sparseCount < 1 || sparseCount > count)
                    throw Bad("sparse count");
                var indices = Map(Get(sparse, "indices"));
                var indexComponent = Int(indices, "componentType");
                if (indexComponent != 5121 && indexComponent != 5123 && indexComponent != 5125)
                    throw Bad("sparse index type");
                var sparseIndices = new double[sparseCount];
                ReadElements(sparseIndices, sparseCount, 1, indexComponent, false,
                    At(_views, Int(indices, "bufferView")), Int(indices, "byteOffset", 0), true);
                var valuesObject = Map(Get(sparse, "values"));
                var sparseValues = new double[checked(sparseCount * components)];
                ReadElements(sparseValues, sparseCount, components, component, normalized,
                    At(_views, Int(valuesObject, "bufferView")), Int(valuesObject, "byteOffset", 0), true);
                var previous = -1;
                for (var i = 0; i < sparseCount; i++)
                {
                    // Sparse indices must strictly increase and lie inside the accessor. Example:
                    // indices 2, 2 fail, and so do 5, 3.
                    if (sparseIndices[i] <= previous || sparseIndices[i] >= count)
                        throw Bad("sparse index order/range");
                    previous = (int)sparseIndices[i];
                    // Overwrites the whole element at that index, all of its components.
                    System.Array.Copy(sparseValues, i * components, values, previous * components, components);
                }
            }
            return values;
        }

        /// <summary>
        /// Reads count elements of components values each from a buffer view, starting offset bytes
        /// in and stepping stride bytes per element. Results are written into target in order.
        /// </summary>
        private void ReadElements(double[] target, int count, int components, int component, bool normalized,
            Dictionary<string, object> view, int offset, bool packed)
        {
            int start, length;
            ViewRange(view, out start, out length);
            var size = ComponentSize(component);
            var required = checked(size * components);
            // Without an explicit byteStride, elements are tightly packed at component size times
            // component count.
            var stride = Int(view, "byteStride", required);
            // Offsets and stride must be multiples of the component size. An explicit stride must
            // lie between 4 and 252 and is not allowed for sparse data.
            if (offset < 0 || offset % size != 0 || (start + offset) % size != 0 ||
                stride < required || stride % size != 0 ||
                Get(view, "byteStride") != null && (packed || stride < 4 || stride > 252))
                throw Bad("accessor stride/alignment");
            // The last element must end inside the view. Example: 3 float VEC3 elements at offset
            // 0 need 0 + 2 * 12 + 12 = 36 bytes.
            if ((long)offset + (long)(count - 1) * stride + required > length)
                throw Bad("accessor buffer bounds");
            for (var i = 0; i < count; i++)
                for (var j = 0; j < components; j++)
                    target[i * components + j] = ReadComponent(start + offset + i * stride + j * size,
                        component, normalized);
        }

        /// <summary>
        /// Resolves a buffer view to a byte range in the BIN data. Only buffer 0 exists, and the
        /// range must lie within the declared byteLength.
        /// </summary>
        private void ViewRange(Dictionary<string, object> view, out int start, out int length)
        {
            if (Int(view, "buffer") != 0)
                throw Bad("buffer view buffer index");
            start = Int(view, "byteOffset", 0);
            length = Int(view, "byteLength");
            if (start < 0 || length < 1 || (long)start + length > _binLength)
                throw Bad("buffer view bounds");
        }

        /// <summary>
        /// Reads one component at a byte offset in the BIN data, using BitConverter's machine byte
        /// order. Normalised integers map to [0, 1] for unsigned types and [-1, 1] for signed ones.
        /// </summary>
        private double ReadComponent(int at, int type, bool normalized)
        {
            switch (type)
            {
                case 5120:
                {
                    var value = (sbyte)_bin[at];
                    // The most negative value divided by 127 would fall just below -1, so it is
                    // clamped. Example: -128 / 127 becomes -1.
                    return normalized ? Math.Max(-1, value / 127d) : value;
                }
                case 5121:
                {
                    var value = _bin[at];
                    return normalized ? value / 255d : value;
                }
                case 5122:
                {
                    var value = BitConverter.ToInt16(_bin, at);
                    return normalized ? Math.Max(-1, value / 32767d) : value;
                }
                case 5123:
                {
                    var value = BitConverter.ToUInt16(_bin, at);
                    return normalized ? value / 65535d : value;
                }
                case 5125:
                    return BitConverter.ToUInt32(_bin, at);
                case 5126:
                {
                    // Non-finite floats are rejected here, so every value that reaches geometry is
                    // finite.
                    var value = (double)BitConverter.ToSingle(_bin, at);
                    if (double.IsNaN(value) || double.IsInfinity(value))
                        throw Bad("non-finite accessor");
                    return value;
                }
                default:
                    throw Bad("component type");
            }
        }

        /// <summary>
        /// Byte size of each accepted component type. Any other type throws, which also makes it a
        /// validator.
        /// </summary>
        private static int ComponentSize(int type)
        {
            switch (type)
            {
                case 5120:
                case 5121:
                    return 1;
                case 5122:
                case 5123:
                    return 2;
                case 5125:
                case 5126:
                    return 4;
                default:
                    throw Bad("component type");
            }
        }

        /// <summary>
        /// Builds a MaterialInfo for each source material, using only its base colour, alpha
        /// settings and base colour texture. A fallback material is appended at the end for
        /// primitives that name none.
        /// </summary>
        private void ReadMaterials()
        {
            var index = 0;
            foreach (var value in Array(_root, "materials"))
            {
                var material = Map(value);
                var pbr = Get(material, "pbrMetallicRoughness") != null
                    ? Map(Get(material, "pbrMetallicRoughness"))
                    : new Dictionary<string, object>();
                var factor = Numbers(pbr, "baseColorFactor", 4, new[] { 1f, 1f, 1f, 1f });
                foreach (var value4 in factor)
                    if (value4 < 0 || value4 > 1) throw Bad("base color factor");
                var alphaMode = Text(material, "alphaMode", "OPAQUE");
                if (alphaMode != "OPAQUE" && alphaMode != "MASK" && alphaMode != "BLEND")
                    throw Bad("alpha mode");
                var cutoff = (float)Number(material, "alphaCutoff", .5);
                if (cutoff < 0 || cutoff > 1) throw Bad("alpha cutoff");
                var info = new MaterialInfo
                {
                    DoubleSided = Flag(material, "doubleSided"),
                    BaseAlpha = factor[3]
                };
                ReferenceTextureData textureData = null;
                if (Get(pbr, "baseColorTexture") != null)
                {
                    var texture = Map(Get(pbr, "baseColorTexture"));
                    // texCoord selects which TEXCOORD_n set ReadPrimitive reads. The texture
                    // transform extension may override it.
                    info.TexCoord = Int(texture, "texCoord", 0);
                    var extensions = Get(texture, "extensions") as Dictionary<string, object>;
                    if (extensions != null && Get(extensions, "KHR_texture_transform") != null)
                    {
                        var transform = Map(Get(extensions, "KHR_texture_transform"));
                        var offset = Numbers(transform, "offset", 2, new float[2]);
                        var scale = Numbers(transform, "scale", 2, new[] { 1f, 1f });
                        info.Offset = new Vector2(offset[0], offset[1]);
                        info.Scale = new Vector2(scale[0], scale[1]);
                        info.Rotation = (float)Number(transform, "rotation", 0);
                        if (!Finite(info.Rotation))
                            throw Bad("texture rotation");
                        info.TexCoord = Int(transform, "texCoord", info.TexCoord);
                    }
                    // Only sets 0 to 7 are accepted.
                    if (info.TexCoord < 0 || info.TexCoord > 7)
                        throw Unsupported("texture coordinate set " + info.TexCoord);
                    textureData = ReadTexture(Int(texture, "index"), alphaMode, factor[3], cutoff);
                }
                // OPAQUE is always fully visible. MASK is 1 when a texture carries the mask,
                // otherwise 1 or 0 depending on whether the factor alpha reaches the cutoff. BLEND
                // keeps the factor alpha. Example: MASK, alpha 0.3, cutoff 0.5, no texture gives
                // 0.
                var effectiveAlpha = alphaMode == "OPAQUE" ? 1f : alphaMode == "MASK"
                    ? (textureData != null || factor[3] >= cutoff ? 1f : 0f) : factor[3];
                // The factor is linear, so each colour channel is converted to sRGB for the
                // definition. The name carries the material's position, so duplicate source names
                // stay distinct.
                var definition = new ReferenceMaterialDefinition(
                    "GLB material " + index + ": " + Text(material, "name", "Material"),
                    new Float3(Srgb(factor[0]), Srgb(factor[1]), Srgb(factor[2])),
                    true, null, effectiveAlpha);
                info.Definition = definition;
                definition.ConfigureGlb(textureData, alphaMode, cutoff);
                _materials.Add(info);
                index++;
                // Any property beyond base colour and alpha adds the shared approximation warning,
                // once for the whole import.
                if (Number(pbr, "metallicFactor", 1) != 0 || Number(pbr, "roughnessFactor", 1) != 1 ||
                    Get(material, "normalTexture") != null || Get(material, "occlusionTexture") != null ||
                    Get(material, "emissiveTexture") != null || Get(material, "emissiveFactor") != null ||
                    Get(pbr, "metallicRoughnessTexture") != null || Get(material, "extensions") != null)
                    _warnings.Add("GLB materials use base color/alpha; advanced material maps and optional material extensions are approximated.");
            }
            // Recorded before the fallback is appended, so it marks where the source materials
            // end.
            _sourceMaterialCount = _materials.Count;
            var fallback = new ReferenceMaterialDefinition("GLB default", Float3.One, true, null, 1);
            fallback.ConfigureGlb(null, "OPAQUE", .5f);
            _materials.Add(new MaterialInfo { Definition = fallback });
        }

        /// <summary>
        /// Handles a COLOR_0 attribute that is the same on every vertex by folding it into a new
        /// material. The colour multiplies the diffuse colour in linear space and scales alpha. A
        /// plain white, opaque colour keeps the original material.
        /// </summary>
        private MaterialInfo VertexColorMaterial(MaterialInfo material, int accessor, int count)
        {
            // Any type other than VEC3 is read as four components, and Accessor then rejects
            // anything that is not VEC4.
            var width = Text(At(_accessors, accessor), "type") == "VEC3" ? 3 : 4;
            var raw = Accessor(accessor, width);
            if (raw.Length != count * width)
                throw Bad("vertex color length");
            // Every value must lie in [0, 1] and match the first vertex's value for the same
            // component. Example: with width 4, raw[5] is compared with raw[1].
            for (int i = 0; i < raw.Length; i++)
            {
                if (raw[i] < 0 || raw[i] > 1)
                    throw Bad("vertex color range");
                if (Math.Abs(raw[i] - raw[i % width]) > 1E-6)
                    throw Unsupported("varying vertex colors");
            }
            var color = new[] { raw[0], raw[1], raw[2], width == 4 ? raw[3] : 1 };
            if (color[0] == 1 && color[1] == 1 && color[2] == 1 && color[3] == 1)
                return material;
            var definition = material.Definition;
            var diffuse = definition.DiffuseColor;
            // Alpha starts from the source factor alpha, not from the definition's effective
            // alpha, so MASK and BLEND are recomputed correctly.
            var alpha = material.BaseAlpha * (float)color[3];
            var texture = definition.EmbeddedDiffuseTexture;
            // For a masked texture, a new texture record is built with the combined alpha. Its key
            // gains a vertex-alpha suffix so it stays separate from the unmodified texture.
            if (definition.AlphaMode == "MASK" && texture != null)
                texture = new ReferenceTextureData(
                    texture.Key + ";vertexAlpha=" + alpha.ToString("R", CultureInfo.InvariantCulture),
                    texture.Bytes, texture.WrapU, texture.WrapV, texture.MagFilter, texture.MinFilter,
                    false, alpha, definition.AlphaCutoff);
            var alphaMode = definition.AlphaMode == "OPAQUE" ? 1f : definition.AlphaMode == "MASK"
                ? (texture != null || alpha >= definition.AlphaCutoff ? 1f : 0f) : alpha;
            // The stored diffuse is in sRGB, so it is converted to linear, multiplied by the
            // vertex colour, and converted back.
            var colored = new ReferenceMaterialDefinition(
                definition.Name + " color " + _materials.Count,
                new Float3(Srgb(Linear(diffuse.X) * (float)color[0]),
                    Srgb(Linear(diffuse.Y) * (float)color[1]), Srgb(Linear(diffuse.Z) * (float)color[2])),
                true, null, alphaMode);
            colored.ConfigureGlb(texture, definition.AlphaMode, definition.AlphaCutoff);
            var result = new MaterialInfo
            {
                Definition = colored,
                DoubleSided = material.DoubleSided,
                TexCoord = material.TexCoord,
                Offset = material.Offset,
                Scale = material.Scale,
                Rotation = material.Rotation,
                BaseAlpha = alpha
            };
            // Each call that reaches here appends a new material, so a colour repeated across
            // primitives creates one entry per primitive.
            _materials.Add(result);
            return result;
        }

        /// <summary>
        /// Loads and caches a base colour texture's image bytes and sampler settings. The cache key
        /// includes alpha and cutoff for MASK, so the same image used with different mask settings
        /// gives separate records.
        /// </summary>
        private ReferenceTextureData ReadTexture(int index, string alphaMode, float alpha, float cutoff)
        {
            var cacheKey = index + "/" + alphaMode + (alphaMode == "MASK"
                ? "/" + alpha.ToString("R", CultureInfo.InvariantCulture) + "/" +
                    cutoff.ToString("R", CultureInfo.InvariantCulture)
                : "");
            if (_textureData.TryGetValue(cacheKey, out var cached))
                return cached;
            var texture = At(Array(_root, "textures"), index);
            var image = At(Array(_root, "images"), Int(texture, "source"));
            byte[] bytes;
            // An image is either a buffer view with a PNG or JPEG MIME type, or a base64 PNG or
            // JPEG data URI. External files are not read.
            if (Get(image, "bufferView") != null)
            {
                if (Get(image, "uri") != null) throw Bad("image contains bufferView and uri");
                var mime = Text(image, "mimeType");
                if (mime != "image/png" && mime != "image/jpeg") throw Unsupported("image format " + mime);
                int start, length;
                ViewRange(At(_views, Int(image, "bufferView")), out start, out length);
                if (length > 134217728) throw Bad("embedded image size");
                bytes = new byte[length];
                Buffer.BlockCopy(_bin, start, bytes, 0, length);
            }
            else
            {
                var uri = Text(image, "uri");
                if (!uri.StartsWith("data:image/png;base64,", StringComparison.Ordinal) &&
                    !uri.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal))
                    throw Unsupported("external image URI or unsupported data URI");
                if (uri.Length > 178956992) throw Bad("embedded image size");
                // Decodes everything after the first comma, which is the data following the data
                // URI's base64 marker.
                bytes = Convert.FromBase64String(uri.Substring(uri.IndexOf(',') + 1));
            }
            // The decoded bytes go through the image importer's check before they are kept.
            ImageReferenceImporter.ValidateEncodedImage(bytes);
            var sampler = Get(texture, "sampler") != null
                ? At(Array(_root, "samplers"), Int(texture, "sampler"))
                : new Dictionary<string, object>();
            // Missing sampler values take the defaults shown, and any value outside the accepted
            // sets is rejected as invalid.
            var wrapU = Int(sampler, "wrapS", 10497);
            var wrapV = Int(sampler, "wrapT", 10497);
            foreach (var wrap in new[] { wrapU, wrapV })
                if (wrap != 10497 && wrap != 33071 && wrap != 33648) throw Bad("texture wrap mode");
            var magFilter = Int(sampler, "magFilter", 9729);
            var minFilter = Int(sampler, "minFilter", 9987);
            if ((magFilter != 9728 && magFilter != 9729) ||
                (minFilter != 9728 && minFilter != 9729 && (minFilter < 9984 || minFilter > 9987)))
                throw Bad("texture filter mode");
            string hash;
            using (var sha = System.Security.Cryptography.SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty);
            var key = _source + "#texture=" + cacheKey + ";hash=" + hash;
            var data = new ReferenceTextureData(key, bytes, wrapU, wrapV, magFilter, minFilter,
                alphaMode == "OPAQUE", alphaMode == "MASK" ? alpha : -1, cutoff);
            _textureData.Add(cacheKey, data);
            return data;
        }

        /// <summary>
        /// Standard linear-to-sRGB transfer function: a linear segment near zero and a 1/2.4 power
        /// curve above.
        /// </summary>
        private static float Srgb(float value)
        {
            return value <= 0.0031308f
                ? value * 12.92f
                : (float)(1.055 * Math.Pow(value, 1 / 2.4) - .055);
        }

        /// <summary>
        /// Standard sRGB-to-linear transfer function, the inverse of Srgb.
        /// </summary>
        private static float Linear(float value)
        {
            return value <= .04045f ? value / 12.92f : (float)Math.Pow((value + .055) / 1.055, 2.4);
        }

        /// <summary>
        /// Returns null both when the key is absent and when it holds null, so callers treat the
        /// two the same way.
        /// </summary>
        private static object Get(Dictionary<string, object> map, string key)
        {
            object value;
            return map.TryGetValue(key, out value) ? value : null;
        }

        private static Dictionary<string, object> Map(object value)
        {
            var result = value as Dictionary<string, object>;
            if (result == null) throw Bad("expected object");
            return result;
        }

        /// <summary>
        /// A missing key reads as an empty array, so optional lists can be iterated directly.
        /// </summary>
        private static List<object> Array(Dictionary<string, object> map, string key)
        {
            var value = Get(map, key);
            if (value == null) return new List<object>();
            var result = value as List<object>;
            if (result == null) throw Bad("expected array " + key);
            return result;
        }

        /// <summary>
        /// Looks up an element by index with a range check and requires it to be a JSON object.
        /// </summary>
        private static Dictionary<string, object> At(List<object> array, int index)
        {
            if (index < 0 || index >= array.Count) throw Bad("object index");
            return Map(array[index]);
        }

        /// <summary>
        /// JSON numbers arrive as doubles. This accepts only whole, non-negative values that fit in
        /// an int, so null, strings and 1.5 all throw.
        /// </summary>
        private static int Index(object value)
        {
            if (!(value is double) || (double)value < 0 || (double)value > int.MaxValue ||
                Math.Truncate((double)value) != (double)value)
                throw Bad("expected nonnegative integer");
            return (int)(double)value;
        }

        /// <summary>
        /// Without a fallback a missing key reaches Index with null and throws, which makes the key
        /// required.
        /// </summary>
        private static int Int(Dictionary<string, object> map, string key, int? fallback = null)
        {
            var value = Get(map, key);
            if (value == null && fallback.HasValue) return fallback.Value;
            return Index(value);
        }

        private static double Number(Dictionary<string, object> map, string key, double fallback)
        {
            var value = Get(map, key);
            if (value == null) return fallback;
            if (!(value is double)) throw Bad("expected number");
            return (double)value;
        }

        private static bool Flag(Dictionary<string, object> map, string key)
        {
            var value = Get(map, key);
            if (value == null) return false;
            if (!(value is bool)) throw Bad("expected boolean");
            return (bool)value;
        }

        /// <summary>
        /// The fallback is used only when the key is missing. With no fallback the key is required
        /// and must hold a string.
        /// </summary>
        private static string Text(Dictionary<string, object> map, string key, string fallback = null)
        {
            var value = Get(map, key);
            if (value == null && fallback != null) return fallback;
            if (!(value is string)) throw Bad("expected text " + key);
            return (string)value;
        }

        /// <summary>
        /// Reads exactly count finite numbers as floats, or returns the fallback when the key is
        /// missing. A null fallback makes the key required.
        /// </summary>
        private static float[] Numbers(Dictionary<string, object> map, string key, int count, float[] fallback)
        {
            if (Get(map, key) == null && fallback != null) return fallback;
            var values = Array(map, key);
            if (values.Count != count) throw Bad("numeric vector " + key);
            var result = new float[count];
            for (var i = 0; i < count; i++)
            {
                // The finiteness check runs after narrowing to float, so doubles too large for a
                // float are rejected as well.
                if (!(values[i] is double) || !Finite((float)(double)values[i]))
                    throw Bad("non-finite vector");
                result[i] = (float)(double)values[i];
            }
            return result;
        }

        /// <summary>
        /// Used for input that breaks the format or this importer's limits; callers can tell it
        /// apart from Unsupported by exception type.
        /// </summary>
        private static InvalidDataException Bad(string reason)
        {
            return new InvalidDataException("Invalid GLB: " + reason + ".");
        }

        /// <summary>
        /// Used for input that is well-formed but needs a feature this importer does not read.
        /// </summary>
        private static NotSupportedException Unsupported(string reason)
        {
            return new NotSupportedException("GLB import does not support " + reason + ".");
        }

        /// <summary>
        /// A material definition plus the data ReadPrimitive needs to build UVs and faces: UV set,
        /// texture transform, sidedness and the factor alpha used by vertex colours.
        /// </summary>
        private sealed class MaterialInfo
        {
            internal ReferenceMaterialDefinition Definition;

            internal int TexCoord;

            internal bool DoubleSided;

            /// <summary>
            /// Rotation in radians, applied after scale and before offset in ReadPrimitive.
            /// </summary>
            internal float Rotation;

            internal Vector2 Offset = Vector2.zero;

            internal Vector2 Scale = Vector2.one;

            /// <summary>
            /// Base colour alpha before any vertex colour; VertexColorMaterial multiplies it by the
            /// colour's alpha.
            /// </summary>
            internal float BaseAlpha = 1f;
        }
    }
}
