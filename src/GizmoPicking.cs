using System;
using System.Threading;
using UnityEngine;

namespace Stencil
{
    /// <summary>
    /// Hit-tests a ray against gizmo handle meshes built at length 1 around the origin, so the ray
    /// is tested in that unit frame as given. Mode 0 uses three axis arrows and a center, mode 1
    /// uses rings and a center, mode 2 uses the x scale arm alone, and mode 3 uses rings plus a
    /// normal arrow along x. Meshes for a mode are built on first use and cached for later calls.
    /// </summary>
    public static class GizmoPicking
    {
        /// <summary>
        /// One lazily filled array per mode. Slots that a mode skips stay null.
        /// </summary>
        static readonly PointMeasurementMesh[][] Modes = new PointMeasurementMesh[4][];
        /// <summary>Returns 0 x, 1 y, 2 z, 3 center (normal arrow in mode 3), or -1.</summary>
        public static int Hit(int mode, Vector3 origin, Vector3 direction)
        {
            if (mode < 0 || mode > 3) throw new ArgumentOutOfRangeException("mode");
            PointMeasurementMesh[] meshes = Modes[mode]; if (meshes == null)
            {
                meshes = new PointMeasurementMesh[4];
                float width = ReferenceGizmoStyle.Width(1f);
                for (int axis = 0; axis < 4; axis++)
                {
                    if (mode == 2 && axis != 0) continue; // scale mode keeps only the x arm+cube mesh
                    // Slot 3 is the normal arrow in mode 3 and the octahedron center otherwise.
                    // Slots 0 to 2 are arrows in mode 0, the scale arm in mode 2, and rings in
                    // modes 1 and 3.
                    ReferenceMeshData data = axis == 3 ? (mode == 3 ? ReferenceGizmoStyle.Arrow(new Float3(ReferenceGizmoStyle.AxisStart(1), 0, 0), new Float3(ReferenceGizmoStyle.NormalEnd(1), 0, 0), width * 1.2f) : ReferenceGizmoStyle.Center(ReferenceGizmoStyle.CenterRadius(1))) :
                        mode == 0 ? ReferenceGizmoStyle.Arrow(axis == 0 ? new Float3(ReferenceGizmoStyle.AxisStart(1), 0, 0) : axis == 1 ? new Float3(0, ReferenceGizmoStyle.AxisStart(1), 0) : new Float3(0, 0, ReferenceGizmoStyle.AxisStart(1)), axis == 0 ? new Float3(ReferenceGizmoStyle.AxisEnd(1), 0, 0) : axis == 1 ? new Float3(0, ReferenceGizmoStyle.AxisEnd(1), 0) : new Float3(0, 0, ReferenceGizmoStyle.AxisEnd(1)), width) :
                        mode == 2 ? ReferenceGizmoStyle.ScaleArm(axis, 1, width) : ReferenceGizmoStyle.Ring(axis, ReferenceGizmoStyle.RingRadius(ReferenceGizmoStyle.RingScale, axis), width);
                    meshes[axis] = new PointMeasurementMesh(data.Vertices, data.Triangles, CancellationToken.None);
                }
                Modes[mode] = meshes;
            }
            // Keeps the hit nearest the ray origin by squared distance. The strict comparison
            // means a tie keeps the lower axis index.
            float best = float.MaxValue; int hit = -1;
            for (int axis = 0; axis < 4; axis++)
            {
                // Null slots are skipped, so mode 2 can only return 0 or -1.
                Vector3 point; if (meshes[axis] == null || !meshes[axis].Pick(origin, direction, null, out point)) continue;
                float d = (point - origin).sqrMagnitude; if (d < best) { best = d; hit = axis; }
            }
            return hit;
        }
    }
}
