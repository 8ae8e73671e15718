/*
 * Groups the mesh, material definitions and warning messages from one GLB import.
 */
using BitMiracle.LibTiff.Classic;

namespace Stencil
{
    internal sealed class GlbImportResult
    {
        internal ReferenceMeshData Mesh;
        internal ReferenceMaterialDefinition[] Materials;
        internal string[] Warnings;
    }
}
