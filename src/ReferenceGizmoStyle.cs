/*
 * Builds gizmo meshes as Float3 vertex and triangle index arrays: arrows, rings, an octahedron
 * center, cubes and scale arms. It also holds the proportions that drawing and picking share.
 * Every proportion is a fraction of a length, so meshes built at length 1 match any gizmo size.
 * ScreenLength picks that length from the camera so the gizmo keeps a steady pixel size.
 * ScaleFromDrag turns a drag into a bounded scale. The builders share the private Quad and F
 * helpers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Stencil
{
    public static class ReferenceGizmoStyle
    {
        public const float RingScale = .5f;
        /// <summary>
        /// At length 1, the width is .048 and the center radius .045. Axes start at 1.6 × .045 =
        /// .072 and end at .78.
        /// </summary>
        public static float Width(float length) { return length * .048f; }
        public static float CenterRadius(float length) { return length * .045f; }
        public static float AxisStart(float length) { return CenterRadius(length) * 1.6f; }
        public static float AxisEnd(float length) { return length * .78f; }
        public static float NormalEnd(float length) { return length * .85f; }
        public static float PickRadius(float width) { return width * 2.45f; }
        /// <summary>
        /// Each axis ring is 7% larger than the previous one. A base of .5 gives .5, .535 and .57.
        /// </summary>
        public static float RingRadius(float baseRadius, int axis) { return baseRadius * (1 + axis * .07f); }

        public static Float4 AxisColor(int axis)
        {
            if (axis == 0) return new Float4(1f, .32f, .28f, .95f);
            if (axis == 1) return new Float4(.35f, .95f, .5f, .95f);
            // Any axis other than 0 or 1 gets the third color.
            return new Float4(.28f, .68f, 1f, .95f);
        }

        /// <summary>Converts a screen-space pixel length into a camera-space world size so the gizmo keeps a steady screen presence.</summary>
        public static float ScreenLength(float distance, float fovDegrees, float pixelHeight, bool orthographic, float orthographicSize, float fallback)
        {
            // The fallback is returned when the pixel height is under 1 or the distance is not
            // positive or not finite.
            if (pixelHeight < 1 || distance <= 0 || float.IsNaN(distance) || float.IsInfinity(distance)) return fallback;
            // Computes world units per pixel, with the field of view clamped to 1–170 degrees. At
            // distance 10, 60 degrees and 1080 pixels this is about .0107.
            double world = orthographic
                ? 2 * orthographicSize / pixelHeight
                : 2 * distance * Math.Tan(Math.Max(1, Math.Min(170, fovDegrees)) * Math.PI / 360d) / pixelHeight;
            // The target size is 12% of the height, clamped to 90–145 pixels. For 1080 pixels that
            // is 129.6, giving a length of about 1.39.
            double pixels = Math.Max(90, Math.Min(145, pixelHeight * .12));
            return (float)Math.Max(.005, Math.Min(1000, world * pixels));
        }

        /// <summary>A long spoke with a conical head. Indexed in Stencil's left-handed coordinates.</summary>
        public static ReferenceMeshData Arrow(Float3 start, Float3 end, float width)
        {
            Vector3 origin = new Vector3(start.X, start.Y, start.Z), direction = new Vector3(end.X, end.Y, end.Z) - origin;
            float length = direction.magnitude;
            // A zero-length arrow yields an empty mesh.
            if (length < .000001f) return new ReferenceMeshData(new Float3[0], new int[0]);
            direction /= length;
            // Side falls back to a cross with right when the direction is parallel to up.
            Vector3 side = Vector3.Cross(direction, Vector3.up); if (side.sqrMagnitude < .000001f) side = Vector3.Cross(direction, Vector3.right);
            side.Normalize(); Vector3 up = Vector3.Cross(direction, side);
            const int radial = 12;
            // The shaft runs from start to the neck at 78% of the length. The cone widens there
            // from .42 to 1.7 widths, giving 38 vertices.
            Float3[] v = new Float3[radial * 3 + 2]; Vector3 neck = origin + direction * (length * .78f);
            for (int i = 0; i < radial; i++)
            {
                double angle = i * Math.PI * 2 / radial; Vector3 ring = side * (float)Math.Cos(angle) + up * (float)Math.Sin(angle);
                v[i] = F(origin + ring * (width * .42f));
                v[radial + i] = F(neck + ring * (width * .42f));
                v[radial * 2 + i] = F(neck + ring * (width * 1.7f));
            }
            int tail = radial * 3, nose = tail + 1;
            // The tip goes at end, and a cap center goes at start.
            v[tail] = end; v[nose] = start; List<int> t = new List<int>();
            for (int i = 0; i < radial; i++)
            {
                int j = (i + 1) % radial;
                Quad(t, i, j, radial + j, radial + i); Quad(t, radial + i, radial + j, radial * 2 + j, radial * 2 + i);
                // Each of the 12 steps adds a shaft quad, a neck annulus quad, a cone triangle to
                // the tip, and a base-cap triangle.
                t.Add(radial * 2 + i); t.Add(radial * 2 + j); t.Add(tail); t.Add(nose); t.Add(j); t.Add(i);
            }
            return new ReferenceMeshData(v, t.ToArray());
        }

        /// <summary>A closed, solid circle around axis 0=x, 1=y, 2=z.</summary>
        public static ReferenceMeshData Ring(int axis, float radius, float width, int segments = 96)
        {
            // The ring is a torus with an 8-vertex round tube and at least 16 segments. 96
            // segments give 768 vertices.
            segments = Math.Max(16, segments); int tube = 8;
            Float3[] v = new Float3[segments * tube]; List<int> t = new List<int>(segments * tube * 6);
            Vector3 center = axis == 1 ? Vector3.up : axis == 0 ? Vector3.right : Vector3.forward;
            Vector3 plane0 = axis == 1 ? Vector3.forward : axis == 0 ? Vector3.up : Vector3.right;
            Vector3 plane1 = axis == 1 ? Vector3.right : axis == 0 ? Vector3.forward : Vector3.up;
            for (int i = 0; i < segments; i++)
            {
                double a = i * Math.PI * 2 / segments; Vector3 direction = plane0 * (float)Math.Cos(a) + plane1 * (float)Math.Sin(a);
                for (int j = 0; j < tube; j++)
                {
                    double b = j * Math.PI * 2 / tube;
                    // Each tube vertex is offset by half the width within the ring plane and along
                    // the ring's axis.
                    v[i * tube + j] = F(direction * (radius + (float)Math.Cos(b) * width * .5f) + center * ((float)Math.Sin(b) * width * .5f));
                    // The modulo wraps both the last segment and the last tube vertex back to
                    // index 0, closing the surface.
                    Quad(t, i * tube + j, ((i + 1) % segments) * tube + j, ((i + 1) % segments) * tube + (j + 1) % tube, i * tube + (j + 1) % tube);
                }
            }
            return new ReferenceMeshData(v, t.ToArray());
        }

        /// <summary>Micro octahedron used as the center handle.</summary>
        public static ReferenceMeshData Center(float radius)
        {
            return new ReferenceMeshData(
                new[] { new Float3(radius, 0, 0), new Float3(-radius, 0, 0), new Float3(0, radius, 0), new Float3(0, -radius, 0), new Float3(0, 0, radius), new Float3(0, 0, -radius) },
                new[] { 0, 2, 4, 4, 2, 1, 1, 2, 5, 5, 2, 0, 4, 3, 0, 1, 3, 4, 5, 3, 1, 0, 3, 5 });
        }

        /// <summary>An axis-aligned cube with the given half-size around a center.</summary>
        public static ReferenceMeshData Cube(Float3 center, float radius)
        {
            return Box(new Vector3(center.X, center.Y, center.Z), new Vector3(radius, radius, radius));
        }

        static ReferenceMeshData Box(Vector3 center, Vector3 half)
        {
            Float3[] v = new Float3[8];
            // Bits 0, 1 and 2 of the vertex index choose the sign of x, y and z.
            for (int i = 0; i < 8; i++) v[i] = F(center + new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z));
            return new ReferenceMeshData(v, new[] { 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6 });
        }

        /// <summary>An open axis: a line near the pivot and a small cube handle near the end.</summary>
        public static ReferenceMeshData ScaleArm(int axis, float length, float width)
        {
            Vector3 d = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
            // At length 1 the cube half-size is .0576. The line runs from .072 to .6648, and the
            // handle spans .6648 to .78, touching the line's end.
            float cube = width * 1.2f, end = AxisEnd(length), start = AxisStart(length), lineEnd = end - cube * 2;
            Vector3 half = new Vector3(width * .4f, width * .4f, width * .4f);
            // The half-length along the axis never drops below .2 widths, even when the line would
            // be shorter.
            half[axis] = Math.Max(width * .2f, (lineEnd - start) * .5f);
            ReferenceMeshData line = Box(d * ((lineEnd + start) * .5f), half);
            ReferenceMeshData handle = Cube(F(d * (end - cube)), cube);
            var v = new Float3[line.Vertices.Length + handle.Vertices.Length];
            var t = new int[line.Triangles.Length + handle.Triangles.Length];
            Array.Copy(line.Vertices, v, line.Vertices.Length);
            Array.Copy(handle.Vertices, 0, v, line.Vertices.Length, handle.Vertices.Length);
            Array.Copy(line.Triangles, t, line.Triangles.Length);
            // The handle's indices are shifted past the line's 8 vertices.
            for (int i = 0; i < handle.Triangles.Length; i++) t[line.Triangles.Length + i] = handle.Triangles[i] + line.Vertices.Length;
            return new ReferenceMeshData(v, t);
        }

        /// <summary>Maps signed drag pixels to a bounded 2^x world scale, so repeated equal drags are symmetric.</summary>
        public static Float3 ScaleFromDrag(Float3 initial, float pixels, bool snap)
        {
            // NaN or infinite drags, or a non-positive starting axis, return the input unchanged.
            if (float.IsNaN(pixels) || float.IsInfinity(pixels) || initial.X <= 0 || initial.Y <= 0 || initial.Z <= 0) return initial;
            // Each 120 pixels doubles the scale, so +120 gives 2 and -120 gives .5. The clamp
            // limits the factor to 2^±10.
            double pow = Math.Pow(2.0, Math.Max(-1200, Math.Min(1200, pixels)) / 120d);
            // Snapping rounds to .05 steps with a floor of .05. A 60-pixel drag gives 1.414, which
            // snaps to 1.40.
            if (snap) pow = Math.Max(.05, Math.Round(pow / .05d, MidpointRounding.AwayFromZero) * .05d);
            float minAxis = Math.Min(initial.X, Math.Min(initial.Y, initial.Z)), maxAxis = Math.Max(initial.X, Math.Max(initial.Y, initial.Z));
            // The factor is clamped so the smallest axis stays at least 1e-6 and the largest stays
            // within float range.
            pow = Math.Max(1e-6 / minAxis, Math.Min((double)float.MaxValue / maxAxis, pow));
            return new Float3((float)(initial.X * pow), (float)(initial.Y * pow), (float)(initial.Z * pow));
        }

        static Float3 F(Vector3 v) { return new Float3(v.x, v.y, v.z); }
        static void Quad(List<int> triangles, int a, int b, int c, int d)
        {
            // Splits quad a-b-c-d into triangles a-b-c and a-c-d.
            triangles.Add(a); triangles.Add(b); triangles.Add(c);
            triangles.Add(a); triangles.Add(c); triangles.Add(d);
        }
    }
}
