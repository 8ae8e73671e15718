/*
 * Computes a per-part offset vector for an exploded view of a part tree, and provides helpers that
 * parse, clamp and cycle the explosion amount and mode. Plan either pushes each part away from the
 * centre of the combined bounds (Radial), or merges parts into groups with a union-find, links
 * each group to its parent part's group, and stacks each child group's offset on its parent's. In
 * Groups mode a part joins its parent's group unless a decoupler or docking module separates them;
 * in every other mode, including Parts, each part is its own group. PlanCache wraps Plan and
 * reuses the last result while parts, parents, sampled bounds, split flags, amount and mode stay
 * the same.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Stencil {
    internal static class MonitorExplosion {
        /// <summary>
        /// Compares by reference and hashes by object identity, bypassing UnityEngine.Object's
        /// overloaded equality, so every Part instance keeps a distinct key in the sets and
        /// dictionaries below.
        /// </summary>
        private sealed class Identity : IEqualityComparer<Part> {
            public bool Equals(Part a, Part b) { return (object)a == (object)b; }
            public int GetHashCode(Part part) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(part); }
        }
        private static readonly Identity Comparer = new Identity();
        /// <summary>
        /// Radial amounts run up to 3 and all other modes up to 2; Offset separately clamps step
        /// lengths to 2.
        /// </summary>
        internal static float MaximumAmount(MonitorExplosionMode mode) { return mode == MonitorExplosionMode.Radial ? 3f : 2f; }
        /// <summary>
        /// Converts an amount to a 0..1 fraction of the mode's maximum; NaN or infinity yields 0
        /// rather than propagating.
        /// </summary>
        internal static float Ratio(float amount, MonitorExplosionMode mode) {
            return float.IsNaN(amount)||float.IsInfinity(amount)?0f:Math.Max(0f,Math.Min(1f,amount/MaximumAmount(mode)));
        }
        /// <summary>
        /// Keeps the same fraction across modes, e.g. 1.5 in Groups is 0.75 of 2, which becomes
        /// 2.25 in Radial.
        /// </summary>
        internal static float RemapAmount(float amount, MonitorExplosionMode from, MonitorExplosionMode to) {
            return Ratio(amount,from)*MaximumAmount(to);
        }
        /// <summary>
        /// Prefers the stored 0..1 ratio text. It falls back to an older absolute value, then to 0
        /// when neither string parses to a finite number.
        /// </summary>
        internal static float ReadAmount(MonitorExplosionMode mode, string ratioText, string legacyText) {
            float value;
            if (float.TryParse(ratioText, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out value) &&
                !float.IsNaN(value) && !float.IsInfinity(value))
                return Math.Max(0f,Math.Min(1f,value))*MaximumAmount(mode);
            if (float.TryParse(legacyText, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out value) &&
                !float.IsNaN(value) && !float.IsInfinity(value)) {
                // Older absolute values were measured against 6 for Radial and 2 otherwise, e.g. a
                // legacy Radial 3 becomes 0.5 of 3, which is 1.5.
                float oldRange=mode==MonitorExplosionMode.Radial?6f:2f;
                return Math.Max(0f,Math.Min(1f,value/oldRange))*MaximumAmount(mode);
            }
            return 0f;
        }
        internal static MonitorExplosionMode ReadMode(string text) {
            MonitorExplosionMode mode;
            // Numeric strings also parse, so the integer range check rejects out-of-range values;
            // anything rejected becomes Groups.
            return Enum.TryParse(text,out mode)&&(int)mode>=0&&(int)mode<=2
                ?mode
                :MonitorExplosionMode.Groups;
        }
        internal static MonitorExplosionMode NextMode(MonitorExplosionMode mode) {
            // Cycles Groups to Radial to Parts and back; any unlisted value goes to Groups.
            switch(mode) {
                case MonitorExplosionMode.Radial: return MonitorExplosionMode.Parts;
                case MonitorExplosionMode.Groups: return MonitorExplosionMode.Radial;
                default: return MonitorExplosionMode.Groups;
            }
        }
        internal static Vector3 Offset(Vector3 center, Vector3 root, float amount) {
            // Unit direction from root to center times the amount clamped to 0..2. Unity's
            // normalized returns the zero vector for a near-zero difference, giving no offset.
            return (center-root).normalized*Math.Max(0f,Math.Min(2f,amount));
        }
        internal static Vector3 PartCenter(Part part) { return PartBounds(part).center; }
        // Use actual rendered geometry instead of collider bounds. A capsule,
        // large aerodynamic guard or offset mesh otherwise receives a separation
        // distance that has nothing in common with the visible model.  Disabled
        // or inactive meshes and meshes of other parts cannot inflate the body
        // dimensions of their owning part.
        internal static Bounds PartBounds(Part part) {
            bool found=false; Bounds result=default(Bounds);
            // Prefers the "model" child so renderers elsewhere under the part are ignored when
            // that child exists.
            Transform model=part.transform.Find("model");
            foreach(Renderer renderer in (model!=null?model:part.transform).GetComponentsInChildren<Renderer>(true)) {
                if(renderer==null||(!(renderer is MeshRenderer)&&!(renderer is SkinnedMeshRenderer))
                        ||!renderer.enabled||!renderer.gameObject.activeInHierarchy
                        ||renderer.forceRenderingOff||renderer.GetComponentInParent<Part>()!=part
                        ||!MonitorMaterials.HasSurface(renderer.sharedMaterials)) continue;
                if(!found){result=renderer.bounds; found=true;}
                else result.Encapsulate(renderer.bounds);
            }
            // With no qualifying renderer, a zero-size box at the part's position stands in, so
            // PartCenter still returns the part position.
            return found?result:new Bounds(part.transform.position,Vector3.zero);
        }
        private sealed class Group {
            internal Bounds Bounds; internal bool HasBounds;
            internal Vector3 Offset, Direction;
            /// <summary>
            /// Index of the parent group's root, or -1 when the group has no parent inside the
            /// plan.
            /// </summary>
            internal int Parent=-1;
            /// <summary>
            /// 0 means not visited, 1 means on the chain currently being walked, and 2 means Offset
            /// is final.
            /// </summary>
            internal byte State;
        }
        // Preserve order/group decisions and offset vectors unless the tree,
        // a sampled bounds, the amount or the mode changes.
        internal sealed class PlanCache {
            private readonly List<Part> _parts=new List<Part>(), _parents=new List<Part>();
            private readonly List<Bounds> _bounds=new List<Bounds>();
            private readonly List<bool> _splits=new List<bool>();
            private readonly HashSet<Part> _seen=new HashSet<Part>(Comparer);
            private readonly Dictionary<Part,int> _index=new Dictionary<Part,int>(Comparer);
            /// <summary>
            /// Looks up the bounds cached by Update, so Plan never calls the caller's bounds
            /// callback a second time for the same pass.
            /// </summary>
            private readonly Func<Part,Bounds> _sampledBounds;
            private Dictionary<Part,Vector3> _plan;
            private float _amount;
            private MonitorExplosionMode _mode;
            internal PlanCache() { _sampledBounds=part=>_bounds[_index[part]]; }
            internal Dictionary<Part,Vector3> Update(IList<Part> input,Func<Part,Bounds> bounds,float amount,MonitorExplosionMode mode) {
                // float.Equals treats NaN as equal to NaN, so a NaN amount does not force a new
                // plan on every call.
                bool changed=_plan==null||!_amount.Equals(amount)||_mode!=mode,reordered=false;
                int n=0;
                _seen.Clear();
                foreach(Part part in input) {
                    // Null and repeated parts are skipped, so n counts distinct parts and cache
                    // slot n is compared with the n-th distinct part.
                    if((object)part==null||!_seen.Add(part)) continue;
                    Bounds b=bounds(part); Part parent=part.parent;
                    if(n==_parts.Count) {
                        _parts.Add(part); _parents.Add(parent); _bounds.Add(b); _splits.Add(false);
                        changed=reordered=true;
                    } else {
                        // Any change of part at a slot invalidates _index. A changed parent or
                        // bounds only forces a new plan.
                        if((object)_parts[n]!=(object)part) changed=reordered=true;
                        if((object)_parents[n]!=(object)parent||!_bounds[n].Equals(b)) changed=true;
                        _parts[n]=part; _parents[n]=parent; _bounds[n]=b;
                    }
                    n++;
                }
                // Drops slots left over from a longer previous input; this counts as reordering so
                // _index loses the stale parts.
                if(n<_parts.Count) {
                    int removed=_parts.Count-n;
                    _parts.RemoveRange(n,removed); _parents.RemoveRange(n,removed);
                    _bounds.RemoveRange(n,removed); _splits.RemoveRange(n,removed);
                    changed=reordered=true;
                }
                // _index must be rebuilt before the split pass below, which uses it to test
                // whether a parent is part of the input.
                if(reordered) {
                    _index.Clear();
                    for(int i=0;i<_parts.Count;i++) _index.Add(_parts[i],i);
                }
                for(int i=0;i<_parts.Count;i++) {
                    Part p=_parents[i];
                    // Split flags are recomputed every call because a decoupler or docking state
                    // can change without any change to the tree or bounds; outside Groups mode
                    // they are all false.
                    bool split=mode==MonitorExplosionMode.Groups&&(object)p!=null&&_index.ContainsKey(p)&&SplitsConnection(p,_parts[i]);
                    if(_splits[i]!=split) changed=true;
                    _splits[i]=split;
                }
                if(changed) {
                    _plan=MonitorExplosion.Plan(_parts,_sampledBounds,amount,mode);
                    _amount=amount; _mode=mode;
                }
                // The same dictionary instance is returned until some change triggers a new plan.
                return _plan;
            }
            internal void Clear() {
                _parts.Clear(); _parents.Clear(); _bounds.Clear(); _splits.Clear();
                // Nulling _plan guarantees the next Update replans even if the same input is
                // supplied.
                _seen.Clear(); _index.Clear(); _plan=null;
            }
        }
        private static Part Attached(Part part,string id) {
            // "srf" or the surface node's own id selects the surface-attached part. Other ids are
            // matched against the stack nodes, and the first matching node wins.
            if (string.IsNullOrEmpty(id)) return null;
            if (part.srfAttachNode!=null && (id=="srf"||part.srfAttachNode.id==id)) return part.srfAttachNode.attachedPart;
            if (part.attachNodes!=null)
                foreach (AttachNode node in part.attachNodes) if (node!=null&&node.id==id) return node.attachedPart;
            return null;
        }
        /// <summary>
        /// True when one of part's modules releases the connection to neighbor; continue keeps a
        /// decoupler module from also being tested as a docking node.
        /// </summary>
        private static bool Cuts(Part part,Part neighbor) {
            if(part.Modules==null) return false;
            foreach(PartModule module in part.Modules) {
                ModuleDecouplerBase decoupler=module as ModuleDecouplerBase;
                if((object)decoupler!=null) {
                    // Classic decouplers mount the selected payload on their
                    // explosive node. Omni decouplers release on every physical
                    // attachment, including any booster attached to the nose.
                    if(decoupler.isOmniDecoupler||(object)Attached(part,decoupler.explosiveNodeID)==(object)neighbor) return true;
                    continue;
                }
                ModuleDockingNode dock=module as ModuleDockingNode;
                // A docking module separates neighbor when it is attached through the reference
                // attach node or the reference node, or when it owns the docked other node.
                if((object)dock!=null&&((object)Attached(part,dock.referenceAttachNode)==(object)neighbor||
                        dock.referenceNode!=null&&(object)dock.referenceNode.attachedPart==(object)neighbor||
                        (object)dock.otherNode!=null&&(object)dock.otherNode.part==(object)neighbor)) return true;
            }
            return false;
        }
        /// <summary>
        /// Checks both sides, because the separating module may be on either the parent or the
        /// child.
        /// </summary>
        internal static bool SplitsConnection(Part a,Part b) { return Cuts(a,b)||Cuts(b,a); }
        private static int Root(int[] parents,int i) {
            // Union-find lookup with path halving; each step re-points a node to its grandparent,
            // which shortens later lookups.
            while(parents[i]!=i) { parents[i]=parents[parents[i]]; i=parents[i]; }
            return i;
        }
        internal static Dictionary<Part,Vector3> Plan(IList<Part> input,Func<Part,Bounds> bounds,float amount,MonitorExplosionMode mode) {
            // Identity, not UnityEngine.Object equality: destroyed parts compare
            // equal to null and would otherwise deduplicate unrelated removals.
            Dictionary<Part,Vector3> result=new Dictionary<Part,Vector3>(Comparer);
            Dictionary<Part,int> index=new Dictionary<Part,int>(Comparer);
            List<Part> parts=new List<Part>();
            List<Bounds> samples=new List<Bounds>();
            foreach(Part part in input) {
                if((object)part==null||index.ContainsKey(part)) continue;
                index.Add(part,parts.Count); parts.Add(part); samples.Add(bounds(part));
            }
            // An empty or all-null input yields an empty plan.
            if(parts.Count==0) return result;
            if(mode==MonitorExplosionMode.Radial) {
                Bounds combined=samples[0];
                for(int i=1;i<samples.Count;i++) combined.Encapsulate(samples[i]);
                Vector3 center=combined.center;
                float radial=Math.Max(0f,Math.Min(MaximumAmount(mode),amount));
                // The amount is clamped to 0..3 and scales the offset from the overall centre,
                // e.g. a part 2 m right of centre with amount 1.5 moves 3 m right.
                for(int i=0;i<parts.Count;i++) result[parts[i]]=(samples[i].center-center)*radial;
                return result;
            }
            int root=0;
            // The root is the first part whose parent is missing or outside the input; if every
            // parent is inside, index 0 is used.
            for(int i=0;i<parts.Count;i++)
                if((object)parts[i].parent==null||!index.ContainsKey(parts[i].parent)) { root=i; break; }
            int[] parents=new int[parts.Count];
            for(int i=0;i<parents.Length;i++) parents[i]=i;
            if(mode==MonitorExplosionMode.Groups) {
                for(int i=0;i<parts.Count;i++) {
                    int parent;
                    if((object)parts[i].parent!=null&&index.TryGetValue(parts[i].parent,out parent)&&
                            !SplitsConnection(parts[parent],parts[i])) parents[Root(parents,i)]=Root(parents,parent);
                }
            }
            Dictionary<int,Group> groups=new Dictionary<int,Group>();
            for(int i=0;i<parts.Count;i++) {
                int d=Root(parents,i); Group group;
                if(!groups.TryGetValue(d,out group)) { group=new Group(); groups.Add(d,group); }
                if(!group.HasBounds) { group.Bounds=samples[i]; group.HasBounds=true; }
                else group.Bounds.Encapsulate(samples[i]);
            }
            // Links each group to the group of a part's parent. If several parts of one group have
            // outside parents, the last in input order wins.
            for(int i=0;i<parts.Count;i++) {
                int parent;
                if((object)parts[i].parent==null||!index.TryGetValue(parts[i].parent,out parent)) continue;
                int child=Root(parents,i),parentGroup=Root(parents,parent);
                if(child==parentGroup) continue;
                groups[child].Parent=parentGroup;
                // Groups mode uses an axis-aligned release direction; other modes use the raw
                // centre-to-centre vector.
                groups[child].Direction=mode==MonitorExplosionMode.Groups?
                    ReleaseDirection(samples[parent],samples[i]):
                    samples[i].center-samples[parent].center;
            }
            int rootGroup=Root(parents,root);
            Vector3 groupRoot=groups[rootGroup].Bounds.center;
            List<int> path=new List<int>();
            foreach(KeyValuePair<int,Group> item in groups) {
                path.Clear();
                // Walks up the parent chain through unvisited groups, marking them 1, and stops at
                // a group already seen or with no parent, so a cycle cannot loop forever.
                for(int d=item.Key;d>=0&&groups[d].State==0;d=groups[d].Parent) { path.Add(d); groups[d].State=1; }
                for(int k=path.Count-1;k>=0;k--) {
                    Group group=groups[path[k]];
                    int parent=group.Parent;
                    // With no resolved parent (a top group, or a parent still marked 1 in a
                    // cycle), the group moves radially from the root group's centre; the root
                    // group itself stays put.
                    if(parent<0||groups[parent].State!=2) group.Offset=path[k]==rootGroup?
                        Vector3.zero:Offset(group.Bounds.center,groupRoot,amount);
                    else {
                        // Each child group moves one clamped step past its parent, e.g. with
                        // amount 1, stages stacked along +y get (0,1,0), then (0,2,0).
                        Vector3 seed=group.Direction;
                        // Falls back from the release direction to the centre difference, then to
                        // up, so normalizing never yields zero.
                        if(seed.sqrMagnitude<1e-6f) seed=group.Bounds.center-groups[parent].Bounds.center;
                        if(seed.sqrMagnitude<1e-6f) seed=Vector3.up;
                        group.Offset=groups[parent].Offset+Offset(seed,Vector3.zero,amount);
                    }
                    group.State=2;
                }
            }
            for(int i=0;i<parts.Count;i++) result[parts[i]]=groups[Root(parents,i)].Offset;
            return result;
        }
        private static Vector3 ReleaseDirection(Bounds parent,Bounds child) {
            // Picks the single axis that best explains how child sits off parent, and returns a
            // unit vector along it with delta's sign.
            Vector3 delta=child.center-parent.center;
            Vector3 span=child.extents+parent.extents;
            int axis=-1;
            float best=float.NegativeInfinity;
            for(int i=0;i<3;i++) {
                if(Math.Abs(delta[i])<1e-6f) continue;
                float gap=Math.Abs(delta[i])-span[i];
                // A separated axis scores 1 plus its gap, which always beats an overlapping axis
                // scoring its overlap fraction below 1. For example, delta (0,3,0.5) with combined
                // extents 2 per axis gives y a score of 2 and z 0.25, so the result is up.
                float score=gap>=0f?1f+gap:Math.Abs(delta[i])/Math.Max(1e-4f,span[i]);
                if(score>best) { best=score; axis=i; }
            }
            // Every component of delta is near zero, so there is no axis to prefer.
            if(axis<0) return Vector3.up;
            Vector3 result=Vector3.zero;
            result[axis]=Math.Sign(delta[axis]); return result;
        }
    }
}
