/*
 * Keeps a hidden hierarchy of proxy renderers that copy the mesh, materials, property blocks,
 * skinning and render settings of chosen source renderers each frame. A frame runs Begin, then
 * Offset for any displaced branches, then Copy for each source renderer, then End, then Show; Hide
 * and Dispose may follow. Copy and the recursive MirrorTransform rebuild each source's parent
 * chain and bones as mirror transforms. They reuse objects keyed by source and write only values
 * that changed. Used flags are reset in Begin and set during the frame, so End destroys everything
 * left untouched and Show enables only what was touched.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Stencil
{
    /// <summary>
    /// Private mirrors of selected source renderers. The transform hierarchy, skeletons included,
    /// is mirrored so monitor offsets never move the originals. Skinned meshes replicate
    /// blend-shape state from the same frame.
    /// </summary>
    internal sealed class MonitorPartProxies : IDisposable
    {
        /// <summary>
        /// Per-source proxy state. The arrays and Parent hold what was last applied, so Copy can
        /// skip unchanged assignments, and Used marks a touch since Begin.
        /// </summary>
        private sealed class Proxy
        {
            internal Renderer Renderer;
            internal Material[] Materials;
            internal Transform[] Bones;
            internal float[] Weights;
            internal Transform Parent;
            internal bool Used;
        }

        /// <summary>
        /// Per-source mirror. Position, Rotation, Scale and Parent are the last values written,
        /// Ready stays false until the first write, and Used stops a second resolve in the same
        /// frame.
        /// </summary>
        private sealed class Mirror
        {
            internal Transform Transform;
            internal Transform Parent;
            internal Vector3 Position;
            internal Vector3 Scale;
            internal Quaternion Rotation;
            internal bool Ready;
            internal bool Used;
        }

        private readonly Dictionary<Renderer, Proxy> _proxies = new Dictionary<Renderer, Proxy>();
        private readonly Dictionary<Transform, Mirror> _transforms = new Dictionary<Transform, Mirror>();
        private readonly List<Renderer> _staleRenderers = new List<Renderer>();
        private readonly List<Transform> _staleTransforms = new List<Transform>();
        /// <summary>
        /// World-space offsets keyed by source transform and cleared in Begin. They must be
        /// registered before Copy resolves that transform, because later resolves in the same frame
        /// return the cached mirror.
        /// </summary>
        private readonly Dictionary<Transform, Vector3> _offsets = new Dictionary<Transform, Vector3>();
        /// <summary>
        /// Reused buffer for GetSharedMaterials, so no list is allocated per call.
        /// </summary>
        private readonly List<Material> _materialBuffer = new List<Material>();
        private GameObject _root;
        internal GameObject SceneOwner;
        private MaterialPropertyBlock _properties;
        private int _opacity;

        /// <summary>
        /// Hides the previous frame's output and clears offsets and Used flags; call this before
        /// any Offset or Copy of the frame.
        /// </summary>
        internal void Begin()
        {
            Hide();
            _offsets.Clear();
            foreach (Proxy proxy in _proxies.Values) proxy.Used = false;
            foreach (Mirror mirror in _transforms.Values) mirror.Used = false;
        }

        /// <summary>
        /// Displaces a mirrored branch by the given offset. An offset registered on an ancestor is
        /// subtracted, so nested offsets do not accumulate.
        /// </summary>
        internal void Offset(Transform root, Vector3 offset)
        {
            _offsets[root] = offset;
        }

        internal Renderer Copy(
            Renderer source,
            bool solid = true,
            Func<Material, Material> materialMap = null,
            IList<Material> sourceMaterials = null)
        {
            // The shared root, the property block and the _Opacity ID are created on the first
            // Copy; the root stays inactive until Show.
            if (_root == null)
            {
                _root = new GameObject("Stencil monitor parts")
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                UnityReflectionFacade.OwnSceneObject(_root, SceneOwner);
                _root.SetActive(false);
                _properties = new MaterialPropertyBlock();
                _opacity = Shader.PropertyToID("_Opacity");
            }
            Proxy proxy;
            // A missing entry, or a proxy whose object was destroyed, gets a new clone: skinned if
            // the source is skinned, otherwise a MeshFilter plus a MeshRenderer.
            if (!_proxies.TryGetValue(source, out proxy) || proxy.Renderer == null)
            {
                GameObject clone = new GameObject("Monitor surface")
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                clone.transform.SetParent(_root.transform, false);
                Renderer renderer;
                if (source as SkinnedMeshRenderer != null)
                    renderer = clone.AddComponent<SkinnedMeshRenderer>();
                else
                {
                    clone.AddComponent<MeshFilter>();
                    renderer = clone.AddComponent<MeshRenderer>();
                }
                proxy = new Proxy { Renderer = renderer };
                _proxies[source] = proxy;
            }

            proxy.Used = true;
            Renderer state = proxy.Renderer;
            // The proxy is parented under the mirror of the source transform with its local values
            // left as created, so it follows the mirrored pose and any offset.
            Transform parent = MirrorTransform(source.transform);
            if (proxy.Parent != parent)
            {
                state.transform.SetParent(parent, false);
                proxy.Parent = parent;
            }
            state.gameObject.layer = source.gameObject.layer;
            if (sourceMaterials == null)
            {
                source.GetSharedMaterials(_materialBuffer);
                sourceMaterials = _materialBuffer;
            }
            Material[] materials = proxy.Materials;
            // Materials are compared by reference after mapping, and sharedMaterials is reassigned
            // only when the count changes or an entry differs.
            bool materialChanged = materials == null || materials.Length != sourceMaterials.Count;
            if (materialChanged) materials = new Material[sourceMaterials.Count];
            for (int i = 0; i < materials.Length; i++)
            {
                Material map = materialMap != null ? materialMap(sourceMaterials[i]) : sourceMaterials[i];
                if (!ReferenceEquals(materials[i], map))
                {
                    materials[i] = map;
                    materialChanged = true;
                }
            }
            if (materialChanged)
            {
                state.sharedMaterials = materials;
                proxy.Materials = materials;
            }
            state.shadowCastingMode = source.shadowCastingMode;
            state.receiveShadows = source.receiveShadows;
            state.lightProbeUsage = source.lightProbeUsage;
            state.reflectionProbeUsage = source.reflectionProbeUsage;
            state.probeAnchor = source.probeAnchor;
            state.sortingLayerID = source.sortingLayerID;
            state.sortingOrder = source.sortingOrder;
            state.allowOcclusionWhenDynamic = source.allowOcclusionWhenDynamic;

            SkinnedMeshRenderer originalSkin = source as SkinnedMeshRenderer;
            SkinnedMeshRenderer proxySkin = state as SkinnedMeshRenderer;
            if (originalSkin != null && proxySkin != null)
            {
                bool replicaChanged = proxySkin.sharedMesh != originalSkin.sharedMesh;
                if (replicaChanged) proxySkin.sharedMesh = originalSkin.sharedMesh;
                Transform[] originalBones = originalSkin.bones;
                Transform[] replicaBones = proxy.Bones;
                // Each bone is replaced by its mirror, so the proxy is skinned against the
                // mirrored skeleton and offsets applied there move it; null bones stay null.
                bool boneChanged = replicaBones == null || replicaBones.Length != originalBones.Length;
                if (boneChanged) replicaBones = new Transform[originalBones.Length];
                for (int i = 0; i < originalBones.Length; i++)
                {
                    Transform mapped = originalBones[i] != null ? MirrorTransform(originalBones[i]) : null;
                    if (replicaBones[i] != mapped)
                    {
                        replicaBones[i] = mapped;
                        boneChanged = true;
                    }
                }
                if (boneChanged)
                {
                    proxySkin.bones = replicaBones;
                    proxy.Bones = replicaBones;
                }
                Transform root = originalSkin.rootBone != null ? MirrorTransform(originalSkin.rootBone) : null;
                if (proxySkin.rootBone != root) proxySkin.rootBone = root;
                if (proxySkin.localBounds != originalSkin.localBounds)
                    proxySkin.localBounds = originalSkin.localBounds;
                if (proxySkin.quality != originalSkin.quality) proxySkin.quality = originalSkin.quality;
                if (!proxySkin.updateWhenOffscreen) proxySkin.updateWhenOffscreen = true;

                int shapeCount = originalSkin.sharedMesh.blendShapeCount;
                // A mesh swap or a change in blend-shape count sets replicaChanged, so every
                // weight is rewritten; otherwise only weights that differ from the last copy are
                // set.
                if (proxy.Weights == null || proxy.Weights.Length != shapeCount)
                {
                    proxy.Weights = new float[shapeCount];
                    replicaChanged = true;
                }
                for (int i = 0; i < shapeCount; i++)
                {
                    float weight = originalSkin.GetBlendShapeWeight(i);
                    if (replicaChanged || proxy.Weights[i] != weight)
                        proxySkin.SetBlendShapeWeight(i, weight);
                    proxy.Weights[i] = weight;
                }
            }
            else
            {
                MeshFilter replica = state.GetComponent<MeshFilter>();
                MeshFilter original = source.GetComponent<MeshFilter>();
                Mesh mesh = original.sharedMesh;
                if (replica.sharedMesh != mesh) replica.sharedMesh = mesh;
                // Per-renderer vertex streams (such as lightmap UVs) are carried through unchanged.
                Mesh additionalStreams = ((MeshRenderer)source).additionalVertexStreams;
                if (((MeshRenderer)state).additionalVertexStreams != additionalStreams)
                    ((MeshRenderer)state).additionalVertexStreams = additionalStreams;
            }

            // The renderer-wide block is copied first, with _Opacity forced to 1 when solid.
            // Per-material blocks follow, and an empty one clears the proxy's slot with null.
            source.GetPropertyBlock(_properties);
            if (solid) _properties.SetFloat(_opacity, 1f);
            state.SetPropertyBlock(_properties);
            for (int i = 0; i < materials.Length; i++)
            {
                source.GetPropertyBlock(_properties, i);
                if (_properties.isEmpty)
                {
                    state.SetPropertyBlock(null, i);
                    continue;
                }
                if (solid) _properties.SetFloat(_opacity, 1f);
                state.SetPropertyBlock(_properties, i);
            }
            return state;
        }

        private Transform MirrorTransform(Transform source)
        {
            // A null source, which is where every parent chain ends, maps to the root, so
            // top-level mirrors hang under it.
            if (source == null) return _root.transform;
            Mirror mirror;
            if (!_transforms.TryGetValue(source, out mirror) || mirror.Transform == null)
            {
                GameObject clone = new GameObject("Monitor transform")
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                mirror = new Mirror { Transform = clone.transform };
                _transforms[source] = mirror;
            }
            // Each source is resolved once between Begin and End; later calls, such as those for
            // shared ancestors or bones, return the same mirror.
            if (mirror.Used) return mirror.Transform;
            mirror.Used = true;

            // Parents are mirrored first through recursion, so the chain up to the root exists
            // before this level is placed.
            Transform parent = MirrorTransform(source.parent);
            Vector3 position = source.localPosition;
            Quaternion rotation = source.localRotation;
            Vector3 scale = source.localScale;
            Vector3 offset;
            if (_offsets.TryGetValue(source, out offset))
            {
                // Only the nearest ancestor with a registered offset is subtracted, because that
                // ancestor's mirror is already displaced. Example: an ancestor at (0,1,0) and this
                // transform at (0,3,0) give a local addition of (0,2,0), so this transform ends 3
                // units from the original.
                for (Transform nearest = source.parent; nearest != null; nearest = nearest.parent)
                {
                    Vector3 inherited;
                    if (_offsets.TryGetValue(nearest, out inherited))
                    {
                        offset -= inherited;
                        break;
                    }
                }
                // The world-space offset is converted into the source parent's local space,
                // because position is a local value.
                position += source.parent != null ? source.parent.InverseTransformVector(offset) : offset;
            }
            // Each write happens only on the first use or when the value differs from the cached
            // one.
            if (!mirror.Ready || mirror.Parent != parent) mirror.Transform.SetParent(parent, false);
            if (!mirror.Ready || !mirror.Position.Equals(position)) mirror.Transform.localPosition = position;
            if (!mirror.Ready || !mirror.Rotation.Equals(rotation)) mirror.Transform.localRotation = rotation;
            if (!mirror.Ready || !mirror.Scale.Equals(scale)) mirror.Transform.localScale = scale;
            mirror.Parent = parent;
            mirror.Position = position;
            mirror.Rotation = rotation;
            mirror.Scale = scale;
            mirror.Ready = true;
            return mirror.Transform;
        }

        internal void End()
        {
            _staleRenderers.Clear();
            _staleTransforms.Clear();
            // Entries unused this frame, or whose source was destroyed, are gathered first and
            // removed afterward, because a dictionary cannot be changed while it is being
            // enumerated.
            foreach (KeyValuePair<Renderer, Proxy> entry in _proxies)
            {
                if (!entry.Value.Used || entry.Key == null) _staleRenderers.Add(entry.Key);
            }
            foreach (Renderer source in _staleRenderers)
            {
                Renderer renderer = _proxies[source].Renderer;
                if (renderer != null)
                {
                    // The renderer is disabled at once because Destroy takes effect only after the
                    // current update loop.
                    renderer.enabled = false;
                    UnityEngine.Object.Destroy(renderer.gameObject);
                }
                _proxies.Remove(source);
            }
            foreach (KeyValuePair<Transform, Mirror> entry in _transforms)
            {
                if (!entry.Value.Used || entry.Key == null) _staleTransforms.Add(entry.Key);
            }
            foreach (Transform source in _staleTransforms)
            {
                Transform transform = _transforms[source].Transform;
                if (transform != null) UnityEngine.Object.Destroy(transform.gameObject);
                _transforms.Remove(source);
            }
        }

        /// <summary>
        /// A proxy is enabled only if it was copied this frame and its proxy renderer, not the
        /// source, is in the visible set; the root is then activated.
        /// </summary>
        internal void Show(HashSet<Renderer> visible)
        {
            if (_root == null) return;
            foreach (Proxy proxy in _proxies.Values)
                if (proxy.Renderer != null)
                    proxy.Renderer.enabled = proxy.Used && visible.Contains(proxy.Renderer);
            _root.SetActive(true);
        }

        internal void Hide()
        {
            if (_root != null) _root.SetActive(false);
        }

        public void Dispose()
        {
            Hide();
            // Destroying the root also destroys every proxy and resolved mirror under it, and the
            // caches are cleared, so a later Copy builds a new root.
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            _properties = null;
            _materialBuffer.Clear();
            _proxies.Clear();
            _transforms.Clear();
            _staleRenderers.Clear();
            _staleTransforms.Clear();
            _offsets.Clear();
        }
    }
}
