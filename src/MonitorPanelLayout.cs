/*
 * Enums for monitor background, explosion and display modes. Also a plain struct holding a panel's
 * layout measurements: heights, positions and widths for the preview, controls, mode row, body and
 * footer, plus whether the body scrolls.
 */
namespace Stencil
{
    public enum MonitorBackground { Solid, Transparent, Blueprint, Image }
    internal enum MonitorExplosionMode { Groups, Radial, Parts }
    public enum MonitorMode { Craft, Reference, Overlay, Compare }

    public struct MonitorPanelLayout
    {
        public float Height;
        public float PreviewHeight;
        public float BodyHeight;
        public float BodyContentHeight;
        public float PickerSize;
        public float Width;
        public float PreviewX;
        public float PreviewY;
        public float PreviewWidth;
        public float ControlsX;
        public float ControlsWidth;
        public float ModeY;
        public float BodyY;
        public float FooterY;
        public float SliderWidth;
        public bool Scrollable;
    }
}
