/*
 * Builds a blueprint-style image of captured renderers on Direct3D 11. MonitorBlueprintEffect
 * lazily loads a shader from an embedded asset bundle and collects renderer submeshes each frame.
 * It draws them into a persistent depth-tested coverage texture and resolves that through ink and
 * edge passes onto the camera target. A frame runs Begin, then Add for each renderer, then Record,
 * and ValidateCoverage uses a small CPU readback to check that the coverage is not empty; a failed
 * check holds Begin off for a second. A running hash of renderer and material instance ids lets
 * mip generation and the readback be skipped while the captured set is unchanged, while
 * MonitorMaterials classifies materials by shader name, queue, keywords and colour mask, and
 * MonitorUnlitMaterials keeps per-frame cached copies of surface materials under a replacement
 * shader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Rend = UnityEngine.Rendering;

namespace Stencil
{
// The optional blueprint shader resolves a rendered craft silhouette into
// blueprint ink plus feature edges, then composites it over the captured
// picture. It is unavailable on hardware without Direct3D 11, where the
// geometric edge path remains in use.
internal sealed class MonitorBlueprintEffect : IDisposable
{
    /// <summary>
    /// Scratch list reused by Add(Renderer) so fetching shared materials does not allocate a list
    /// per renderer; it is emptied after each use.
    /// </summary>
    private readonly List<Material> _sharedMaterials = new List<Material>();
    /// <summary>
    /// Submesh draws gathered since the last Begin; Record sorts them in place and ValidateCoverage
    /// scans them for visible opaque geometry.
    /// </summary>
    private readonly List<Capture> _captures = new List<Capture>();
    /// <summary>
    /// Per-frame cache of each material's queue and classification, cleared in Begin so a changed
    /// material is reclassified next frame.
    /// </summary>
    private readonly Dictionary<Material, MaterialState> _materialStates = new Dictionary<Material, MaterialState>();
    private AssetBundle _bundle;
    private Shader _shader;
    private Material _composite, _guide;
    /// <summary>
    /// Mask copies keyed by source material; an entry whose source was not drawn in a frame is
    /// destroyed at the end of Record.
    /// </summary>
    private readonly Dictionary<Material, Material> _masks = new Dictionary<Material, Material>();
    /// <summary>
    /// Persistent coverage target sized to the last Begin target, with a 24-bit depth buffer and
    /// mips generated only by Record.
    /// </summary>
    private RenderTexture _coverage;
    private int Ink, Edges;
    /// <summary>
    /// _sceneHash starts at 17 and folds in instance ids from Add; _validatedHash holds the hash
    /// last confirmed non-empty, with 0 meaning not yet validated.
    /// </summary>
    private int _sceneHash = 17, _validatedHash;
    /// <summary>
    /// Source materials whose mask was refreshed since Begin; Record also uses it to decide which
    /// masks survive.
    /// </summary>
    private readonly HashSet<Material> _used = new HashSet<Material>();
    private readonly List<Material> _stale = new List<Material>();
    /// <summary>
    /// Stays set after a failed Prepare, so later calls return false without reloading until
    /// ResetScene clears it.
    /// </summary>
    private bool _attempted;
    /// <summary>
    /// _retryAt is the earliest time Begin will run again after a rejection; _nextWarning throttles
    /// the warning log.
    /// </summary>
    private float _retryAt, _nextWarning;
    private struct Capture { internal Renderer Renderer; internal Material Material; internal int Submesh, Order, Queue; internal bool DepthOnly; }
    private struct MaterialState { internal int Queue; internal bool Effect, DepthOnly; }

    internal Shader UnlitShader
    {
        get
        {
            // Loads the shader on first use; null means the blueprint path is unavailable.
            if (!Prepare()) return null;
            return _shader;
        }
    }

    /// <summary>
    /// Draws source into target with shader pass 5, passing the frame as min/max corners and the
    /// thickness in _StencilTexel. target is passed by ref because it is replaced when missing,
    /// lost or a different size from source. Returns false for a null source, an unprepared shader
    /// or a failed texture creation.
    /// </summary>
    internal bool PreviewGuide(Texture source, ref RenderTexture target, Rect frame, Vector2 thickness)
    {
        if (source == null || !Prepare()) return false;
        if (_guide == null) _guide = new Material(_shader) { hideFlags = HideFlags.HideAndDontSave };
        if (target == null || target.width != source.width || target.height != source.height || !target.IsCreated())
        {
            if (target != null) { target.Release(); UnityEngine.Object.Destroy(target); }
            target = new RenderTexture(source.width, source.height, 0, RenderTextureFormat.ARGB32) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear };
            if (!target.Create()) return false;
        }
        _guide.SetVector("_StencilFrame", new Vector4(frame.xMin, frame.yMin, frame.xMax, frame.yMax));
        _guide.SetVector("_StencilTexel", new Vector4(thickness.x, thickness.y, 0f, 0f));
        // Blit changes the active render texture, so the caller's one is restored even if the blit
        // throws.
        RenderTexture previous = RenderTexture.active;
        try { Graphics.Blit(source, target, _guide, 5); }
        finally { RenderTexture.active = previous; }
        return true;
    }

    internal bool Begin(RenderTexture target, Color background, Color line, bool texturedPaper)
    {
        // Per-frame state is reset before any early return, so a skipped frame leaves no stale
        // captures for Record or ValidateCoverage.
        _captures.Clear(); _materialStates.Clear(); _used.Clear(); _sceneHash = 17;
        // Within a second of a failed allocation or an empty readback, Begin reports false.
        if (Time.realtimeSinceStartup < _retryAt) return false;
        if (!Prepare()) return false;
        // The coverage target is rebuilt when missing, lost or sized differently from target.
        if (_coverage == null || !_coverage.IsCreated() || _coverage.width != target.width || _coverage.height != target.height)
        {
            if (_coverage != null) { _coverage.Release(); UnityEngine.Object.Destroy(_coverage); }
            _coverage = new RenderTexture(target.width, target.height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
            { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Trilinear, useMipMap = true, autoGenerateMips = false };
            if (!_coverage.Create())
            {
                RejectCoverage(Time.realtimeSinceStartup, "Blueprint mask allocation failed; retrying.");
                return false;
            }
            // Zero marks the new target as unvalidated, so Record regenerates its mips and
            // ValidateCoverage reads it back again.
            _validatedHash = 0;
        }
        _composite.SetColor("_StencilBackground", background);
        _composite.SetColor("_StencilLineColor", line);
        _composite.SetVector("_StencilOptions", new Vector4(0.55f, 0f, 0f, texturedPaper ? 1f : 0f));
        // Packs one-pixel steps and the pixel size: a 1920x1080 target gives 1/1920, 1/1080, 1920,
        // 1080.
        _composite.SetVector("_StencilTexel", new Vector4(1f / target.width, 1f / target.height, target.width, target.height));
        return true;
    }

    private bool Prepare()
    {
        // An existing composite material marks a completed load, so later calls cost one null
        // check.
        if (_composite != null) return true;
        if (_attempted) return false;
        // The flag is raised before loading, so any failure below leaves it set and stops repeated
        // loads and warnings.
        _attempted = true;
        try
        {
            // Any device type other than Direct3D 11 is rejected before the bundle is touched.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Direct3D11)
                throw new NotSupportedException("Blueprint image shader requires Direct3D 11; using geometric lines.");
            // The bundle is kept across ResetScene, so a later retry only reloads the shader
            // asset.
            if (_bundle == null)
            {
                using (Stream stream = typeof(MonitorBlueprintEffect).Assembly
                    .GetManifestResourceStream("Stencil.Blueprint.bundle"))
                {
                    if (stream == null) throw new FileNotFoundException("Embedded blueprint shader bundle is missing.");
                    using (MemoryStream memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        // LoadFromMemory takes the whole bundle as one byte array, so the resource
                        // stream is copied into memory first.
                        _bundle = AssetBundle.LoadFromMemory(memory.ToArray());
                    }
                }
            }
            if (_bundle == null) throw new InvalidDataException("Blueprint shader bundle could not be loaded.");
            _shader = _bundle.LoadAsset<Shader>("assets/stencil/blueprint.shader");
            if (_shader == null || !_shader.isSupported) throw new NotSupportedException("Blueprint shader is unsupported.");
            _composite = new Material(_shader) { hideFlags = HideFlags.HideAndDontSave };
            // Success clears the flag; from now on the non-null composite material short-circuits
            // later calls.
            _attempted = false;
            // These property ids name the two temporary targets Record allocates.
            Ink = Shader.PropertyToID("_StencilBlueprintInk");
            Edges = Shader.PropertyToID("_StencilBlueprintEdges");
            return true;
        }
        catch (Exception exception)
        {
            // Every failure, including an unsupported device, ends here and logs once per attempt.
            DebugLog.WriteWarning("Blueprint image effect unavailable; retaining geometric lines. " + exception);
            return false;
        }
    }

    internal void Add(Renderer renderer)
    {
        renderer.GetSharedMaterials(_sharedMaterials);
        Add(renderer, _sharedMaterials);
        _sharedMaterials.Clear();
    }

    /// <summary>
    /// Folds the renderer id and each non-null material id into _sceneHash as h = h*31 + id, so a
    /// change in renderers, materials or their order changes the hash. The sum wraps on overflow
    /// under C#'s default unchecked arithmetic.
    /// </summary>
    internal void Add(Renderer renderer, IList<Material> materials)
    {
        _sceneHash = _sceneHash * 31 + renderer.GetInstanceID();
        // The loop index doubles as the submesh index, so null slots are skipped without shifting
        // later submeshes.
        for (int submesh = 0; submesh < materials.Count; submesh++)
        {
            Material material = materials[submesh];
            if (material == null) continue;
            _sceneHash = _sceneHash * 31 + material.GetInstanceID();
            MaterialState state;
            if (!_materialStates.TryGetValue(material, out state))
            {
                // Expensive shader-name policy is paid once per authored
                // material rather than once per renderer submesh.
                state = new MaterialState
                {
                    Queue = material.renderQueue,
                    Effect = MonitorMaterials.Effect(material),
                    DepthOnly = MonitorMaterials.DepthOnly(material)
                };
                _materialStates.Add(material, state);
            }
            // Materials whose shader name contains Additive are left out of the coverage entirely.
            if (state.Effect) continue;
            // Order stores the insertion position so Record can keep Add order among equal queues.
            _captures.Add(new Capture { Renderer = renderer, Material = material,
                Submesh = submesh, Order = _captures.Count, Queue = state.Queue,
                DepthOnly = state.DepthOnly });
        }
    }
    /// <summary>
    /// Opaque materials mask fully; transparent ones use colour alpha times opacity clamped to
    /// 0..1, so 0.5 and 0.6 give 0.3, while 0.8 and 1.5 give 1.
    /// </summary>
    internal static float MaskOpacity(bool transparent, float colorAlpha, float opacity)
    {
        return transparent ? Math.Max(0f, Math.Min(1f, colorAlpha * opacity)) : 1f;
    }

    private Material MaskMaterial(Material source)
    {
        // repeat is true when source is first seen since Begin. A cached mask is returned
        // untouched only on later uses in the same frame, so properties are copied at most once
        // per frame. A destroyed cached mask compares equal to null and is rebuilt.
        Material existing; bool repeat = _used.Add(source);
        if (_masks.TryGetValue(source, out existing) && existing != null && !repeat) return existing;
        if (existing == null) { existing = new Material(_shader) { hideFlags = HideFlags.HideAndDontSave }; _masks[source] = existing; }
        // Copy the material's actual surface maps. This keeps animated tops,
        // retractable ramps, transparent glass and cut-out decoration silhouettes
        // in the capability instead of falling back to the whole renderer bounds.
        bool hasTexture = source.HasProperty("_MainTex");
        Texture mainTexture = hasTexture ? source.GetTexture("_MainTex") : null;
        // A missing or unset main texture falls back to Unity's white texture with identity scale
        // and offset.
        existing.SetTexture("_MainTex", mainTexture != null ? mainTexture : Texture2D.whiteTexture);
        existing.SetTextureScale("_MainTex", hasTexture ? source.GetTextureScale("_MainTex") : Vector2.one);
        existing.SetTextureOffset("_MainTex", hasTexture ? source.GetTextureOffset("_MainTex") : Vector2.zero);
        bool transparent = MonitorMaterials.Transparent(source.renderQueue);
        float opacity = MaskOpacity(transparent,
            source.HasProperty("_Color") ? source.GetColor("_Color").a : 1f,
            source.HasProperty("_Opacity") ? source.GetFloat("_Opacity") : 1f);
        bool cutout = MonitorMaterials.Cutout(source);
        float cutoff = cutout && source.HasProperty("_Cutoff") ? source.GetFloat("_Cutoff") : 0f;
        // _StencilFrame packs opacity, alpha cutoff and a flag for transparent or cutout sources;
        // cutoff stays 0 unless the material is cutout and has _Cutoff.
        existing.SetVector("_StencilFrame", new Vector4(opacity, cutoff, transparent || cutout ? 1f : 0f, 0f));
        // Culling follows the source's _Cull value when present, otherwise back-face culling.
        existing.SetInt("_StencilCull", source.HasProperty("_Cull") ? (int)source.GetFloat("_Cull") : (int)UnityEngine.Rendering.CullMode.Back);
        return existing;
    }
    internal void Record(Rend.CommandBuffer commands, RenderTexture target, Texture paper)
    {
        // Ink and Edges are command-buffer temporaries the size of target, released as soon as the
        // pass reading them is recorded.
        commands.GetTemporaryRT(Ink, target.width, target.height, 0, FilterMode.Bilinear, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        commands.GetTemporaryRT(Edges, target.width, target.height, 0, FilterMode.Bilinear, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        // The depth buffer is critical: contained parts, engine internals and
        // translucent surfaces must not invert only because a higher queue pass
        // put something closer to the camera.
        commands.SetRenderTarget(_coverage);
        // Colour and depth are cleared to transparent black, so zero alpha means uncovered.
        commands.ClearRenderTarget(true, true, Color.clear);
        // Sorts by render queue, then by insertion order; List.Sort is not stable, so the Order
        // tie-break keeps equal-queue draws in Add order.
        _captures.Sort(delegate(Capture a, Capture b) { int c = a.Queue.CompareTo(b.Queue); return c == 0 ? a.Order.CompareTo(b.Order) : c; });
        foreach (Capture capture in _captures)
        {
            // A renderer or material destroyed since Add compares equal to null and is skipped.
            if (capture.Renderer == null || capture.Material == null) continue;
            // Depth-only materials draw all of their own passes (-1); every other capture draws
            // pass 1 of its mask copy.
            if (capture.DepthOnly) commands.DrawRenderer(capture.Renderer, capture.Material, capture.Submesh, -1);
            else commands.DrawRenderer(capture.Renderer, MaskMaterial(capture.Material), capture.Submesh, 1);
        }
        // Without paper, the previous global _StencilPaper binding is left as it was.
        if (paper != null) commands.SetGlobalTexture("_StencilPaper", paper);
        // Coverage becomes ink in pass 0, ink becomes edges in pass 2, and pass 3 composites the
        // edges onto the camera target.
        commands.Blit(_coverage, Ink, _composite, 0);
        commands.Blit(Ink, Edges, _composite, 2);
        commands.ReleaseTemporaryRT(Ink);
        commands.Blit(Edges, Rend.BuiltinRenderTextureType.CameraTarget, _composite, 3);
        commands.ReleaseTemporaryRT(Edges);
        // Keep the persistent capability allocation-stable. Regenerating its
        // full chain every frame was unnecessary render/memory-bandwidth work;
        // generate and cache mips only when the coverage geometry actually changes.
        if (_validatedHash != _sceneHash) commands.GenerateMips(_coverage);
        // Stale keys go to a separate list because the dictionary cannot change while its keys are
        // enumerated; destroyed or unused sources lose their mask.
        _stale.Clear();
        foreach (Material key in _masks.Keys)
            if (key == null || !_used.Contains(key)) _stale.Add(key);
        foreach (Material key in _stale) { if (_masks[key] != null) UnityEngine.Object.Destroy(_masks[key]); _masks.Remove(key); }
    }

    /// <summary>
    /// Returns true when the current capture set was already validated, shows nothing opaque in
    /// view, or reads back a covered pixel; otherwise it schedules a retry and returns false.
    /// </summary>
    internal bool ValidateCoverage(Camera camera)
    {
        // Re-verify only after the captured visible set changes. This removes
        // an otherwise unnecessary 256-pixel synchronous GPU readback per frame.
        if (_validatedHash == _sceneHash) return true;
        // Only captures that are not depth-only, sit below the Transparent queue and have bounds
        // inside the frustum count as evidence that coverage should be non-empty.
        Plane[] frustum = GeometryUtility.CalculateFrustumPlanes(camera);
        bool visible = false;
        foreach (Capture capture in _captures)
            if (!capture.DepthOnly && capture.Queue < (int)UnityEngine.Rendering.RenderQueue.Transparent &&
                capture.Material != null && capture.Renderer != null &&
                GeometryUtility.TestPlanesAABB(frustum, capture.Renderer.bounds))
            { visible = true; break; }
        // With nothing opaque in view an empty mask is expected; the hash stays unvalidated, so
        // the check runs again next time.
        if (!visible) return true;
        // Copy the coverage into a small colour-only temporary before CPU
        // inspection; never ReadPixels from the depth+stencil coverage target.
        RenderTexture previous = RenderTexture.active;
        RenderTexture staging = null;
        Texture2D readback = null;
        try
        {
            // The blit scales the whole coverage into a 16x16 temporary, 256 pixels in all.
            staging = RenderTexture.GetTemporary(16, 16, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            Graphics.Blit(_coverage, staging);
            RenderTexture.active = staging;
            readback = new Texture2D(16, 16, TextureFormat.RGBA32, false, true);
            // ReadPixels copies from the active render texture, which is why staging was made
            // active just before.
            readback.ReadPixels(new Rect(0, 0, 16, 16), 0, 0);
            readback.Apply();
            Color32[] pixels = readback.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
                if (pixels[i].a > 0) { _validatedHash = _sceneHash; return true; }
            RejectCoverage(Time.realtimeSinceStartup, "Blueprint craft coverage is empty; retrying.");
            return false;
        }
        catch (Exception exception)
        {
            RejectCoverage(Time.realtimeSinceStartup, "Blueprint coverage check failed; retrying. " + exception);
            return false;
        }
        finally
        {
            // Runs on every exit path, including the early returns and exceptions.
            RenderTexture.active = previous;
            if (staging != null) RenderTexture.ReleaseTemporary(staging);
            if (readback != null) UnityEngine.Object.Destroy(readback);
        }
    }

    /// <summary>
    /// Each rejection pushes the next attempt one second out, but warnings log at most every five
    /// seconds. Rejections at 10.0 and 11.2 set retries at 11.0 and 12.2; only the first logs, and
    /// the next warning is allowed from 15.0.
    /// </summary>
    private void RejectCoverage(float now, string warning)
    {
        _retryAt = now + 1f;
        if (now < _nextWarning) return;
        _nextWarning = now + 5f;
        DebugLog.WriteWarning(warning);
    }

    /// <summary>
    /// Drops scene-dependent masks, coverage and counters but keeps the shader, composite, guide
    /// material and bundle; clearing _attempted lets a failed Prepare try again.
    /// </summary>
    internal void ResetScene()
    {
        foreach (Material material in _masks.Values) if (material != null) UnityEngine.Object.Destroy(material);
        _masks.Clear(); _captures.Clear(); _sharedMaterials.Clear(); _materialStates.Clear(); _used.Clear(); _stale.Clear();
        if (_coverage != null) { _coverage.Release(); UnityEngine.Object.Destroy(_coverage); }
        _coverage = null; _sceneHash = 17; _validatedHash = 0; _retryAt = _nextWarning = 0f; _attempted = false;
    }
    public void Dispose()
    {
        ResetScene();
        if (_composite != null) UnityEngine.Object.Destroy(_composite);
        _composite = null; _shader = null;
        if (_guide != null) UnityEngine.Object.Destroy(_guide);
        _guide = null;
        // Unload(true) also unloads assets loaded from the bundle, including the shader.
        if (_bundle != null) _bundle.Unload(true);
        _bundle = null;
    }
}

/// <summary>
/// Material classification shared by the mask capture and the unlit mapping, decided by shader
/// name, queue, keywords and colour mask.
/// </summary>
internal static class MonitorMaterials
{
    internal static bool DepthOnly(string shader)
    {
        if (string.IsNullOrEmpty(shader)) return false;
        // Spaces and underscores are removed before the case-insensitive suffix test, so Depth
        // Mask and Depth_Only both match.
        string normalized = shader.Replace(" ", string.Empty).Replace("_", string.Empty);
        return normalized.EndsWith("DepthMask", StringComparison.OrdinalIgnoreCase) ||
            normalized.EndsWith("DepthOnly", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool DepthOnly(Material material)
    {
        // A material also counts as depth-only when its _ColorMask is 0, so it writes no colour
        // channel.
        return material != null && (DepthOnly(material.shader != null ? material.shader.name : null) ||
            (material.HasProperty("_ColorMask") && material.GetInt("_ColorMask") == 0));
    }

    internal static bool Effect(string shader)
    {
        // Any shader name containing Additive, in any letter case, marks an effect material.
        return !string.IsNullOrEmpty(shader) &&
            shader.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    internal static bool Effect(Material material)
    {
        return material != null && material.shader != null && Effect(material.shader.name);
    }

    internal static bool Surface(Material material)
    {
        // A surface is a non-null material that is neither depth-only nor an effect.
        return material != null && !DepthOnly(material) && !Effect(material);
    }

    internal static bool HasSurface(Material[] materials)
    {
        return HasSurface((IList<Material>)materials);
    }

    internal static bool HasSurface(IList<Material> materials)
    {
        for (int i = 0; i < materials.Count; i++) if (Surface(materials[i])) return true;
        return false;
    }

    // A renderer with no individually resolved material is not effect-only.
    // Otherwise transient/abnormal renderers can remain neither in the capability
    // nor among the hidden sources.
    internal static bool EffectOnly(Material[] materials) { return EffectOnly((IList<Material>)materials); }
    internal static bool EffectOnly(IList<Material> materials)
    {
        // One non-effect material returns false at once; sawMaterial requires at least one effect
        // material among the non-null slots.
        bool sawMaterial = false;
        for (int i = 0; i < materials.Count; i++)
        {
            if (materials[i] == null) continue;
            if (!Effect(materials[i])) return false;
            sawMaterial = true;
        }
        return sawMaterial;
    }

    /// <summary>
    /// RenderQueue.Transparent is 3000, so queues from 3000 up count as transparent.
    /// </summary>
    internal static bool Transparent(int queue) { return queue >= (int)UnityEngine.Rendering.RenderQueue.Transparent; }

    // Some authored transparent-cutout materials omit express _ALPHATEST_ON but
    // still use the familiar alpha-cutoff queue and shader. Detect both without
    // replacing their authored stencil/blend state.
    internal static bool Cutout(Material material)
    {
        // Queues from AlphaTest (2450) up to but not including GeometryLast (2500) count as
        // cutout, as do shader names containing Cutoff.
        return material.IsKeywordEnabled("_ALPHATEST_ON") ||
            (material.renderQueue >= (int)UnityEngine.Rendering.RenderQueue.AlphaTest &&
             material.renderQueue < (int)UnityEngine.Rendering.RenderQueue.GeometryLast) ||
            material.shader.name.IndexOf("Cutoff", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}

/// <summary>
/// Maps surface materials to cached copies built with the assigned Shader, refreshed once between
/// Begin and End; End destroys copies whose source was not mapped since Begin.
/// </summary>
internal sealed class MonitorUnlitMaterials : IDisposable
{
    private readonly Dictionary<Material, Material> _materials = new Dictionary<Material, Material>();
    private readonly HashSet<Material> _used = new HashSet<Material>();
    private readonly List<Material> _stale = new List<Material>();
    /// <summary>
    /// Assigning a different shader makes Map rebuild copies made with the old one.
    /// </summary>
    internal Shader Shader;

    internal void Begin() { _used.Clear(); }
    internal Material Map(Material source)
    {
        // With no shader assigned or a null source, the material passes through unchanged.
        if (Shader == null || source == null) return source;
        // A cached copy is returned untouched only when source was already mapped since Begin and
        // the copy uses the current shader; otherwise its properties are copied again.
        Material existing; bool repeat = _used.Contains(source);
        if (_materials.TryGetValue(source, out existing) && existing != null &&
            existing.shader == Shader && repeat) return existing;
        // Depth-only and effect materials keep their own material and are not marked used, so any
        // copy cached for them is destroyed at End.
        if (!MonitorMaterials.Surface(source)) return source;
        _used.Add(source);
        if (existing == null || existing.shader != Shader)
        {
            if (existing != null) UnityEngine.Object.Destroy(existing);
            existing = new Material(Shader) { hideFlags = HideFlags.HideAndDontSave };
            _materials[source] = existing;
        }
        bool hasTexture = source.HasProperty("_MainTex");
        Texture texture = hasTexture ? source.GetTexture("_MainTex") : null;
        existing.SetTexture("_MainTex", texture != null ? texture : Texture2D.whiteTexture);
        existing.SetTextureScale("_MainTex", hasTexture ? source.GetTextureScale("_MainTex") : Vector2.one);
        existing.SetTextureOffset("_MainTex", hasTexture ? source.GetTextureOffset("_MainTex") : Vector2.zero);
        existing.SetColor("_Color", source.HasProperty("_Color") ? source.GetColor("_Color") : Color.white);
        existing.SetFloat("_Opacity", source.HasProperty("_Opacity") ? source.GetFloat("_Opacity") : 1f);
        bool transparent = MonitorMaterials.Transparent(source.renderQueue);
        bool cutout = MonitorMaterials.Cutout(source);
        // Packs full opacity, the cutoff, an alpha-test flag and a separate transparent flag.
        existing.SetVector("_StencilFrame", new Vector4(1f,
            cutout && source.HasProperty("_Cutoff") ? source.GetFloat("_Cutoff") : 0f,
            transparent || cutout ? 1f : 0f, transparent ? 1f : 0f));
        // Transparent sources get standard alpha blending without depth writes; opaque ones
        // overwrite with One/Zero and write depth.
        existing.SetInt("_StencilSrcBlend", transparent ? (int)UnityEngine.Rendering.BlendMode.SrcAlpha : (int)UnityEngine.Rendering.BlendMode.One);
        existing.SetInt("_StencilDstBlend", transparent ? (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha : (int)UnityEngine.Rendering.BlendMode.Zero);
        existing.SetInt("_StencilZWrite", transparent ? 0 : 1);
        existing.SetInt("_StencilCull", source.HasProperty("_Cull") ? source.GetInt("_Cull") : (int)UnityEngine.Rendering.CullMode.Back);
        // Copying the render queue keeps the replacement drawn in the same order as its source.
        existing.renderQueue = source.renderQueue;
        return existing;
    }
    internal void End()
    {
        _stale.Clear();
        // Destroyed or unmapped sources are collected first, since the dictionary cannot change
        // during enumeration.
        foreach (KeyValuePair<Material, Material> pair in _materials) if (pair.Key == null || !_used.Contains(pair.Key)) _stale.Add(pair.Key);
        foreach (Material key in _stale)
        {
            UnityEngine.Object.Destroy(_materials[key]);
            _materials.Remove(key);
        }
    }
    public void Dispose()
    {
        // Destroys every cached copy and clears the shader, so Map passes materials through until
        // a new shader is assigned.
        foreach (Material material in _materials.Values) UnityEngine.Object.Destroy(material);
        _materials.Clear(); _used.Clear(); _stale.Clear(); Shader = null;
    }
}
}
