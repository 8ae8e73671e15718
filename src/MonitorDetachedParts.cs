using System;
using UnityEngine;
using System.Collections.Generic;
namespace Stencil {
internal sealed class MonitorDetachedParts
{
    /// <summary>
    /// Reference identity, so lookups bypass any Equals or GetHashCode override on Part.
    /// </summary>
    private static readonly Identity Comparer = new Identity();
    private sealed class Identity : IEqualityComparer<Part>
    {
        public bool Equals(Part a, Part b) { return ReferenceEquals(a, b); }
        public int GetHashCode(Part part) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(part); }
    }
    internal readonly HashSet<Part> Parts = new HashSet<Part>(Comparer);
    private readonly HashSet<Part> _assembled = new HashSet<Part>(Comparer);
    private readonly Stack<Part> _pending = new Stack<Part>();

    // A part attached by the root mount is not detached merely because Unity
    // reparented its transform during launch pickup. The attachment graph alone
    // distinguishes an orphan from an ordinary staged/decoupled component. The
    // held root and its symmetry family remain detached, including before their
    // first attachment. Symmetry links do not imply detachment, so an already
    // assembled counterpart is not collected.
    internal void Collect(Part selected, bool placing, IList<Part> assembled,
                          Part craftRoot, IList<Part> editorParts)
    {
        Parts.Clear();
        _assembled.Clear();
        _pending.Clear();
        if (assembled != null)
            foreach (Part part in assembled) if (part != null) _assembled.Add(part);
        // Seeds are editor parts outside the assembly, never the craft root; the held part is
        // added only while placing.
        if (editorParts != null)
            foreach (Part part in editorParts)
                if (part != null && part != craftRoot && !_assembled.Contains(part)) _pending.Push(part);
        if (placing && selected != null && selected != craftRoot) _pending.Push(selected);
        while (_pending.Count > 0)
        {
            Part part = _pending.Pop();
            if (part == null || !Parts.Add(part)) continue;
            // Children are followed even when listed as assembled. Parts.Add refuses revisits, so
            // cycles end.
            if (part.children != null) foreach (Part child in part.children) _pending.Push(child);
            if (part.symmetryCounterparts != null)
                foreach (Part twin in part.symmetryCounterparts)
                    if (twin != null && !_assembled.Contains(twin)) _pending.Push(twin);
        }
    }
}
}
