/*
 * Defines the dimension annotation modes and a small record of ruler edge choices.
 */
namespace Stencil
{
    public enum DimensionAnnotation { Hidden, Both, Craft, Reference }

    internal struct DimensionRulerEdges
    {
        internal bool PositiveX;
        internal bool PositiveZ;
        internal int HeightCorner;
    }
}
