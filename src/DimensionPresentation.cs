/*
 * Turns craft meshes into measurable triangle lists and lays out dimension rulers and labels on
 * screen. CraftMeshGeometry filters submeshes by material and concatenates their triangle indices
 * for the measurement code. DimensionPresentation picks which vertical box edge carries the height
 * ruler by ranking corners by camera distance, and places rotated labels inside the screen while
 * avoiding rectangles already taken. DimensionRulerPlacement adds hysteresis on top, so edge and
 * corner choices do not flip back and forth when the camera sits near a boundary.
 */
using System;
using UnityEngine;

namespace Stencil
{
    internal static class CraftMeshGeometry
    {
        /// <summary>
        /// Rotation plus translation with no scale, for vertices already produced by BakeMesh.
        /// </summary>
        internal static Matrix4x4 BakedToWorld(Vector3 position, Quaternion rotation)
        {
            Matrix4x4 result = Matrix4x4.Rotate(rotation);
            result.m03 = position.x;
            result.m13 = position.y;
            result.m23 = position.z;
            return result;
        }

        internal static bool[] VisibleSubmeshes(Material[] materials, int count)
        {
            bool[] selected = new bool[count];
            // Submeshes past the end of the material array stay unselected.
            for(int submesh = 0; submesh < count && submesh < materials.Length; submesh++) selected[submesh] = MonitorMaterials.Surface(materials[submesh]);
            return selected;
        }
        internal static bool Any(bool[] selected)
        {
            foreach(bool value in selected) if(value) return true;
            return false;
        }
        /// <summary>
        /// Null arrays never match, so an entry without a selection is always re-read.
        /// </summary>
        internal static bool SameSelection(bool[] a, bool[] b)
        {
            if(a == null || b == null || a.Length != b.Length) return false;
            for(int i = 0; i < a.Length; i++) if(a[i] != b[i]) return false;
            return true;
        }

        internal static int[] SelectTriangles(int[][] submeshes, bool[] selected)
        {
            System.Collections.Generic.List<int> result = new System.Collections.Generic.List<int>();
            // Null slots, from unselected or non-triangle submeshes, are skipped; the result is
            // one flat index list in submesh order.
            for(int submesh = 0; submesh < submeshes.Length && submesh < selected.Length; submesh++)
                if(selected[submesh] && submeshes[submesh] != null) result.AddRange(submeshes[submesh]);
            return result.ToArray();
        }

        internal static int[] Triangles(Mesh mesh, bool[] selected)
        {
            int[][] submeshes = new int[mesh.subMeshCount][];
            for(int submesh = 0; submesh < submeshes.Length && submesh < selected.Length; submesh++)
                if(selected[submesh] && mesh.GetTopology(submesh) == MeshTopology.Triangles) submeshes[submesh] = mesh.GetTriangles(submesh);
            return SelectTriangles(submeshes, selected);
        }
    }

    public struct DimensionLabelFrame
    {
        /// <summary>
        /// Screen-space values: Right and Up are perpendicular unit vectors from PlaceLabel, Size
        /// is the unrotated label size.
        /// </summary>
        public Vector2 Center, Right, Up, Size;
        public Rect Bounds;
        /// <summary>
        /// Maps a label-local point measured from one corner: Point(0, 0) is Center -
        /// Right*Size.x/2 - Up*Size.y/2, and Point(Size.x, Size.y) is the opposite corner.
        /// </summary>
        public Vector2 Point(float x, float y) { return Center + Right * (x - Size.x * 0.5f) + Up * (y - Size.y * 0.5f); }
    }

