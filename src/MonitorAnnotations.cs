/*
 * Builds screen-space dimension lines, end ticks and text labels as two meshes placed just in
 * front of the camera, and appends their draw calls to a CommandBuffer. Call Begin each frame with
 * the camera and pixel size, then Line any number of times, then Submit. Line turns segments into
 * colored quads in shared vertex lists and queues labels. Submit uploads those quads as the line
 * mesh and clears the lists. It then reuses the lists for glyph quads of the labels that can be
 * placed without overlap. Dispose destroys the meshes and materials but not the font.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Stencil
{
    internal sealed class MonitorAnnotations : IDisposable
    {
        /// <summary>
        /// Shared scratch geometry: it holds line quads first, then glyph quads during Submit.
        /// </summary>
        readonly List<Vector3> _vertices = new List<Vector3>();
        readonly List<Vector2> _uv = new List<Vector2>();
        readonly List<Color> _colors = new List<Color>();
        readonly List<int> _indices = new List<int>();
        /// <summary>
        /// Labels queued by Line in call order.
        /// </summary>
        readonly List<Label> _labels = new List<Label>();
        /// <summary>
        /// _labelRects, _visibleLabels and _labelFrames stay index-aligned, one entry per label
        /// placed by Submit.
        /// </summary>
        readonly List<Rect> _labelRects = new List<Rect>();
        readonly List<Label> _visibleLabels = new List<Label>();
        readonly List<DimensionLabelFrame> _labelFrames = new List<DimensionLabelFrame>();
        Mesh _lines, _text;
        Material _lineMaterial, _fontMaterial;
        Font _font;
        Camera _camera;
        int _width, _height, _size;
        /// <summary>
        /// Pixel scale for tick length and line thickness.
        /// </summary>
        float _rulerSize;
        /// <summary>
        /// Read when Line computes each label's direction, so set it before calling Line.
        /// </summary>
        public bool ParallelLabels;

        public void Begin(Camera camera, int width, int height, Font font, int size, float rulerSize)
        {
            _camera = camera; _width = width; _height = height; _font = font; _size = size; _rulerSize = rulerSize;
            ClearGeometry();
            _labels.Clear(); _labelRects.Clear(); _visibleLabels.Clear(); _labelFrames.Clear();
        }
        void ClearGeometry() { _vertices.Clear(); _uv.Clear(); _colors.Clear(); _indices.Clear(); }
        public void Line(Vector3 worldA, Vector3 worldB, Color color, bool ticks, string label, Vector3? awayFrom = null)
        {
            Vector3 a = _camera.WorldToViewportPoint(worldA);
            Vector3 b = _camera.WorldToViewportPoint(worldB);
            // WorldToViewportPoint returns distance as z. A line is dropped whole if either end is
            // at or behind the near plane.
            if (a.z <= _camera.nearClipPlane || b.z <= _camera.nearClipPlane) return;
            Vector2 pa = new Vector2(a.x * _width, a.y * _height), pb = new Vector2(b.x * _width, b.y * _height);
            // ClipLine trims the segment to the pixel rectangle and returns false when nothing is
            // left.
            if (!MonitorView.ClipLine(ref pa, ref pb, _width, _height)) return;
            Segment(pa, pb, color);
            if (ticks)
            {
                // Ticks run perpendicular to the line. Their half-length is at least 4 pixels, or
                // 30% of the ruler size if that is larger.
                Vector2 tick = new Vector2(-(pb - pa).y, (pb - pa).x).normalized * Math.Max(4.0f, _rulerSize * 0.3f);
                Segment(pa - tick, pa + tick, color);
                Segment(pb - tick, pb + tick, color);
            }
            if (!String.IsNullOrEmpty(label))
            {
                // Labels are pushed away from the screen center unless awayFrom projects in front
                // of the camera.
                Vector2 away = new Vector2(_width * .5f, _height * .5f);
                if (awayFrom != null)
                {
                    Vector3 point = _camera.WorldToViewportPoint(awayFrom.Value);
                    if (point.z > _camera.nearClipPlane) away = new Vector2(point.x * _width, point.y * _height);
                }
                _labels.Add(new Label { Center = (pa + pb) * .5f, AwayFrom = away, Direction = DimensionPresentation.LabelDirection(pb - pa, ParallelLabels), Text = label, Color = color });
            }
        }
        void Segment(Vector2 a, Vector2 b, Color color)
        {
            // Segments shorter than 0.1 pixel are skipped, which also avoids normalizing a zero
            // vector.
            if ((b - a).sqrMagnitude < 0.01f) return;
            // The half-thickness is at least 0.8 pixel. A ruler size of 20 gives 1.3, so lines are
            // 2.6 pixels wide.
            Vector2 n = new Vector2(-(b - a).y, (b - a).x).normalized * Math.Max(0.8f, _rulerSize * 0.065f);
            Quad(a - n, a + n, b + n, b - n, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, color);
        }
        void Quad(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud, Color color)
        {
            // Pixels map onto a camera-space plane at depth z = max(1, 2 × near). h is the
            // half-height of the view at that depth.
            int i = _vertices.Count; float z = Math.Max(1.0f, _camera.nearClipPlane * 2.0f);
            float h = _camera.orthographic ? _camera.orthographicSize : z * Mathf.Tan(_camera.fieldOfView * Mathf.Deg2Rad / 2.0f);
            // Pixel (width/2, height/2) maps to (0, 0, z), and pixel (0, 0) maps to (-h × aspect,
            // -h, z).
            foreach (Vector2 p in new[] { a, b, c, d }) _vertices.Add(new Vector3((p.x / _width * 2.0f - 1.0f) * h * _camera.aspect, (p.y / _height * 2.0f - 1.0f) * h, z));
            _uv.Add(ua); _uv.Add(ub); _uv.Add(uc); _uv.Add(ud);
            for (int q = 0; q < 4; q++) _colors.Add(color);
            _indices.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        }
        void Upload(ref Mesh mesh)
        {
            if (mesh == null) mesh = new Mesh { hideFlags = HideFlags.HideAndDontSave };
            // Clearing first keeps old triangle indices from referring past a shorter new vertex
            // list.
            mesh.Clear(); mesh.SetVertices(_vertices); mesh.SetUVs(0, _uv); mesh.SetColors(_colors); mesh.SetTriangles(_indices, 0);
        }
        void LabelQuad(DimensionLabelFrame frame, float x0, float y0, float x1, float y1, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud, Color color)
        {
            // The corner order matches the glyph UV order: bottom-left, top-left, top-right,
            // bottom-right.
            Quad(frame.Point(x0, y0), frame.Point(x0, y1), frame.Point(x1, y1), frame.Point(x1, y0), ua, ub, uc, ud, color);
        }
        public void Submit(CommandBuffer commands)
        {
            if (_indices.Count == 0 && _labels.Count == 0) return;
            if (_lineMaterial == null)
            {
                // The line material is made once. With alpha blending, no culling, no depth writes
                // and an always-passing depth test, annotations draw over everything.
                Shader shader = Shader.Find("Hidden/Internal-Colored"); if (shader == null) return;
                _lineMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                if (_lineMaterial.HasProperty("_Color")) _lineMaterial.SetColor("_Color", Color.white);
                _lineMaterial.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                _lineMaterial.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                _lineMaterial.SetInt("_Cull", (int)CullMode.Off);
                _lineMaterial.SetInt("_ZWrite", 0);
                _lineMaterial.SetInt("_ZTest", (int)CompareFunction.Always);
            }
            // Cached TrueType glyph advances are DPI- and screen-dependent. Re-resolve them every monitor submit,
            // not only when a new glyph is first discovered; otherwise a screen-size-only renderer rebuild can
            // retain stale advances and shear a label for exactly one frame while the texture is resized.
            if (_font != null && _labels.Count > 0)
            {
                // One request covers every label's glyphs before any advance or UV is read.
                string all = ""; foreach (Label l in _labels) all += l.Text;
                _font.RequestCharactersInTexture(all, _size, FontStyle.Normal);
                foreach (Label l in _labels)
                {
                    float w = 0.0f;
                    // The label width is the sum of advances. Characters without glyph info add
                    // nothing here and are skipped when drawing.
                    foreach (char ch in l.Text) { CharacterInfo gi; if (_font.GetCharacterInfo(ch, out gi, _size)) w += gi.advance; }
                    DimensionLabelFrame frame;
                    // The box adds 10 pixels of width and 8 of height. PlaceRulerLabel checks only
                    // rectangles already accepted, so earlier labels win and a rejected label is
                    // dropped.
                    if (!DimensionPresentation.PlaceRulerLabel(l.Center, new Vector2(w + 10, _size + 8), l.Direction, l.AwayFrom, ParallelLabels, _width, _height, _labelRects, out frame, Math.Max(.8f, _rulerSize * .065f))) continue;
                    _labelRects.Add(frame.Bounds); _labelFrames.Add(frame); _visibleLabels.Add(l);
                }
            }
            // Vertices are in camera space, so the camera's local-to-world matrix places them in
            // front of it.
            Matrix4x4 identity = _camera.transform.localToWorldMatrix;
            Upload(ref _lines);
            if (_indices.Count > 0) commands.DrawMesh(_lines, identity, _lineMaterial);
            // The line data is already in the mesh, so the lists can be emptied and reused for
            // text.
            ClearGeometry();
            if (_font == null || _font.material == null || _labelRects.Count == 0) return;
            // The font material copy is rebuilt only when the font's shader changes. It gets the
            // same always-on-top depth settings.
            if (_fontMaterial == null || _fontMaterial.shader != _font.material.shader)
            {
                if (_fontMaterial != null) UnityEngine.Object.Destroy(_fontMaterial);
                _fontMaterial = new Material(_font.material) { hideFlags = HideFlags.HideAndDontSave };
                _fontMaterial.SetInt("_Cull", (int)CullMode.Off);
                _fontMaterial.SetInt("_ZWrite", 0);
                _fontMaterial.SetInt("_ZTest", (int)CompareFunction.Always);
                _fontMaterial.SetInt("unity_GUIZTestMode", (int)CompareFunction.Always);
            }
            // Requesting characters can change the font texture, so it is reassigned on every
            // submit.
            _fontMaterial.mainTexture = _font.material.mainTexture;
            for (int li = 0; li < _labelRects.Count; li++)
            {
                DimensionLabelFrame frame = _labelFrames[li];
                Label l = _visibleLabels[li];
                // Pen x 5 is half the horizontal padding. The baseline 4 + 0.2 × size is 8 for
                // size 20, which keeps glyphs with negative minY inside the box.
                float x = 5, baseline = 4 + _size * .2f;
                foreach (char ch in l.Text)
                {
                    CharacterInfo gi;
                    if (_font.GetCharacterInfo(ch, out gi, _size))
                    {
                        LabelQuad(frame, x + gi.minX, baseline + gi.minY,
                            x + gi.maxX, baseline + gi.maxY,
                            gi.uvBottomLeft, gi.uvTopLeft,
                            gi.uvTopRight, gi.uvBottomRight, l.Color);
                        x += gi.advance;
                    }
                }
            }
            Upload(ref _text);
            // Text is queued after the lines, so labels draw on top of them.
            if (_indices.Count > 0) commands.DrawMesh(_text, identity, _fontMaterial);
        }
        /// <summary>
        /// Center is the line midpoint in pixels. AwayFrom is the pixel point the label is pushed
        /// away from.
        /// </summary>
        struct Label { public Vector2 Center, Direction, AwayFrom; public string Text; public Color Color; }
        public void Dispose()
        {
            if (_lines != null) UnityEngine.Object.Destroy(_lines); _lines = null;
            if (_text != null) UnityEngine.Object.Destroy(_text); _text = null;
            if (_lineMaterial != null) UnityEngine.Object.Destroy(_lineMaterial); _lineMaterial = null;
            if (_fontMaterial != null) UnityEngine.Object.Destroy(_fontMaterial); _fontMaterial = null;
        }
    }
}
