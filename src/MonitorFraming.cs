/*
 * Plain data holding span, distance and radius values for framing a monitor.
 */
namespace Stencil
{
    public struct MonitorFraming { public float Span, Distance, Radius; }
}