    public static class DimensionPresentation
    {
        /// <summary>
        /// Clamps a rank to 1..3: 0 becomes 1, 7 becomes 3.
        /// </summary>
        public static int HeightEdgeRank(int value) { return Math.Max(1, Math.Min(3, value)); }
        /// <summary>
        /// Returns the rank-th nearest of four bounds corners to the camera, rank 1 being nearest,
        /// so the farthest of the four is never returned.
        /// </summary>
        public static int HeightCorner(DimensionBounds bounds, Matrix4x4 world, Vector3 camera, int rank)
        {
            int[] corners = { 0, 1, 4, 5 };
            double[] distances = new double[4];
            for(int index = 0; index < 4; index++) distances[index] = HeightCornerDistance(bounds, world, camera, corners[index]);
            // Tie tolerance scales with the box's world size, with a floor of 1e-5.
            double epsilon = Math.Max(1e-5, WorldSpan(bounds, world) * 1e-5);
            // Insertion sort that swaps only when a distance is smaller by more than epsilon, so
            // near-equal corners keep their listed order and the choice does not jitter.
            for(int index = 1; index < 4; index++) for(int previous = index;
                previous > 0 && distances[previous] < distances[previous - 1] - epsilon; previous--)
            {
                double value = distances[previous]; distances[previous] = distances[previous - 1]; distances[previous - 1] = value;
                int corner = corners[previous]; corners[previous] = corners[previous - 1]; corners[previous - 1] = corner;
            }
            return corners[HeightEdgeRank(rank) - 1];
        }
        internal static double HeightCornerDistance(DimensionBounds bounds, Matrix4x4 world, Vector3 camera, int corner)
        {
            // Measured at mid-height, so the corner's y does not affect the distance.
            Vector3 local = bounds.Corner(corner); local.y = (float)((bounds.MinY + bounds.MaxY) * 0.5);
            // The affine transform is expanded by hand in double precision.
            double x = (double)world.m00 * local.x + (double)world.m01 * local.y + (double)world.m02 * local.z + world.m03 - camera.x;
            double y = (double)world.m10 * local.x + (double)world.m11 * local.y + (double)world.m12 * local.z + world.m13 - camera.y;
            double z = (double)world.m20 * local.x + (double)world.m21 * local.y + (double)world.m22 * local.z + world.m23 - camera.z;
            return Math.Sqrt(x * x + y * y + z * z);
        }
        internal static float WorldSpan(DimensionBounds bounds, Matrix4x4 world)
        {
            // Sum of the world lengths of the box's three extents, so scale in the matrix is
            // accounted for.
            return world.MultiplyVector(new Vector3((float)bounds.Width, 0f, 0f)).magnitude +
                world.MultiplyVector(new Vector3(0f, (float)bounds.Height, 0f)).magnitude +
                world.MultiplyVector(new Vector3(0f, 0f, (float)bounds.Length)).magnitude;
        }
        public static Vector2 LabelDirection(Vector2 delta, bool parallel)
        {
            // Non-parallel labels, or a delta shorter than 0.01, stay horizontal.
            if(!parallel || delta.sqrMagnitude < 0.0001f) return new Vector2(1f, 0f);
            delta = delta.normalized;
            // Flips so text reads left to right: x positive, or y positive when vertical. (-3, 4)
            // normalizes to (-0.6, 0.8) and flips to (0.6, -0.8).
            if(Math.Abs(delta.x) < 0.00001f ? delta.y < 0f : delta.x < 0f) delta = -delta;
            return delta;
        }
        public static bool PlaceLabel(Vector2 center, Vector2 size, Vector2 direction, int width, int height,
            System.Collections.Generic.IList<Rect> occupied, out DimensionLabelFrame frame)
        {
            Vector2 right = LabelDirection(direction, true), up = new Vector2(-right.y, right.x);
            // Half-size of the axis-aligned box enclosing the rotated label.
            Vector2 half = new Vector2(Math.Abs(right.x) * size.x + Math.Abs(up.x) * size.y,
                Math.Abs(right.y) * size.x + Math.Abs(up.y) * size.y) * 0.5f;
            frame = new DimensionLabelFrame();
            // Fails when the label cannot fit with a 2-pixel margin on each side.
            if(half.x * 2 > width - 4 || half.y * 2 > height - 4) return false;
            center.x = Math.Max(2f + half.x, Math.Min(width - 2 - half.x, center.x));
            center.y = Math.Max(2f + half.y, Math.Min(height - 2 - half.y, center.y));
            Rect bounds = new Rect(center - half, half * 2f);
            if(occupied != null) for(int index = 0; index < occupied.Count; index++)
            {
                if(!bounds.Overlaps(occupied[index])) continue;
                // On overlap the box moves 2 pixels past that rectangle's yMax and the scan
                // restarts; each move increases y, so the loop ends either clear or past height -
                // 2. Only y changes.
                bounds.y = occupied[index].yMax + 2f; center.y = bounds.center.y;
                if(bounds.yMax > height - 2) return false;
                index = -1;
            }
            frame = new DimensionLabelFrame { Center = center, Right = right, Up = up, Size = size,
                Bounds = bounds };
            return true;
        }
        public static bool PlaceRulerLabel(Vector2 lineCenter, Vector2 size, Vector2 direction, Vector2 awayFrom,
            bool parallel, int width, int height, System.Collections.Generic.IList<Rect> occupied, out DimensionLabelFrame frame, float lineHalfWidth = 1.1f)
        {
            if(!parallel) return PlaceLabel(lineCenter, size, new Vector2(1f, 0f), width, height, occupied, out frame);
            Vector2 right = LabelDirection(direction, true), normal = new Vector2(-right.y, right.x);
            float side = Vector2.Dot(normal, lineCenter - awayFrom);
            // Points the normal away from awayFrom; when side lies within ±0.25 the tie goes to
            // non-negative y, then non-negative x.
            if(side < -0.25f || (Math.Abs(side) <= 0.25f && (normal.y < 0f || (Math.Abs(normal.y) < 0.00001f && normal.x < 0f))))
                normal = -normal;
            // Half label height, a gap of at least 4 pixels, and the line half width: size.y = 20
            // gives 10 + 4 + 1.1 = 15.1.
            float offset = size.y * 0.5f + Math.Max(4f, size.y * 0.15f) + lineHalfWidth;
            for(int attempt = 0; attempt < 2; attempt++)
            {
                bool placed = PlaceLabel(lineCenter + normal * (attempt == 0 ? offset : -offset),
                    size, right, width, height, occupied, out frame);
                // Clamping and collision shifts can move the label, so it is accepted only if it
                // still clears the line by half its height plus line half width plus 2 (13.1 for
                // size.y = 20); otherwise the other side is tried.
                if(placed && Math.Abs(Vector2.Dot(frame.Center - lineCenter, normal)) >= size.y * 0.5f + lineHalfWidth + 2f) return true;
            }
            frame = new DimensionLabelFrame(); return false;
        }
    }

