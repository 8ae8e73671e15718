/*
 * Samples the visible mesh geometry of a craft's parts, plus an optional reference model, into a
 * DimensionSnapshot and hands the snapshot to a background task that runs its Compute. Tick drives
 * everything from the calling thread: it harvests a finished task, then, at most every 0.2
 * seconds, gathers geometry and starts a new task, but only when none is pending. Vertex and index
 * arrays of readable meshes are cached per mesh instance and pruned when a pass no longer touches
 * them. Each snapshot carries the source identity and a generation number, so AcceptSnapshot drops
 * results from a superseded source or an invalidated state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Stencil
{
    internal sealed class DimensionMeasurement : IDisposable
    {
        /// <summary>
        /// Cached mesh reads keyed by Mesh.GetInstanceID; entries not marked used during a Tick's
        /// part pass are removed at the end of that pass.
        /// </summary>
        private readonly Dictionary<int, MeshData> _meshes = new Dictionary<int, MeshData>();
        /// <summary>
        /// Set by the first geometry warning so only one is logged until Invalidate clears it.
        /// </summary>
        private bool _geometryWarningLogged;
        /// <summary>
        /// Paired with _cancel: both are set together in Tick and cleared together, which is why
        /// Tick disposes _cancel without a null check.
        /// </summary>
        private Task<DimensionSnapshot> _pending;
        private CancellationTokenSource _cancel;
        /// <summary>
        /// realtimeSinceStartup value before which Tick skips sampling; zero makes the next Tick
        /// sample immediately.
        /// </summary>
        private float _nextRead;
        private object _sourceOwner;
        private Part _sourceRoot;
        private Guid? _sourceReference;
        private int _sourceRevision;
        /// <summary>
        /// Bumped by each Invalidate; a snapshot built under an older value is rejected by
        /// AcceptSnapshot.
        /// </summary>
        private int _generation;
        private bool _hasSource;
        internal DimensionSnapshot Current { get; private set; }
        internal bool IsComputing { get { return _pending != null; } }

        internal static Part FindRoot(IList<Part> parts)
        {
            // Returns the first part whose transform can be read; an exception from one part is
            // swallowed and the next is tried. A null list, or one with no usable part, gives
            // null.
            if(parts != null) foreach(Part part in parts) try { if(part != null && part.transform != null) return part; } catch(Exception) { }
            return null;
        }

        /// <summary>
        /// Cancels the running task, drops the result and mesh cache, and clears the recorded
        /// source so the next ObserveSource always counts as a change.
        /// </summary>
        internal void Invalidate()
        {
            CancelPending();
            Current = null;
            _meshes.Clear();
            _nextRead = 0f;
            _hasSource = false;
            _sourceOwner = null;
            _sourceRoot = null;
            _sourceReference = null;
            _geometryWarningLogged = false;
            _generation++;
        }

        /// <summary>
        /// Returns false when owner, root, reference id and revision all match the recorded source;
        /// otherwise it resets through Invalidate, records the new source and returns true. Owner
        /// and root are compared by reference.
        /// </summary>
        internal bool ObserveSource(object owner, Part root, Guid? reference, int revision)
        {
            if(_hasSource && _sourceOwner == owner && ReferenceEquals(_sourceRoot, root) && _sourceReference == reference && _sourceRevision == revision) return false;
            Invalidate();
            _sourceOwner = owner;
            _sourceRoot = root;
            _sourceReference = reference;
            _sourceRevision = revision;
            _hasSource = true;
            return true;
        }

        private bool AcceptSnapshot(DimensionSnapshot snapshot)
        {
            // Every identity value must still match when the task is harvested; a task started
            // before a source change or Invalidate fails here and Current stays as it was.
            if(!_hasSource || snapshot.Generation != _generation || !ReferenceEquals(snapshot.CraftOwner, _sourceOwner) ||
               !ReferenceEquals(snapshot.Root, _sourceRoot) || snapshot.ReferenceId != _sourceReference ||
               snapshot.ReferenceRevision != _sourceRevision) return false;
            Current = snapshot;
            return true;
        }

        private void CancelPending()
        {
            if(_cancel != null) { _cancel.Cancel(); _cancel.Dispose(); _cancel = null; }
            // Reading task.Exception in a fault-only continuation marks an abandoned task's
            // failure as observed, so it is not raised later as an unobserved task exception.
            if(_pending != null) _pending.ContinueWith(task => { GC.KeepAlive(task.Exception); }, TaskContinuationOptions.OnlyOnFaulted);
            _pending = null;
        }

        internal void Tick(IList<Part> parts, Part root, string craftName, ReferenceModel reference,
            GameObject referenceVisual, bool flight, object craftOwner)
        {
            // Without an explicit root, the first parentless part in list order is taken.
            if(root == null && parts != null) foreach(Part part in parts) if(part != null && part.parent == null) { root = part; break; }
            // A changed source invalidates here, which also cancels the pending task and resets
            // _nextRead so sampling restarts right away.
            ObserveSource(craftOwner, root, reference != null ? (Guid?)reference.Id : null,
                reference != null ? reference.GeometryRevision : 0);
            if(_pending != null)
            {
                // While the tracked task runs, no new sampling happens.
                if(!_pending.IsCompleted) return;
                // A canceled task is neither accepted nor logged; a completed one can still be
                // rejected if the source moved on.
                if(_pending.Status == TaskStatus.RanToCompletion) AcceptSnapshot(_pending.Result);
                else if(_pending.IsFaulted) DebugLog.WriteWarning("Measurement failed: " + (_pending.Exception != null ? _pending.Exception.ToString() : ""));
                _pending = null;
                _cancel.Dispose(); _cancel = null;
            }
            float now = Time.realtimeSinceStartup;
            if(now < _nextRead) return;
            // Throttle: with now = 5.0 the next sample waits until 5.2.
            _nextRead = now + 0.2f;

            DimensionSnapshot snapshot = new DimensionSnapshot
            {
                CraftOwner = craftOwner, Generation = _generation, Root = root, CraftName = craftName,
                ReferenceId = reference != null ? (Guid?)reference.Id : null,
                ReferenceRevision = reference != null ? reference.GeometryRevision : 0,
                ReferenceName = reference != null ? Path.GetFileName(reference.SourcePath) : null
            };
            Transform rootTransform = root != null && root.transform != null ? root.transform : null;
            // The frame origin is the root's position; its rotation applies only in flight, so
            // otherwise the frame axes are the world axes. With no root the frame is the world
            // frame.
            snapshot.WorldFromFrame = Matrix4x4.TRS(rootTransform != null ? rootTransform.position : Vector3.zero,
                flight && rootTransform != null ? rootTransform.rotation : Quaternion.identity, Vector3.one);
            Matrix4x4 frameFromWorld = snapshot.WorldFromFrame.inverse;
            HashSet<int> used = new HashSet<int>();
            if(parts != null) foreach(Part part in parts)
            {
                // A failure in one part marks the craft result approximate without stopping the
                // remaining parts.
                try { CollectPart(snapshot, part, frameFromWorld, now, used); }
                catch(Exception error) { snapshot.Craft.Approximate = true; WarnGeometry(error); }
            }
            List<int> stale = new List<int>();
            foreach(int id in _meshes.Keys) if(!used.Contains(id)) stale.Add(id);
            foreach(int id in stale) _meshes.Remove(id);

            if(reference != null && reference.Mesh != null)
            {
                ReferenceModelTransform transform = reference.Transform;
                // The live visual's matrix is used when present; otherwise the stored transform is
                // rebuilt, with Euler angles in degrees.
                Matrix4x4 world = referenceVisual != null ? referenceVisual.transform.localToWorldMatrix :
                    Matrix4x4.TRS(new Vector3(transform.Position.X, transform.Position.Y, transform.Position.Z),
                        Quaternion.Euler(transform.RotationEuler.X, transform.RotationEuler.Y, transform.RotationEuler.Z),
                        new Vector3(transform.Scale.X, transform.Scale.Y, transform.Scale.Z));
                // Maps frame coordinates into the reference model's local space; the geometry
                // Matrix below goes the other way, carrying its vertices into the frame.
                snapshot.ReferenceLocalFromFrame = world.inverse * snapshot.WorldFromFrame;
                snapshot.ReferenceGeometry = new DimensionGeometry
                {
                    ReferenceVertices = reference.Mesh.Vertices, Indices = reference.Mesh.Triangles,
                    Matrix = frameFromWorld * world
                };
            }

            _cancel = new CancellationTokenSource();
            CancellationToken token = _cancel.Token;
            // Compute mutates the snapshot on a worker thread; Tick reads it again only through
            // Result after completion. The token goes to both Compute and Task.Run.
            _pending = Task.Run(() => { snapshot.Compute(token); return snapshot; }, token);
        }

        /// <summary>
        /// Geometry comes from a child named "model" when present, else from the part's own
        /// transform.
        /// </summary>
        private void CollectPart(DimensionSnapshot snapshot, Part part, Matrix4x4 frameFromWorld, float now, HashSet<int> used)
        {
            if(part == null || part.transform == null) return;
            snapshot.PartCount++;
            Transform model = part.transform.Find("model");
            Transform visual = model != null ? model : part.transform;
            foreach(MeshFilter filter in visual.GetComponentsInChildren<MeshFilter>(true))
            {
                try
                {
                if(filter == null) continue;
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                // Skips hidden or inactive renderers and any whose nearest Part ancestor is
                // another part, so a child part's meshes count only under that child.
                if(renderer == null || !renderer.enabled || renderer.forceRenderingOff || !renderer.gameObject.activeInHierarchy ||
                   renderer.GetComponentInParent<Part>() != part || filter.sharedMesh == null) continue;
                // Only submeshes whose material passes MonitorMaterials.Surface count; a mesh with
                // none selected adds nothing.
                bool[] selected = CraftMeshGeometry.VisibleSubmeshes(renderer.sharedMaterials, filter.sharedMesh.subMeshCount);
                if(!CraftMeshGeometry.Any(selected)) continue;
                Matrix4x4 matrix = frameFromWorld * filter.transform.localToWorldMatrix;
                // If reading the mesh fails, per-submesh bounding boxes stand in for it.
                try { AddMesh(snapshot.CraftGeometry, filter.sharedMesh, matrix, now, used, true, selected); }
                catch(Exception error) { WarnGeometry(error); AddMeshFallback(snapshot.CraftGeometry, filter.sharedMesh, matrix, selected); }
                }
                catch(Exception error) { snapshot.Craft.Approximate = true; WarnGeometry(error); }
            }
            foreach(SkinnedMeshRenderer skinned in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                try
                {
                if(skinned == null || !skinned.enabled || skinned.forceRenderingOff || !skinned.gameObject.activeInHierarchy ||
                   skinned.GetComponentInParent<Part>() != part || skinned.sharedMesh == null) continue;
                bool[] selected = CraftMeshGeometry.VisibleSubmeshes(skinned.sharedMaterials, skinned.sharedMesh.subMeshCount);
                if(!CraftMeshGeometry.Any(selected)) continue;
                // Skinned meshes are baked to their current pose into a temporary Mesh each pass
                // and never cached; finally destroys it even when baking fails.
                Mesh baked = new Mesh();
                try
                {
                    skinned.BakeMesh(baked);
                    AddMesh(snapshot.CraftGeometry, baked, frameFromWorld *
                        CraftMeshGeometry.BakedToWorld(skinned.transform.position, skinned.transform.rotation), now, used, false, selected);
                }
                catch(Exception error) { WarnGeometry(error); AddMeshFallback(snapshot.CraftGeometry, skinned.sharedMesh, frameFromWorld * skinned.transform.localToWorldMatrix, selected); }
                finally { UnityEngine.Object.Destroy(baked); }
                }
                catch(Exception error) { snapshot.Craft.Approximate = true; WarnGeometry(error); }
            }
        }

        /// <summary>
        /// Cached data is reused only when caching is on and the entry has the same Mesh object,
        /// vertex count, bounds and selection and was read at most 2 seconds earlier: read at 10.0,
        /// a Tick at 12.1 reuses it, one at 12.3 reads again.
        /// </summary>
        private void AddMesh(List<DimensionGeometry> target, Mesh mesh, Matrix4x4 matrix, float now, HashSet<int> used, bool cache, bool[] selected)
        {
            if(mesh == null || mesh.vertexCount == 0) return;
            // Unreadable meshes become boxes and are not marked used, so any cache entry for them
            // is pruned.
            if(!mesh.isReadable) { AddMeshFallback(target, mesh, matrix, selected); return; }
            int id = mesh.GetInstanceID();
            // Marked before the cache check, so a reused entry survives pruning too.
            used.Add(id);
            MeshData data;
            if(!cache || !_meshes.TryGetValue(id, out data) || data.Source != mesh ||
               data.Vertices.Length != mesh.vertexCount || data.Bounds != mesh.bounds || now - data.ReadAt > 2f ||
               !CraftMeshGeometry.SameSelection(data.Selection, selected))
            {
                data = new MeshData { Source = mesh, Vertices = mesh.vertices, Indices = CraftMeshGeometry.Triangles(mesh, selected),
                    Selection = selected, Bounds = mesh.bounds, ReadAt = now };
                if(cache) _meshes[id] = data;
            }
            target.Add(new DimensionGeometry { Vertices = data.Vertices, Indices = data.Indices, Matrix = matrix });
        }

        /// <summary>
        /// Adds one box per selected triangle submesh from that submesh's bounds, flagged
        /// approximate; other topologies are skipped.
        /// </summary>
        private static void AddMeshFallback(List<DimensionGeometry> target, Mesh mesh, Matrix4x4 matrix, bool[] selected)
        {
            for(int submesh = 0; submesh < mesh.subMeshCount && submesh < selected.Length; submesh++)
                if(!selected[submesh] || mesh.GetTopology(submesh) != MeshTopology.Triangles) continue;
                else AddFallback(target, mesh.GetSubMesh(submesh).bounds, matrix);
        }
        private static void AddFallback(List<DimensionGeometry> target, Bounds box, Matrix4x4 matrix)
        {
            Vector3[] vertices = new Vector3[8];
            int[] indices = new int[8];
            for(int i = 0; i < 8; i++)
            {
                // Bits of i pick the sign per axis: i = 5 (binary 101) gives +x, -y, +z from the
                // center.
                vertices[i] = box.center + Vector3.Scale(box.extents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                indices[i] = i;
            }
            target.Add(new DimensionGeometry { Vertices = vertices, Indices = indices, Matrix = matrix, Approximate = true });
        }

        /// <summary>
        /// Logs at most one warning between Invalidate calls, however many failures occur.
        /// </summary>
        private void WarnGeometry(Exception error)
        {
            if(_geometryWarningLogged) return;
            _geometryWarningLogged = true;
            DebugLog.WriteWarning("Part measurement geometry was estimated or skipped: " + error);
        }

        /// <summary>
        /// One cached mesh read: the arrays plus the values AddMesh checks to decide whether it is
        /// still current.
        /// </summary>
        private sealed class MeshData
        {
            internal Mesh Source;
            internal Vector3[] Vertices;
            internal int[] Indices;
            internal bool[] Selection;
            internal Bounds Bounds;
            internal float ReadAt;
        }
        /// <summary>
        /// Same as Invalidate: cancels and disposes the pending task's token source and clears
        /// cached state.
        /// </summary>
        public void Dispose() { Invalidate(); }
    }
}
