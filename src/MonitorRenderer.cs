/*
 * Renders an offscreen preview of the craft being edited and of loaded reference models, and can
 * export it as a PNG. Render is the per-frame entry point. It resets cached state when the ship
 * object changes, then Collect turns renderers into pooled Surface records and accumulates craft,
 * reference, union and clip bounds. UpdateFraming fits Center, distance and span to those bounds,
 * and Draw records the background, ink lines, blueprint effect and annotations into three command
 * buffers. Draw then renders a private camera while every other scene renderer is forced off. Save
 * and Read call Draw again at export size, and ResetScene and Dispose release what the earlier
 * calls created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Stencil.Reference;
using UnityEngine;
using UnityEngine.Rendering;

namespace Stencil
{
    /// <summary>
    /// Owns one hidden camera, its three command buffers and the render targets, so callers must
    /// pair it with Dispose. Public fields such as Mode, Explosion, Zoom and the style flags are
    /// read on the next Render, Draw or Save. HasFrame stays false until a Render completes.
    /// </summary>
    internal sealed class MonitorRenderer : IDisposable
    {
        private GameObject _cameraObject;
        internal GameObject SceneOwner;
        private Camera _camera;
        private CommandBuffer _commands;
        private CommandBuffer _annotationCommands;
        private CommandBuffer _blueprintCommands;
        private RenderTexture _left;
        private RenderTexture _right;
        private readonly GuidePreview _leftGuide = new GuidePreview();
        private readonly GuidePreview _rightGuide = new GuidePreview();
        /// <summary>
        /// Bumped after every completed Render, so a GuidePreview built from an older frame no
        /// longer matches and is rebuilt by OutputGuide.
        /// </summary>
        private int _previewRevision;
        private readonly List<Surface> _surfaces = new List<Surface>();
        private readonly Stack<Surface> _surfacePool = new Stack<Surface>();
        private readonly List<Renderer> _rendererBuffer = new List<Renderer>();
        private readonly Dictionary<Part, Bounds> _partBounds = new Dictionary<Part, Bounds>();
        private readonly MonitorExplosion.PlanCache _explosionPlan = new MonitorExplosion.PlanCache();
        /// <summary>
        /// Renderers already turned into a surface during the current Collect; a renderer reached
        /// through both the ship and the detached list becomes only one surface.
        /// </summary>
        private readonly HashSet<Renderer> _seen = new HashSet<Renderer>();
        /// <summary>
        /// Every Renderer in the scene, fetched lazily by HideSceneExcept and cleared at the start
        /// of each Render so a changed scene is fetched again.
        /// </summary>
        private Renderer[] _sceneRenderers;
        private readonly MonitorAnnotations _annotations = new MonitorAnnotations();
        /// <summary>
        /// _visible holds the renderers the main camera pass must keep drawing; _referenceVisible
        /// holds reference renderers held back for a second pass; _commandVisible holds the
        /// renderers whose proxies are shown during the first pass.
        /// </summary>
        private readonly HashSet<Renderer> _visible = new HashSet<Renderer>();
        private readonly HashSet<Renderer> _referenceVisible = new HashSet<Renderer>();
        private readonly HashSet<Renderer> _commandVisible = new HashSet<Renderer>();
        /// <summary>
        /// Renderers this class switched off with forceRenderingOff, kept so the finally block in
        /// Draw can switch exactly those back on.
        /// </summary>
        private readonly List<Renderer> _hidden = new List<Renderer>();
        private readonly MonitorDetachedParts _detached = new MonitorDetachedParts();
        private readonly MonitorPartProxies _partProxies = new MonitorPartProxies();
        private readonly MonitorCraftLines _craftLines = new MonitorCraftLines();
        private readonly MonitorBlueprintEffect _blueprintEffect = new MonitorBlueprintEffect();
        private readonly MonitorUnlitMaterials _unlitMaterials = new MonitorUnlitMaterials();
        private readonly List<Part> _editorParts = new List<Part>();
        private Texture2D _backgroundTexture;
        private Texture2D _backgroundSourceTexture;
        private RenderTexture _backgroundImageTarget;
        private string _loadedBackgroundImagePath;
        /// <summary>
        /// The last path that failed to load. EnsureBackgroundImage returns false for it without
        /// touching the disk again until the path changes or ReloadBackgroundImage clears it.
        /// </summary>
        private string _failedBackgroundImagePath;
        /// <summary>
        /// _backgroundImageRevision counts successful loads and _drawnImageRevision records which
        /// load was last blitted into _backgroundImageTarget. A mismatch forces a re-blit even when
        /// the target size is unchanged.
        /// </summary>
        private int _backgroundImageRevision;
        private int _drawnImageRevision;
        /// <summary>
        /// Key for the cached _backgroundTexture. It is rebuilt only when the size, blueprint flag,
        /// crop, preview size or tint differs from these values.
        /// </summary>
        private int _checkerWidth, _checkerHeight;
        private bool _backgroundBlueprint;
        private float _backgroundCrop, _backgroundPreviewWidth, _backgroundPreviewHeight;
        private float _distance = 10f, _span = 10f;
        private bool _frameReady;
        private float _nextAnnotationWarning;
        private float _nextLineWarning;
        private ShipConstruct _sourceShip;
        private Bounds _bounds, _craftBounds, _referenceBounds, _clipBounds;
        private bool _hasClipBounds, _hasBounds, _hasCraftBounds, _hasReferenceBounds;
        private Vector3 _craftCenterOfMass;
        private bool _hasCenterOfMass;
        /// <summary>
        /// Explosion amount, mode and union bounds at the last fit. UpdateFraming compares the
        /// current values against them to decide whether to refit.
        /// </summary>
        private float _framedExplosion;
        private MonitorExplosionMode _framedExplosionMode;
        private Bounds _framedBounds;
        private readonly List<Part> _explosionParts = new List<Part>();
        /// <summary>
        /// All zeros, which makes Unity fall back to the far clip plane for every layer.
        /// Perspective previews therefore show distant parts that a copied editor camera would have
        /// culled per layer.
        /// </summary>
        private static readonly float[] NoLayerCullDistances = new float[32];
        public bool HasCraft { get; private set; }
        public bool HasReference { get; private set; }
        public bool HasGeometry => HasCraft || HasReference;
        public Texture Left => _left;
        public Texture Right => _right;
        public Camera AnnotationCamera => _camera;
        public bool HasFrame => _frameReady && _camera != null && _left != null;
        public Vector3 ReferenceCenter => Center;
        public float Radius = 1f;
        public Vector3 Center;
        public bool CenterOfMass;
        public bool Transparent;
        public bool Blueprint;
        public bool ImageBackground;
        public string BackgroundImagePath;
        private Color _backgroundTint;
        public bool ShowDetached;
        public bool CraftLines;
        public bool LineDetails;
        public bool CraftUnlit;
        public bool ReferenceUnlit;
        public float Zoom = 1f, Fov = 45f;
        public Quaternion Rotation = Quaternion.identity;
        public bool Orthographic = true;
        public bool FitRequested = true;
        public Color Background = new Color(0.07f, 0.08f, 0.10f, 1f);
        public Color BlueprintColor = new Color32(49, 115, 183, 255);
        public bool TextureDetails = true;
        public Color LineColor = Color.white;
        public float Explosion;
        public MonitorExplosionMode ExplosionMode;
        public MonitorMode Mode = MonitorMode.Overlay;
        public Font Font;
        public int FontSize = 16;
        public bool ParallelLabels;
        public Action<MonitorRenderer, MonitorMode> BuildAnnotations;
        /// <summary>
        /// Annotation-sized preview dimensions, at least 32 each. They are kept separately from the
        /// render target size and feed line widths, label sizes and background pattern scale.
        /// </summary>
        private float _previewWidth = 1f, _previewHeight = 1f;

        public void Render(ShipConstruct ship, IReadOnlyList<ReferenceModel> references,
            KspReferenceModelRuntime runtime, Camera editorCamera, bool followEditor,
            int width, int height)
        {
            // A different ship object means every surface, proxy, bound and target belongs to the
            // old one, so everything is reset and FitRequested is set again.
            if (!ReferenceEquals(ship, _sourceShip))
            {
                ResetScene();
                _sourceShip = ship;
            }
            // The camera must exist before Collect, because Draw uses the command buffers that
            // EnsureCamera attaches to it.
            EnsureCamera();
            _unlitMaterials.Begin();
            // The unlit shader is active only when some surface can use it. Craft surfaces are
            // unlit only without ink lines, and DisplaySurface applies the same test per surface.
            _unlitMaterials.Shader = (CraftUnlit && !CraftLines) || ReferenceUnlit
                ? _blueprintEffect.UnlitShader : null;
            Collect(ship, references, runtime);
            _unlitMaterials.End();
            // CopyFrom takes over the editor camera's settings, including its command buffers'
            // absence and its enabled state, so the lines below reassert everything this preview
            // depends on.
            if (editorCamera != null) { _camera.CopyFrom(editorCamera); _camera.enabled = false; }
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.allowHDR = false; _camera.allowMSAA = true;
            _camera.useOcclusionCulling = false; _camera.rect = new Rect(0, 0, 1, 1);
            if (!Orthographic) { _camera.layerCullDistances = NoLayerCullDistances; _camera.layerCullSpherical = false; }
            // Resetting the matrices after CopyFrom drops any custom view, projection or culling
            // matrix copied from the editor camera, so position, rotation and projection settings
            // take effect.
            _camera.ResetWorldToCameraMatrix(); _camera.ResetProjectionMatrix();
            _camera.ResetCullingMatrix();
            // A shared scene can replace its renderers while this tab remains selected.
            _sceneRenderers = null;
            // Falls back when a side is missing: Reference or Compare without references becomes
            // Craft. Craft or Compare without craft becomes Reference, but only if references
            // exist. With neither, Mode is left as it is.
            if (!HasReference && (Mode == MonitorMode.Reference || Mode == MonitorMode.Compare)) Mode = MonitorMode.Craft;
            if (!HasCraft && (Mode == MonitorMode.Craft || Mode == MonitorMode.Compare) && HasReference) Mode = MonitorMode.Reference;

            // The annotation size keeps the caller's size with a floor of 32. For example, 20x600
            // becomes 32x600 here, while width and height below become whatever
            // MonitorView.PreviewSize returns for the render target.
            int annotationWidth = Math.Max(32, width);
            int annotationHeight = Math.Max(32, height);
            var previewSize = MonitorView.PreviewSize(width, height);
            width = (int)previewSize.X;
            height = (int)previewSize.Y;
            // Following the editor only replaces Rotation. Center and Zoom stay under this class's
            // control, and UpdateFraming below uses the new rotation.
            if (followEditor && editorCamera != null) Rotation = editorCamera.transform.rotation;
            // Framing needs the bounds that Collect produced in this same call, so it must come
            // after Collect and before Draw.
            UpdateFraming(width, height);
            EnsureTarget(ref _left, width, height);
            if (Mode == MonitorMode.Compare) EnsureTarget(ref _right, width, height);
            else ReleaseTarget(ref _right);
            _previewWidth = annotationWidth;
            _previewHeight = annotationHeight;
            // Compare draws craft on the left and reference on the right; every other mode draws a
            // single image and releases the right target above.
            Draw(_left, Mode == MonitorMode.Compare ? MonitorMode.Craft : Mode, Background, Transparent);
            if (Mode == MonitorMode.Compare) Draw(_right, MonitorMode.Reference, Background, Transparent);
            _frameReady = true;
            _previewRevision++;
        }

        internal Texture OutputGuide(bool right, Rect frame, Vector2 thickness)
        {
            var source = right ? _right : _left;
            var previous = right ? _rightGuide : _leftGuide;
            if (source == null) return null;
            // The guide is regenerated when a new frame was rendered, the frame rectangle or
            // thickness changed, or the cached texture was lost. Otherwise the same RenderTexture
            // is returned each call.
            if (previous.Revision != _previewRevision || previous.Frame != frame ||
                previous.Thickness != thickness || previous.Target == null || !previous.Target.IsCreated())
            {
                // On failure the revision is not recorded, so the next call tries again instead of
                // caching a missing guide.
                if (!_blueprintEffect.PreviewGuide(source, ref previous.Target, frame, thickness)) return null;
                previous.Revision = _previewRevision; previous.Frame = frame; previous.Thickness = thickness;
            }
            return previous.Target;
        }

        public bool MatchesPreview(int width, int height)
        {
            // Compares with the same 32-pixel floor that Render applied, so a caller passing
            // 20x600 matches a frame rendered for 32x600.
            return _frameReady && _previewWidth == Math.Max(32, width) && _previewHeight == Math.Max(32, height);
        }

        private void UpdateFraming(int width, int height)
        {
            // Without any bounds nothing is refitted, and FitRequested stays set until geometry
            // appears.
            if (!_hasBounds) return;
            float aspect = (float)width / height;
            // A full refit happens on request, when the explosion amount changes, or when the
            // explosion mode changes while exploded. A full refit recenters and resets Zoom to 1.
            bool explosionFrame = FitRequested || Explosion != _framedExplosion ||
                (Explosion > 0 && ExplosionMode != _framedExplosionMode);
            // While exploded, a change in union bounds only refits radius, span and distance
            // around the current Center, keeping the user's zoom and pan. Reference mode is
            // excluded because explosion moves only craft parts.
            bool inflationFrame = Explosion > 0 && Mode != MonitorMode.Reference && _bounds != _framedBounds;
            if (explosionFrame || inflationFrame)
            {
                if (explosionFrame)
                {
                    // In Compare the center comes from the craft alone, while the fit below still
                    // uses the union so both previews share one frame.
                    var anchor = Mode == MonitorMode.Compare && _hasCraftBounds
                        ? _craftBounds : _bounds;
                    Center = anchor.center;
                    // The center of mass replaces the bounds center only if it was computed as
                    // finite numbers and craft geometry is part of the view.
                    if (CenterOfMass && _hasCenterOfMass && _hasCraftBounds && Mode != MonitorMode.Reference)
                        Center = _craftCenterOfMass;
                    Zoom = 1;
                }
                var frame = MonitorView.Frame(Center, _bounds, Rotation, aspect, Fov);
                Radius = frame.Radius; _span = frame.Span; _distance = frame.Distance;
                _framedExplosion = Explosion; _framedExplosionMode = ExplosionMode; _framedBounds = _bounds;
                FitRequested = false;
            }
        }
        /// <summary>
        /// Width of the view at Center. Orthographic: span times Zoom. Perspective: 2 times
        /// distance times Zoom times tan(Fov/2); for example, distance 10, Zoom 1 and Fov 45 give 2
        /// x 10 x 0.414, about 8.28.
        /// </summary>
        public float VisibleSpan => Orthographic
            ? _span * Zoom
            : 2f * _distance * Zoom * Mathf.Tan(Fov * Mathf.Deg2Rad * 0.5f);
        public float ReferenceVisibleSpan => VisibleSpan;

        public void Pan(Vector3 start, Quaternion rotation, Vector2 delta, float height)
        {
            // The drag is normalised by the viewport height and scaled by VisibleSpan, so the
            // point under the cursor follows it. For example, a 10-pixel drag in a 100-pixel-high
            // view with span 8 moves Center 0.8 units along camera-space x, opposite to the drag
            // direction.
            var cameraSpace = new Vector3(-delta.x, delta.y, 0)
                / Math.Max(1, height);
            Center = start + rotation * cameraSpace * VisibleSpan;
        }

        public void SetProjection(bool orthographic)
        {
            if (Orthographic == orthographic) return;
            // The span is read before Orthographic changes, so the new Zoom reproduces the same
            // visible width under the other projection.
            float span = VisibleSpan;
            Orthographic = orthographic;
            // For example, leaving perspective with a visible span of 8 and _span 16 sets Zoom to
            // 0.5, subject to MonitorView.ClampZoom. The 0.0001 floor avoids division by zero when
            // the fitted size is zero.
            float fitted = orthographic ? _span : 2f * _distance * Mathf.Tan(Fov * Mathf.Deg2Rad * 0.5f);
            Zoom = MonitorView.ClampZoom(span / Math.Max(0.0001f, fitted));
        }

        public void SetFieldOfView(float fov)
        {
            if (float.IsNaN(fov) || float.IsInfinity(fov)) return;
            // NaN and infinity are ignored; other values are clamped to 10 through 120 degrees.
            fov = Math.Max(10, Math.Min(120, fov));
            if (fov == Fov) return;
            // Widening the lens moves the camera closer, preserving its visible span.
            float ratio = (float)(Math.Tan(Fov * Math.PI / 360)
                / Math.Tan(fov * Math.PI / 360));
            // For example, going from 45 to 90 degrees gives ratio tan(22.5)/tan(45), about 0.414,
            // so distance 10 becomes about 4.14. The span 2 x 4.14 x tan(45) stays about 8.28.
            _distance *= ratio;
            Fov = fov;
        }

        private void EnsureCamera()
        {
            if (_camera != null) return;
            // Hidden and not saved with the scene; UnityReflectionFacade.OwnSceneObject is given
            // SceneOwner so the object is associated with that owner.
            _cameraObject = new GameObject("Stencil monitor")
            { hideFlags = HideFlags.HideAndDontSave };
            UnityReflectionFacade.OwnSceneObject(_cameraObject, SceneOwner);
            _camera = _cameraObject.AddComponent<Camera>();
            // The camera stays disabled so it renders only through explicit Render calls. A
            // culling mask of 0 draws nothing until Draw sets the layers of the surfaces it keeps.
            _camera.enabled = false; _camera.cullingMask = 0;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.allowHDR = false; _camera.allowMSAA = true; _camera.useOcclusionCulling = false;
            _commands = new CommandBuffer { name = "Stencil monitor objects" };
            // Geometry and inked lines stay ahead of every annotation layer.
            _camera.AddCommandBuffer(CameraEvent.BeforeForwardOpaque, _commands);
            _annotationCommands = new CommandBuffer { name = "Stencil monitor dimensions" };
            // Annotations run after everything else. Draw detaches and reattaches this buffer so
            // annotations land on the final image when a second pass is needed.
            _camera.AddCommandBuffer(CameraEvent.AfterEverything, _annotationCommands);
            _blueprintCommands = new CommandBuffer { name = "Stencil monitor blueprint" };
            // Blueprint commands sit after transparent geometry, between the object buffer and the
            // annotation buffer.
            _camera.AddCommandBuffer(CameraEvent.AfterForwardAlpha, _blueprintCommands);
        }
        /// <summary>
        /// Rebuilds the surface list from scratch each frame: it recycles old surfaces, gathers
        /// editor parts and detached parts, adds craft, detached and reference renderers, and
        /// applies explosion offsets. It then displays each surface, which computes the bounds used
        /// by framing.
        /// </summary>
        private void Collect(ShipConstruct ship, IReadOnlyList<ReferenceModel> references, KspReferenceModelRuntime runtime)
        {
            _partProxies.SceneOwner = SceneOwner;
            // All bounds and presence flags are cleared here, so HasCraft and HasReference reflect
            // only what this call adds.
            RecycleSurfaces(); _seen.Clear(); _partBounds.Clear(); _hasBounds = _hasCraftBounds = _hasReferenceBounds = HasCraft = HasReference = false; _hasClipBounds = false;
            var editor = EditorLogic.fetch;
            var selected = editor != null ? EditorLogic.SelectedPart : null;
            _editorParts.Clear();
            // Only parts the editor has started and that are active are kept. A part that is its
            // own partInfo.partPrefab is excluded so prefab objects are not mistaken for placed
            // parts.
            if (editor != null && Part.allParts != null)
                foreach (var p in Part.allParts)
                    if (p != null && p.editorStarted && p.gameObject.activeInHierarchy &&
                        (p.partInfo == null || p.partInfo.partPrefab != p)) _editorParts.Add(p);
            // The "st_place" test tells the detached-part collector whether the editor is in that
            // state.
            _detached.Collect(selected != null ? selected : null,
                editor != null && editor.currentStateName == "st_place",
                ship != null ? ship.parts : null, editor != null ? EditorLogic.RootPart : null,
                _editorParts);
            // The center of mass is recomputed only on the same refit conditions that
            // UpdateFraming uses, so between refits the earlier value is reused.
            if (FitRequested || Explosion != _framedExplosion ||
                (Explosion > 0 && ExplosionMode != _framedExplosionMode))
            {
                _hasCenterOfMass = false;
                // Only the first part with no parent is used as the root for findCenterOfMass. A
                // result with any NaN or infinite component leaves _hasCenterOfMass false.
                if (CenterOfMass && ship != null)
                    foreach (var rootPart in ship.parts)
                        if (rootPart != null && rootPart.parent == null)
                        {
                            _craftCenterOfMass = EditorMarker_CoM.findCenterOfMass(rootPart);
                            var com = _craftCenterOfMass;
                            _hasCenterOfMass = !float.IsNaN(com.x) && !float.IsInfinity(com.x) &&
                                !float.IsNaN(com.y) && !float.IsInfinity(com.y) &&
                                !float.IsNaN(com.z) && !float.IsInfinity(com.z);
                            break;
                        }
            }
            // Proxy work is bracketed by Begin and End. The finally block runs End and clears the
            // shared renderer buffer even when adding a part or reference throws.
            _partProxies.Begin();
            try
            {
            // Parts counted as detached are skipped here and added separately, flagged as
            // detached, only when ShowDetached is set.
            if (ship != null) foreach (var part in ship.parts)
                if (part != null && !_detached.Parts.Contains(part)) AddPart(part, false);
            if (ShowDetached) foreach (var part in _detached.Parts)
                if (part != null) AddPart(part, true);
            // A model without a runtime visual is skipped. Each renderer that yields a visible
            // surface marks HasReference.
            if (references != null && runtime != null)
                foreach (var model in references)
                {
                    var visual = runtime.GetReferenceVisual(model.Id);
                    if (visual == null) continue;
                    visual.GetComponentsInChildren(true, _rendererBuffer);
                    foreach (var renderer in _rendererBuffer)
                        if (AddRenderer(renderer, true)) HasReference = true;
                }
            // The explosion list repeats the same craft-then-detached selection as above. The plan
            // receives part bounds through ExplosionBounds, and each resulting displacement is
            // handed to the proxies by part transform.
            if (Explosion > 0 && ship != null && ship.parts.Count > 0)
            {
                _explosionParts.Clear();
                foreach (var part in ship.parts)
                    if (part != null && !_detached.Parts.Contains(part)) _explosionParts.Add(part);
                if (ShowDetached) foreach (var part in _detached.Parts)
                    if (part != null) _explosionParts.Add(part);
                foreach (var displacement in _explosionPlan.Update(_explosionParts,
                    ExplosionBounds, Explosion, ExplosionMode))
                    _partProxies.Offset(displacement.Key.transform, displacement.Value);
            }
            else
            {
                // Clearing the plan when not exploded means the next explosion starts from a fresh
                // plan.
                _explosionPlan.Clear();
                _explosionParts.Clear();
            }
            // Surfaces are displayed only after the explosion offsets are handed to the proxies,
            // so DisplaySurface measures bounds from the proxies rather than the resting
            // renderers.
            foreach (var surface in _surfaces)
                DisplaySurface(surface);
            }
            finally { _rendererBuffer.Clear(); _partProxies.End(); }
        }
        /// <summary>
        /// Parts with no visible surface were never added to _partBounds and get a zero-size box at
        /// their transform position.
        /// </summary>
        private Bounds ExplosionBounds(Part part)
        {
            Bounds bounds;
            if (_partBounds.TryGetValue(part, out bounds)) return bounds;
            return new Bounds(part.transform.position, Vector3.zero);
        }

        private void RecycleSurfaces()
        {
            // Each surface drops its renderer and material references before going back to the
            // pool, so pooled surfaces do not keep scene objects reachable.
            foreach (var surface in _surfaces)
            {
                surface.Renderer = null;
                // List.Clear preserves capacity; few surfaces per part make this sufficient
                // without keeping a long-lived dictionary alive between renders.
                surface.Materials.Clear();
                _surfacePool.Push(surface);
            }
            _surfaces.Clear();
        }

        /// <summary>
        /// Uses the part's "model" child when it exists, otherwise the whole part transform.
        /// </summary>
        private void AddPart(Part part, bool detached)
        {
            var model = part.transform.Find("model");
            (model != null ? model : part.transform).GetComponentsInChildren(true, _rendererBuffer);
            // The GetComponentInParent test keeps only renderers whose nearest Part ancestor is
            // this part, so renderers of child parts nested under it are left to their own AddPart
            // call.
            foreach (var renderer in _rendererBuffer)
                if (renderer.GetComponentInParent<Part>() == part && AddRenderer(renderer, false, detached, part))
                    HasCraft = true;
        }

        /// <summary>
        /// Returns true only for a new surface whose materials pass MonitorMaterials.HasSurface.
        /// Invisible surfaces are still kept, because they count toward clip bounds and proxies.
        /// </summary>
        private bool AddRenderer(Renderer renderer, bool reference,
            bool detached = false, Part part = null)
        {
            // Only mesh and skinned mesh renderers are accepted. Disabled, inactive or
            // force-hidden renderers are rejected, and _seen.Add fails for a duplicate. A
            // duplicate is rejected after the earlier checks pass, so it never enters the list
            // twice.
            if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) return false;
            if (!renderer.enabled || !renderer.gameObject.activeInHierarchy ||
                renderer.forceRenderingOff || !_seen.Add(renderer)) return false;
            var filter = renderer.GetComponent<MeshFilter>();
            var skinned = renderer as SkinnedMeshRenderer;
            // A skinned renderer has no MeshFilter, so its shared mesh is used instead. Meshes
            // with no vertices or sub-meshes give no surface.
            Mesh mesh = filter != null ? filter.sharedMesh : skinned != null ? skinned.sharedMesh : null;
            if (mesh == null || mesh.vertexCount == 0 || mesh.subMeshCount == 0) return false;
            // Surfaces come from the pool when possible. A renderer with no materials puts the
            // popped surface straight back.
            var surface = _surfacePool.Count > 0 ? _surfacePool.Pop() : new Surface();
            renderer.GetSharedMaterials(surface.Materials);
            if (surface.Materials.Count == 0) { _surfacePool.Push(surface); return false; }
            surface.Renderer = renderer; surface.Reference = reference;
            surface.Detached = detached;
            surface.Visible = MonitorMaterials.HasSurface(surface.Materials);
            surface.Bounds = renderer.bounds;
            _surfaces.Add(surface);
            // Per-part bounds are gathered only while exploded and only from visible surfaces.
            // They are merged with Encapsulate, so a part with three meshes gets one box around
            // all three.
            if (Explosion > 0 && part != null && surface.Visible)
            {
                Bounds accumulated;
                if (_partBounds.TryGetValue(part, out accumulated))
                {
                    accumulated.Encapsulate(surface.Bounds);
                    _partBounds[part] = accumulated;
                }
                else _partBounds.Add(part, surface.Bounds);
            }
            return surface.Visible;
        }

        /// <summary>
        /// Chooses what actually renders for a surface, either the source renderer or a proxy copy,
        /// and folds its bounds into clip bounds and, if visible, into the framing bounds.
        /// </summary>
        private void DisplaySurface(Surface surface)
        {
            var source = surface.Renderer;
            bool reference = surface.Reference;
            // Reference surfaces follow ReferenceUnlit. Craft surfaces follow CraftUnlit only
            // without ink lines. Nothing is unlit when no unlit shader was set for this frame.
            bool unlit = surface.Visible && _unlitMaterials.Shader != null &&
                (reference ? ReferenceUnlit : CraftUnlit && !CraftLines);
            // A proxy copy is needed for detached parts, for any craft surface while exploded, and
            // for unlit display. Only the unlit case passes a material mapper; otherwise the copy
            // keeps the source materials.
            Renderer display = surface.Detached || (!reference && Explosion > 0) || unlit
                ? _partProxies.Copy(source, surface.Detached,
                    unlit ? (Func<Material, Material>)_unlitMaterials.Map : null, surface.Materials)
                : source;
            surface.Renderer = display;
            // The proxy's mapped materials replace the source list, so later material checks in
            // Draw see the unlit materials.
            if (unlit) display.GetSharedMaterials(surface.Materials);
            Bounds bounds = surface.Bounds;
            // Bounds are shifted by how far the proxy sits from its source, for example by an
            // explosion offset.
            if (display != source)
            {
                // A proxy mesh can retain its source's computed bounds. A freshly sampled
                // skinned mesh has near-zero bounds, while a tether line has them only as
                // its points are added; encapsulate either case instead of deserting it.
                bounds.center += display.transform.position - source.transform.position;
                Bounds displayBounds = display.bounds;
                if (displayBounds.size.sqrMagnitude > 0) bounds.Encapsulate(displayBounds);
            }
            // Clip bounds include invisible surfaces as well, but only from the side the current
            // Mode shows.
            bool includedInClip = reference
                ? Mode != MonitorMode.Craft
                : Mode != MonitorMode.Reference;
            if (includedInClip)
            {
                if (!_hasClipBounds) { _clipBounds = bounds; _hasClipBounds = true; }
                else _clipBounds.Encapsulate(bounds);
            }
            // Only visible surfaces affect the craft, reference and union bounds that framing
            // relies on.
            if (surface.Visible) IncludeBounds(bounds, reference);
        }

        /// <summary>
        /// Craft and reference bounds always accumulate. The union _bounds skips references in
        /// Craft mode and craft in Reference mode, so a single-side fit ignores the hidden side.
        /// </summary>
        private void IncludeBounds(Bounds bounds, bool reference)
        {
            if (reference)
            {
                if (!_hasReferenceBounds) { _referenceBounds = bounds; _hasReferenceBounds = true; }
                else _referenceBounds.Encapsulate(bounds);
            }
            else
            {
                if (!_hasCraftBounds) { _craftBounds = bounds; _hasCraftBounds = true; }
                else _craftBounds.Encapsulate(bounds);
            }
            // Compare and Overlay fall through here, so both sides enter the union.
            if (reference ? Mode == MonitorMode.Craft : Mode == MonitorMode.Reference) return;
            if (!_hasBounds) { _bounds = bounds; _hasBounds = true; }
            else _bounds.Encapsulate(bounds);
        }

        /// <summary>
        /// Renders one preview into target for one side or the overlay. checker selects a fixed
        /// grey clear and a pattern background, cropScaleY scales the vertical extent for exports,
        /// and allowImageEffect is turned off when Draw calls itself again.
        /// </summary>
        private void Draw(RenderTexture target, MonitorMode mode, Color background, bool checker,
            float cropScaleY = 1f, bool allowImageEffect = true, bool export = false)
        {
            _camera.targetTexture = target;
            // A checker draw always clears to mid grey, so the passed background colour is used
            // only without it.
            _camera.backgroundColor = checker ? new Color(0.55f, 0.55f, 0.55f, 1f) : background;
            // MSAA follows the target, because EnsureTarget may have fallen back to fewer samples.
            _camera.allowMSAA = target.antiAliasing > 1;
            _camera.orthographic = Orthographic;
            _camera.aspect = (float)target.width / target.height;
            if (!Orthographic) _camera.transparencySortMode = TransparencySortMode.Perspective;
            // A comparison fits the union of both objects so the two previews correspond exactly.
            var displayCenter = Center;
            float displaySpan = _span, displayDistance = _distance, displayRadius = Radius;
            // Compare uses the union for both halves. Otherwise the side's own bounds are used
            // when present, and the union is the fallback.
            var displayBounds = Mode == MonitorMode.Compare
                ? _bounds
                : mode == MonitorMode.Craft && _hasCraftBounds
                    ? _craftBounds
                    : mode == MonitorMode.Reference && _hasReferenceBounds
                        ? _referenceBounds
                        : _bounds;
            // Orthographic half-height: for example, span 10, Zoom 2 and crop 1 give 10.
            _camera.orthographicSize = displaySpan * Zoom * cropScaleY * 0.5f;
            float distance = MonitorView.CameraDistance(Orthographic, displayDistance, Zoom,
                displayCenter, displayBounds, Rotation);
            // In perspective, annotations and the field of view are scaled by how far the computed
            // camera distance differs from the fitted distance times the clamped zoom.
            // Orthographic uses a scale of 1.
            float annotationScale = Orthographic ? 1f
                : displayDistance * MonitorView.ClampZoom(Zoom) / distance;
            _camera.fieldOfView = MonitorView.ExportFov(Fov, cropScaleY * annotationScale);
            // Perspective views clip against the wider clip bounds when available, which also
            // contain invisible surfaces. Orthographic views clip against the display bounds.
            var clipBounds = !Orthographic && _hasClipBounds ? _clipBounds : displayBounds;
            var clipping = MonitorView.CameraClipping(Orthographic, displayRadius, distance,
                displayCenter, clipBounds, Rotation);
            _camera.nearClipPlane = clipping.X; _camera.farClipPlane = clipping.Y;
            _camera.transform.SetPositionAndRotation(
                displayCenter - Rotation * Vector3.forward * distance, Rotation);
            _commands.Clear();
            _annotationCommands.Clear();
            _blueprintCommands.Clear();
            _visible.Clear();
            _referenceVisible.Clear();
            _commandVisible.Clear();
            // The image background is tried only without checker. A failed load falls back to the
            // plain, blueprint or checker paths below.
            bool customImage = !checker && ImageBackground && EnsureBackgroundImage();
            if (checker || Blueprint || customImage) DrawBackground(target, !checker && Blueprint, customImage, cropScaleY);
            int cullingMask = 0;
            // Ink lines draw only over craft geometry, so a reference-only draw never uses them.
            bool inkLines = CraftLines && mode != MonitorMode.Reference;
            // The blueprint effect is asked to clear with the background when a checker, blueprint
            // or image backdrop is drawn and the preview is not transparent.
            bool blueprintClear = checker || ((Blueprint || customImage) && !Transparent);
            // The effect runs only with ink lines, texture details and no earlier failed coverage
            // check, and only if its Begin accepts the target. The clear colour is the background
            // when transparent, the blueprint tint when Blueprint is set, and the background
            // otherwise.
            bool blueprintEffect = inkLines && TextureDetails &&
                allowImageEffect && _blueprintEffect.Begin(target,
                    Transparent ? background : Blueprint ? BlueprintColor : background,
                    LineColor, blueprintClear);
            if (inkLines)
            {
                _craftLines.Details = LineDetails;
                _craftLines.Begin(_camera, MonitorView.LineWidth(target.height, _previewHeight, export));
            }
            foreach (var surface in _surfaces)
            {
                // A surface is skipped when it belongs to the side this draw leaves out: reference
                // surfaces in Craft draws, craft surfaces in Reference draws.
                if (surface.Reference ? mode == MonitorMode.Craft : mode == MonitorMode.Reference) continue;
                if (surface.Renderer == null) continue;
                // With ink lines, craft surfaces whose materials MonitorMaterials.EffectOnly
                // reports are left out of every pass.
                bool effectOnly = inkLines && !surface.Reference &&
                    MonitorMaterials.EffectOnly(surface.Materials);
                if (effectOnly) continue;
                // With the blueprint effect active, reference surfaces are held back for the
                // second camera pass instead of the first.
                if (blueprintEffect && surface.Reference)
                { _referenceVisible.Add(surface.Renderer); continue; }
                if (blueprintEffect) _blueprintEffect.Add(surface.Renderer, surface.Materials);
                // If _craftLines.Surface accepts the surface, the renderer is not added to the
                // camera's visible set. Its proxy is still shown when the blueprint effect is
                // active. If the call throws, the surface falls through and renders normally.
                if (inkLines && !surface.Reference)
                {
                    try
                    {
                        if (_craftLines.Surface(surface.Renderer, _commands,
                            LineColor, surface.Materials))
                        { if (blueprintEffect) _commandVisible.Add(surface.Renderer); continue; }
                    }
                    catch (Exception ex)
                    {
                        // Warnings are throttled to one per five seconds of real time, because
                        // this runs every frame.
                        if (Time.realtimeSinceStartup >= _nextLineWarning)
                        { _nextLineWarning = Time.realtimeSinceStartup + 5;
                            DebugLog.WriteWarning(
                            "Monitor line surface retained its original rendering. " +
                            ex); }
                    }
                }
                _visible.Add(surface.Renderer);
                _commandVisible.Add(surface.Renderer);
                // Each kept renderer adds its layer bit; for example, layer 8 sets bit 256. The
                // camera renders only layers that hold a kept surface.
                cullingMask |= 1 << surface.Renderer.gameObject.layer;
            }
            _camera.cullingMask = cullingMask;
            // The effect composites over nothing when not clearing, over the checker or blueprint
            // texture, or over the image target.
            if (blueprintEffect)
                _blueprintEffect.Record(_blueprintCommands, target,
                    !blueprintClear ? null : !customImage ? _backgroundTexture : _backgroundImageTarget);
            // Line commands go into the annotation buffer, so they run after everything else.
            if (inkLines) { _craftLines.Submit(_annotationCommands); _craftLines.End(); }
            try
            {
                int labelSize = MonitorView.AnnotationFontSize(FontSize, target.width, target.height);
                // Row size scales the font by the target height over the preview height. For
                // example, FontSize 16, target 2000 high, preview 500 and crop 1 give 64, with a
                // minimum of 10.
                int rowSize = Math.Max(10, (int)Math.Round(FontSize * target.height /
                    (_previewHeight * cropScaleY)));
                _annotations.ParallelLabels = ParallelLabels;
                _annotations.Begin(_camera, target.width, target.height, Font, labelSize, rowSize);
                if (BuildAnnotations != null) BuildAnnotations(this, mode);
                _annotations.Submit(_annotationCommands);
            }
            catch (Exception ex)
            { if (Time.realtimeSinceStartup >= _nextAnnotationWarning)
              { _nextAnnotationWarning = Time.realtimeSinceStartup + 5;
                    DebugLog.WriteWarning("Monitor annotation skipped. " + ex); } }
            // The active render texture and the camera's clear and depth modes are saved, because
            // the reference pass changes them and the finally block restores them.
            var previous = RenderTexture.active;
            var previousClear = _camera.clearFlags;
            var previousDepth = _camera.depthTextureMode;
            // A second pass is needed only if the blueprint effect is active and reference
            // surfaces were held back.
            bool needsReferenceCamera = blueprintEffect && _referenceVisible.Count > 0;
            bool annotationsAttached = true;
            try
            {
                _hidden.Clear();
                // Every other scene renderer is forced off for the render. The proxies in
                // _commandVisible are shown.
                if (_visible.Count > 0) HideSceneExcept(_visible);
                _partProxies.Show(_commandVisible);
                // With a second pass coming, annotations are detached from this pass so they are
                // drawn once, on top of the reference pass.
                if (needsReferenceCamera)
                { _camera.RemoveCommandBuffer(CameraEvent.AfterEverything,
                    _annotationCommands); annotationsAttached = false; }
                RenderCamera();

                if (needsReferenceCamera)
                {
                    // The reference pass re-hides the scene around the held-back references,
                    // rebuilds the culling mask from their layers, and renders over the first
                    // image without clearing. The craft command buffers are emptied because they
                    // were already drawn.
                    _partProxies.Hide(); HideSceneExcept(_referenceVisible);
                    _camera.cullingMask = 0;
                    foreach (var renderer in _referenceVisible)
                        if (renderer != null)
                        {
                            renderer.forceRenderingOff = false;
                            _camera.cullingMask |= 1 << renderer.gameObject.layer;
                        }
                    _partProxies.Show(_referenceVisible);
                    _commands.Clear();   // craft effect commands do not apply to this pass
                    _blueprintCommands.Clear();
                    // Clearing nothing keeps the first pass's pixels, so references overlay the
                    // processed craft image.
                    _camera.clearFlags = CameraClearFlags.Nothing;
                    _camera.depthTextureMode = DepthTextureMode.None;
                    _camera.AddCommandBuffer(CameraEvent.AfterEverything, _annotationCommands);
                    annotationsAttached = true;
                    RenderCamera();
                }
            }
            finally
            {
                // Reattaches the annotation buffer if an exception hit between detaching and the
                // second pass, so later frames still draw annotations.
                if (!annotationsAttached)
                    _camera.AddCommandBuffer(CameraEvent.AfterEverything, _annotationCommands);
                _camera.clearFlags = previousClear;
                _camera.depthTextureMode = previousDepth;
                _partProxies.Hide();
                // Only the renderers this draw switched off are switched back on. Renderers that
                // were already force-off were never added to _hidden.
                foreach (var renderer in _hidden)
                    if (renderer != null) renderer.forceRenderingOff = false;
                _hidden.Clear();
                RenderTexture.active = previous;
            }
            // If the effect's coverage check fails, the whole draw is repeated without the image
            // effect. allowImageEffect is false on that repeat, so it can recurse at most once.
            if (blueprintEffect && !_blueprintEffect.ValidateCoverage(_camera))
                Draw(target, mode, background, checker, cropScaleY, false, export);
        }

        /// <summary>
        /// Forces off every cached scene renderer outside the set and records it in _hidden. The
        /// array is fetched once per Render and reused for both passes and for export draws.
        /// </summary>
        private void HideSceneExcept(HashSet<Renderer> visible)
        {
            if (_sceneRenderers == null) _sceneRenderers = UnityEngine.Object.FindObjectsOfType<Renderer>();
            foreach (var renderer in _sceneRenderers)
                if (!visible.Contains(renderer) && renderer != null && !renderer.forceRenderingOff)
                { _hidden.Add(renderer); renderer.forceRenderingOff = true; }
        }

        /// <summary>
        /// Fog is switched off only around the Render call and restored afterwards, even if
        /// rendering throws.
        /// </summary>
        private void RenderCamera()
        {
            bool previousFog = RenderSettings.fog;
            try { RenderSettings.fog = false; _camera.Render(); }
            finally { RenderSettings.fog = previousFog; }
        }

        /// <summary>
        /// Clears per-ship state while keeping the camera and its command buffers, so the next
        /// Render rebuilds surfaces, bounds and targets from scratch and refits because
        /// FitRequested is set.
        /// </summary>
        internal void ResetScene()
        {
            if (_commands != null) _commands.Clear();
            if (_annotationCommands != null) _annotationCommands.Clear();
            if (_blueprintCommands != null) _blueprintCommands.Clear();
            _craftLines.Dispose();
            _partProxies.Dispose();
            _unlitMaterials.Dispose();
            _blueprintEffect.ResetScene();
            _annotations.Dispose();
            RecycleSurfaces();
            _surfacePool.Clear();
            _partBounds.Clear();
            _explosionPlan.Clear();
            _rendererBuffer.Clear();
            _seen.Clear(); _visible.Clear(); _referenceVisible.Clear();
            _commandVisible.Clear(); _hidden.Clear();
            _sceneRenderers = null;
            _editorParts.Clear();
            _explosionParts.Clear();
            // Calling Collect with all nulls empties the detached-part collector.
            _detached.Collect(null, false, null, null, null);
            _hasBounds = _hasCraftBounds = _hasReferenceBounds = HasCraft = HasReference = false;
            _hasClipBounds = false;
            _bounds = _craftBounds = _referenceBounds = _clipBounds = default;
            _frameReady = false;
            FitRequested = true;
            _sourceShip = null;
            if (_camera != null) _camera.targetTexture = null;
            ReleaseTarget(ref _left);
            ReleaseTarget(ref _right);
            ReleaseTarget(ref _leftGuide.Target);
            ReleaseTarget(ref _rightGuide.Target);
            // Guide revisions of -1 cannot equal the preview revision, which starts at 0 and only
            // increases, so the next OutputGuide call rebuilds the guide.
            _leftGuide.Revision = _rightGuide.Revision = -1;
            _hasCenterOfMass = _hasClipBounds = false;
            _framedBounds = default;
        }

        public void DimensionLine(Vector3 a, Vector3 b, Color color, bool ticks, string label, Vector3? awayFrom = null)
        { _annotations.Line(a, b, color, ticks, label, awayFrom); }
        /// <summary>
        /// Returns a viewport point from the preview camera. Without a frame it returns z = -1, the
        /// same negative depth WorldToViewportPoint gives for a point behind the camera.
        /// </summary>
        public Vector3 Project(Vector3 point)
        {
            // Editor labels refresh every frame, but most do not own a monitor frame.
            // With geometry but no rendered preview, don't cross into camera-matrix setup
            // in the main thread just to prove there is nothing to project.
            if (!HasFrame) return new Vector3(0, 0, -1);
            return ProjectReady(point);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Vector3 ProjectReady(Vector3 point) { return _camera.WorldToViewportPoint(point); }
        public void ReloadBackgroundImage()
        { _loadedBackgroundImagePath = null; _failedBackgroundImagePath = null; }
        /// <summary>
        /// Returns true when a source texture for the current path is loaded. Paths are compared
        /// ignoring case, so one spelled with different letter case reuses the loaded texture or
        /// the remembered failure.
        /// </summary>
        private bool EnsureBackgroundImage()
        {
            var path = BackgroundImagePath;
            if (string.IsNullOrWhiteSpace(path)) { ReleaseBackgroundSource(); return false; }
            // An empty or blank path releases any loaded image and reports no image.
            if (_backgroundSourceTexture != null &&
                string.Equals(_loadedBackgroundImagePath, path, StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(_failedBackgroundImagePath, path, StringComparison.OrdinalIgnoreCase))
                return false;
            ReleaseBackgroundSource();
            // A missing file is recorded as failed and logs one warning, instead of a warning on
            // every frame.
            if (!File.Exists(path))
            { _failedBackgroundImagePath = path;
              DebugLog.WriteWarning("Monitor background image not found: " + path); return false; }
            Texture2D texture = null;
            try
            {
                // Transparent pixels are flattened against the opaque background colour, so the
                // image reads the same whatever the preview's alpha handling.
                var opaque = (Color32)Background; opaque.a = 255;
                // Files TiffReferenceImage supports are decoded to pixels here. All others go
                // through ImageConversion.LoadImage, which resizes the 2x2 placeholder to the
                // image size.
                if (TiffReferenceImage.Supports(path))
                {
                    int width, height;
                    var pixels = TiffReferenceImage.Read(path, out width, out height);
                    MonitorBackgroundImage.FlattenAlpha(pixels, opaque);
                    texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
                    { hideFlags = HideFlags.HideAndDontSave,
                      filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                    texture.SetPixels32(pixels);
                    // Destroy the CPU-resident copy while keeping the uploaded texture.
                    texture.Apply(false, true);
                }
                else
                {
                    var bytes = File.ReadAllBytes(path);
                    texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    { hideFlags = HideFlags.HideAndDontSave,
                      filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                    if (!ImageConversion.LoadImage(texture, bytes, false))
                        throw new InvalidDataException("Unity rejected the image data.");
                    // RGB24 images have no alpha, so flattening is skipped. A failure while
                    // flattening keeps the image as loaded.
                    if (texture.format != TextureFormat.RGB24)
                        try
                        {
                            var pixels = texture.GetPixels32();
                            if (MonitorBackgroundImage.FlattenAlpha(pixels, opaque))
                                texture.SetPixels32(pixels);
                        }
                        catch (Exception) { }
                    // Apply with makeNoLongerReadable true drops the CPU copy, as the TIFF branch
                    // above does.
                    texture.Apply(false, true);
                }
                // A successful load clears the failed path and bumps the revision, so
                // DrawBackground blits the new image.
                _backgroundSourceTexture = texture; _loadedBackgroundImagePath = path;
                _failedBackgroundImagePath = null; _backgroundImageRevision++;
                return true;
            }
            catch (Exception ex)
            {
                if (texture != null) UnityEngine.Object.Destroy(texture);
                _failedBackgroundImagePath = path;
                DebugLog.WriteWarning("Monitor background image could not be loaded: " + path +
                    ". " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Destroys the loaded source and forgets its path. The failed path is kept, so a broken
        /// file is still not reloaded.
        /// </summary>
        private void ReleaseBackgroundSource()
        {
            if (_backgroundSourceTexture != null) UnityEngine.Object.Destroy(_backgroundSourceTexture);
            _backgroundSourceTexture = null; _loadedBackgroundImagePath = null;
        }

        /// <summary>
        /// Queues a full-screen blit of either the user image or a generated pattern texture into
        /// the object command buffer, which runs before opaque geometry, so the background lies
        /// under everything.
        /// </summary>
        private void DrawBackground(RenderTexture target, bool blueprint, bool image, float cropScaleY)
        {
            if (image && _backgroundSourceTexture != null)
            {
                // The image target is rebuilt when missing, lost or resized. The source is
                // re-blitted into it when the target was rebuilt or a new image was loaded.
                if (_backgroundImageTarget == null || !_backgroundImageTarget.IsCreated() ||
                    _backgroundImageTarget.width != target.width ||
                    _backgroundImageTarget.height != target.height ||
                    _drawnImageRevision != _backgroundImageRevision)
                {
                    if (_backgroundImageTarget == null || !_backgroundImageTarget.IsCreated() ||
                        _backgroundImageTarget.width != target.width ||
                        _backgroundImageTarget.height != target.height)
                    {
                        ReleaseTarget(ref _backgroundImageTarget);
                        _backgroundImageTarget = new RenderTexture(
                            target.width, target.height, 0, RenderTextureFormat.ARGB32)
                        { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear,
                            wrapMode = TextureWrapMode.Clamp };
                        if (!_backgroundImageTarget.Create()) { ReleaseTarget(ref _backgroundImageTarget); return; }
                    }
                    Vector2 scale, offset;
                    // CoverTransform supplies the scale and offset for the blit from the source
                    // and target sizes. The blit is done right away, and the previous active
                    // render texture is restored after it.
                    MonitorBackgroundImage.CoverTransform(_backgroundSourceTexture.width,
                        _backgroundSourceTexture.height, target.width, target.height, out scale, out offset);
                    var previous = RenderTexture.active;
                    try { Graphics.Blit(_backgroundSourceTexture, _backgroundImageTarget, scale, offset); }
                    finally { RenderTexture.active = previous; }
                    _drawnImageRevision = _backgroundImageRevision;
                }
                // The blit into the camera target is only recorded here and runs when the camera
                // renders.
                _commands.Blit(_backgroundImageTarget, BuiltinRenderTextureType.CameraTarget);
                return;
            }
            // The generated texture depends on the target size, blueprint flag, crop, preview size
            // and tint. Any change among them rebuilds it; otherwise the previous one is reused.
            if (_backgroundTexture == null || _checkerWidth != target.width ||
                _checkerHeight != target.height || _backgroundBlueprint != blueprint ||
                _backgroundCrop != cropScaleY || _backgroundPreviewWidth != _previewWidth ||
                _backgroundPreviewHeight != _previewHeight || _backgroundTint != BlueprintColor)
            {
                if (_backgroundTexture != null) UnityEngine.Object.Destroy(_backgroundTexture);
                _backgroundTexture = new Texture2D(target.width, target.height, TextureFormat.RGBA32, false)
                {
                    hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp
                };
                _backgroundTexture.SetPixels32(MonitorBackgroundImage.PixelsTinted(target.width, target.height,
                    blueprint, _previewWidth, _previewHeight, cropScaleY, BlueprintColor));
                _backgroundTexture.Apply(false, true);
                _checkerWidth = target.width; _checkerHeight = target.height;
                _backgroundBlueprint = blueprint; _backgroundCrop = cropScaleY;
                _backgroundPreviewWidth = _previewWidth; _backgroundPreviewHeight = _previewHeight;
                _backgroundTint = BlueprintColor;
            }
            _commands.Blit(_backgroundTexture, BuiltinRenderTextureType.CameraTarget);
        }

        /// <summary>
        /// Renders at the requested size and writes a PNG via MonitorScreenshot.Write, returning
        /// its result. Compare splits the width into two side-by-side halves, craft then reference.
        /// The camera's target and the active render texture are restored afterwards.
        /// </summary>
        public string Save(string directory, int width, int height, string shipName)
        {
            // Compare needs at least one pixel per half, so width must be at least rows.
            int rows = Mode == MonitorMode.Compare ? 2 : 1;
            int parsedWidth, parsedHeight;
            if (!MonitorView.Resolution(width.ToString(), height.ToString(), out parsedWidth, out parsedHeight) || width < rows)
                throw new ArgumentOutOfRangeException("width", "Invalid screenshot dimensions.");
            // Either side beyond SystemInfo.maxTextureSize is rejected before any texture is
            // created.
            if (width > SystemInfo.maxTextureSize || height > SystemInfo.maxTextureSize)
                throw new ArgumentOutOfRangeException("width",
                    "Screenshot exceeds this GPU's texture limit of " + SystemInfo.maxTextureSize + " pixels per side.");
            Directory.CreateDirectory(directory);
            RenderTexture display = null;
            Texture2D output = null;
            var previous = RenderTexture.active;
            var previousTarget = _camera.targetTexture;
            try
            {
                output = new Texture2D(width, height, TextureFormat.RGBA32, false);
                // For example, width 1001 in Compare gives row 0 at x 0, 500 wide, and row 1 at x
                // 500, 501 wide, with the last row taking the remainder.
                for (int row = 0; row < rows; row++)
                {
                    // The display target is reused between rows and only reallocated when a row's
                    // width differs.
                    int x = row * (width / rows);
                    int rowWidth = row == rows - 1 ? width - x : width / rows;
                    EnsureTarget(ref display, rowWidth, height);
                    var rowMode = rows == 1 ? Mode : row == 0 ? MonitorMode.Craft : MonitorMode.Reference;
                    // Each row is drawn through Read, which calls Draw with export sizing. For
                    // transparency, the first read is over black.
                    var pixels = Read(display, rowMode, Transparent ? Color.black : Background);
                    // The same row is drawn a second time over white, and RestoreAlpha and
                    // RestoreColor rebuild each pixel's alpha and colour from the black and white
                    // pair. Without transparency every alpha is forced to 255.
                    if (Transparent)
                    {
                        var onWhite = Read(display, rowMode, Color.white);
                        for (int i = 0; i < pixels.Length; i++)
                        {
                            Color black = pixels[i], white = onWhite[i];
                            float alpha = MonitorView.RestoreAlpha(black.r, black.g, black.b,
                                white.r, white.g, white.b);
                            pixels[i] = new Color(MonitorView.RestoreColor(black.r, alpha),
                                MonitorView.RestoreColor(black.g, alpha),
                                MonitorView.RestoreColor(black.b, alpha), alpha);
                        }
                    }
                    else for (int i = 0; i < pixels.Length; i++) pixels[i].a = 255;
                    output.SetPixels32(x, 0, rowWidth, height, pixels);
                }
                return MonitorScreenshot.Write(directory, shipName, DateTime.Now,
                    ImageConversion.EncodeToPNG(output));
            }
            finally
            {
                RenderTexture.active = previous; _camera.targetTexture = previousTarget;
                ReleaseTarget(ref display);
                if (output != null) UnityEngine.Object.Destroy(output);
            }
        }

        /// <summary>
        /// Draws into target and reads it back to CPU pixels. The temporary texture and any resolve
        /// target are released in the finally block, and the previous active render texture is
        /// restored.
        /// </summary>
        private Color32[] Read(RenderTexture target, MonitorMode mode, Color background)
        {
            Texture2D pixels = null;
            RenderTexture resolved = null;
            var previous = RenderTexture.active;
            try
            {
                // The export crop scale comes from the preview aspect and the target aspect, and
                // export is true so line widths use the export size.
                Draw(target, mode, background, false,
                    MonitorView.ExportScaleY(_previewWidth / _previewHeight,
                        (float)target.width / target.height), true, true);
                // A multisampled target is first blitted into a single-sample temporary, and
                // ReadPixels reads from that.
                if (target.antiAliasing > 1)
                {
                    resolved = RenderTexture.GetTemporary(target.width, target.height, 0,
                        RenderTextureFormat.ARGB32);
                    Graphics.Blit(target, resolved);
                    RenderTexture.active = resolved;
                }
                else RenderTexture.active = target;
                pixels = new Texture2D(target.width, target.height, TextureFormat.RGBA32, false);
                pixels.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0, false);
                return pixels.GetPixels32();
            }
            finally
            {
                RenderTexture.active = previous;
                if (resolved != null) RenderTexture.ReleaseTemporary(resolved);
                if (pixels != null) UnityEngine.Object.Destroy(pixels);
            }
        }

        /// <summary>
        /// Keeps a target of the right size. Otherwise it allocates with 24-bit depth, halving the
        /// antialiasing sample count after each failed Create. For example, 8 samples tries 8, 4, 2
        /// and 1, then throws.
        /// </summary>
        private static void EnsureTarget(ref RenderTexture target, int width, int height)
        {
            if (target != null && target.width == width && target.height == height) return;
            ReleaseTarget(ref target);
            for (int samples = MonitorView.AntialiasingSamples(width, height); samples >= 1; samples /= 2)
            {
                target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
                { hideFlags = HideFlags.HideAndDontSave, antiAliasing = samples };
                if (target.Create()) return;
                ReleaseTarget(ref target);
            }
            throw new InvalidOperationException("Monitor render target could not be allocated: " +
                width + "x" + height);
        }

        /// <summary>
        /// Releases GPU memory, destroys the object and nulls the caller's reference, so
        /// EnsureTarget and the IsCreated checks see it as absent.
        /// </summary>
        private static void ReleaseTarget(ref RenderTexture target)
        {
            if (target == null) return;
            target.Release();
            UnityEngine.Object.Destroy(target);
            target = null;
        }

        /// <summary>
        /// Detaches the command buffers from the camera before disposing them, destroys the camera
        /// object, and frees every target, texture, proxy and cache. Clearing _camera lets a later
        /// Render create a fresh camera.
        /// </summary>
        public void Dispose()
        {
            if (_camera != null)
            {
                _camera.targetTexture = null;
                if (_commands != null) _camera.RemoveCommandBuffer(CameraEvent.BeforeForwardOpaque, _commands);
                if (_annotationCommands != null) _camera.RemoveCommandBuffer(CameraEvent.AfterEverything, _annotationCommands);
                if (_blueprintCommands != null) _camera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, _blueprintCommands);
            }
            if (_commands != null) _commands.Dispose();
            _commands = null;
            if (_annotationCommands != null) _annotationCommands.Dispose();
            _annotationCommands = null;
            if (_blueprintCommands != null) _blueprintCommands.Dispose();
            _blueprintCommands = null;
            _sourceShip = null;
            _unlitMaterials.Dispose();
            _blueprintEffect.Dispose();
            if (_cameraObject != null) UnityEngine.Object.Destroy(_cameraObject);
            _cameraObject = null; _camera = null;
            ReleaseTarget(ref _left); ReleaseTarget(ref _right);
            _annotations.Dispose();
            ReleaseTarget(ref _leftGuide.Target); ReleaseTarget(ref _rightGuide.Target);
            _leftGuide.Revision = _rightGuide.Revision = -1;
            _partProxies.Dispose();
            _craftLines.Dispose();
            _explosionParts.Clear();
            _detached.Collect(null, false, null, null, null);
            _editorParts.Clear();
            if (_backgroundTexture != null) UnityEngine.Object.Destroy(_backgroundTexture);
            _backgroundTexture = null;
            ReleaseBackgroundSource();
            _failedBackgroundImagePath = null;
            ReleaseTarget(ref _backgroundImageTarget);
            _backgroundImageRevision = _drawnImageRevision = 0;
            _checkerWidth = _checkerHeight = 0;
            _frameReady = false;
            RecycleSurfaces();
            _surfacePool.Clear();
            _partBounds.Clear();
            _explosionPlan.Clear();
            _rendererBuffer.Clear();
            _seen.Clear(); _visible.Clear(); _referenceVisible.Clear();
            _commandVisible.Clear(); _sceneRenderers = null;
        }
        /// <summary>
        /// A reusable record of one collected renderer. Renderer starts as the source and is
        /// replaced by the displayed proxy, Materials holds its shared materials, Bounds its world
        /// bounds, and the flags its side, detached state and whether it counts as visible.
        /// </summary>
        private sealed class Surface
        {
            public Renderer Renderer;
            public readonly List<Material> Materials = new List<Material>();
            public Bounds Bounds;
            public bool Reference, Detached, Visible;
        }

        /// <summary>
        /// The cached guide texture for one preview side, with the frame, thickness and preview
        /// revision it was built from.
        /// </summary>
        private sealed class GuidePreview
        {
            internal RenderTexture Target;
            internal Rect Frame;
            internal Vector2 Thickness;
            /// <summary>
            /// Starts at -1 so the first OutputGuide call always builds a texture.
            /// </summary>
            internal int Revision = -1;
        }
    }
}