    /// <summary>
    /// Keeps ruler choices between calls; Reset makes the next Select choose afresh.
    /// </summary>
    internal sealed class DimensionRulerPlacement
    {
        private bool _ready;
        private int _rank;
        private DimensionRulerEdges _edges;
        internal void Reset() { _ready = false; }
        private bool Side(bool previous, double delta, double span)
        {
            // The first choice is the plain sign; after that, turning positive needs delta >
            // epsilon and staying positive allows delta down to -epsilon. Span 10 gives epsilon
            // 0.01, so a previous true survives -0.005 but not -0.02.
            if(!_ready) return delta >= 0.0;
            double epsilon = Math.Max(0.00001, Math.Abs(span) * 0.001);
            return delta > epsilon || (delta >= -epsilon && previous);
        }
        internal DimensionRulerEdges Select(DimensionBounds bounds, Matrix4x4 world, Vector3 localEye,
            Vector3 camera, int rank)
        {
            // The eye's offset from the box center on x and z sets PositiveX and PositiveZ.
            _edges.PositiveX = Side(_edges.PositiveX, localEye.x - (bounds.MinX + bounds.MaxX) * 0.5, bounds.Width);
            _edges.PositiveZ = Side(_edges.PositiveZ, localEye.z - (bounds.MinZ + bounds.MaxZ) * 0.5, bounds.Length);
            int corner = DimensionPresentation.HeightCorner(bounds, world, camera, rank);
            // With an unchanged rank, the previous corner is kept unless its distance differs from
            // the new pick's by more than 0.1% of the box's world span.
            if(_ready && rank == _rank)
            {
                double selected = DimensionPresentation.HeightCornerDistance(bounds, world, camera, _edges.HeightCorner);
                double candidate = DimensionPresentation.HeightCornerDistance(bounds, world, camera, corner);
                if(Math.Abs(selected - candidate) <= Math.Max(0.0001, DimensionPresentation.WorldSpan(bounds, world) * 0.001))
                    corner = _edges.HeightCorner;
            }
            _edges.HeightCorner = corner;
            _ready = true; _rank = rank;
            return _edges;
        }
    }
}
