/*
 * Turns pinch input on Windows into zoom samples for a viewport rectangle. SetViewport subclasses
 * the active window once and enables capture. OnMessage then runs in that window's message
 * handling: it tracks the physical Ctrl keys and queues a Sample for each Ctrl-flagged wheel
 * message sent without a held Ctrl and for each step of a zoom gesture. TryRead drains that queue
 * and reports any failure caught in the callback. Suspend stops capture and drops queued samples
 * until SetViewport runs again, and Dispose removes the subclass.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Stencil
{
    internal sealed class MonitorNativeZoom : IDisposable
    {
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate IntPtr Subclass(IntPtr window, uint message, UIntPtr wParam, IntPtr lParam, UIntPtr id, UIntPtr data);
        [DllImport("comctl32.dll")] static extern bool SetWindowSubclass(IntPtr window, Subclass callback, UIntPtr id, UIntPtr data);
        [DllImport("comctl32.dll")] static extern bool RemoveWindowSubclass(IntPtr window, Subclass callback, UIntPtr id);
        [DllImport("comctl32.dll")] static extern IntPtr DefSubclassProc(IntPtr window, uint message, UIntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] static extern IntPtr GetActiveWindow();
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr window, out NativeRect rect);
        [DllImport("user32.dll")] static extern bool ScreenToClient(IntPtr window, ref Point point);
        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll")] static extern bool GetCurrentInputMessageSource(out MessageSource source);
        [DllImport("user32.dll")] static extern bool GetGestureInfo(IntPtr handle, ref Gesture gesture);
        [DllImport("user32.dll")] static extern bool CloseGestureInfoHandle(IntPtr handle);
        /// <summary>
        /// Holds every instance whose subclass is installed, which keeps it and its _callback
        /// delegate reachable while the window can still call into it.
        /// </summary>
        static readonly HashSet<MonitorNativeZoom> Active = new HashSet<MonitorNativeZoom>();
        static readonly UIntPtr Id = new UIntPtr(0x53545A4D);
        /// <summary>
        /// The same delegate goes to SetWindowSubclass and RemoveWindowSubclass, because the
        /// subclass is identified by callback and Id together.
        /// </summary>
        readonly Subclass _callback;
        IntPtr _window;
        Rect _viewport;
        float _screenWidth;
        float _screenHeight;
        bool _enabled;
        bool _failed;
        /// <summary>
        /// State of a zoom gesture in progress: whether it has begun, and the last distance seen
        /// between the touch points.
        /// </summary>
        bool _zooming;
        /// <summary>
        /// Set from hardware keyboard messages, so that a Ctrl flag caused by a real key press is
        /// not taken for a pinch.
        /// </summary>
        bool _leftControl;
        bool _rightControl;
        Exception _error;
        ulong _distance;
        readonly Queue<Sample> _pending = new Queue<Sample>();

        /// <summary>
        /// Scale is a ratio of touch-point distances and Wheel is in wheel notches; each sample
        /// fills only one of them.
        /// </summary>
        internal struct Sample { internal float Scale; internal float Wheel; }
        struct Point { internal int X, Y; }
        struct NativeRect { internal int Left, Top, Right, Bottom; }
        /// <summary>
        /// Matches the Win32 GESTUREINFO layout that GetGestureInfo fills, and Size must be set
        /// before the call.
        /// </summary>
        struct Gesture
        {
            internal uint Size;
            internal uint Flags;
            internal uint Id;
            internal IntPtr Target;
            internal short X;
            internal short Y;
            internal uint Instance;
            internal uint Sequence;
            internal ulong Arguments;
            internal uint Extra;
        }
        struct MessageSource { internal uint Device, Origin; }

        internal MonitorNativeZoom() { _callback = OnMessage; }

        internal void SetViewport(Rect viewport, int width, int height)
        {
            // Outside Windows NT, or after a failed attempt, nothing is stored and capture stays
            // off.
            if (_failed || Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            _viewport = viewport;
            _screenWidth = Math.Max(1, width);
            _screenHeight = Math.Max(1, height);
            // The subclass is installed on the first call that finds an active window; if none is
            // active, the call returns disabled and tries again next time.
            if (_window == IntPtr.Zero)
            {
                try
                {
                    var window = GetActiveWindow();
                    if (window == IntPtr.Zero) return;
                    if (!SetWindowSubclass(window, _callback, Id, UIntPtr.Zero))
                    {
                        _failed = true;
                        return;
                    }
                    _window = window;
                    Active.Add(this);
                }
                catch (Exception exception)
                {
                    _failed = true;
                    DebugLog.WriteWarning("Monitor gesture input unavailable. " + exception.Message);
                    return;
                }
            }
            // Re-enabling seeds the left (0xA2) and right (0xA3) Ctrl flags from the live key
            // state, where the high bit means held, because key messages were ignored while
            // disabled.
            if (!_enabled)
            {
                _leftControl = (GetAsyncKeyState(0xA2) & 0x8000) != 0;
                _rightControl = (GetAsyncKeyState(0xA3) & 0x8000) != 0;
            }
            _enabled = true;
        }

        /// <summary>
        /// Example: a Ctrl-flagged wheel from a touchpad (16) with no Ctrl held counts as a pinch;
        /// the same message with Ctrl held, or from a pen (8), does not.
        /// </summary>
        internal static bool PinchWheel(uint device, bool controlFlag, bool heldControl)
        {
            if (!controlFlag || heldControl) return false;
            switch (device)
            {
                case 0: // unavailable
                case 2: // mouse
                case 4: // touch
                case 16: // touchpad
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// ScreenToClient rewrites point in place. Example: a client area 1920 wide with a screen
        /// width of 960 maps client X 400 to 200 before the _viewport test.
        /// </summary>
        bool Contains(IntPtr window, ref Point point)
        {
            NativeRect client;
            if (!ScreenToClient(window, ref point) || !GetClientRect(window, out client)) return false;
            var clientWidth = client.Right - client.Left;
            var clientHeight = client.Bottom - client.Top;
            return clientWidth > 0 && clientHeight > 0
                && _viewport.Contains(new Vector2(point.X * _screenWidth / clientWidth, point.Y * _screenHeight / clientHeight));
        }

        IntPtr OnMessage(IntPtr window, uint message, UIntPtr wParam, IntPtr lParam, UIntPtr id, UIntPtr data)
        {
            try
            {
                // WM_NCDESTROY removes the subclass and resets state, and the message still
                // reaches DefSubclassProc below.
                if (message == 0x0082)
                {
                    RemoveWindowSubclass(window, _callback, Id);
                    _window = IntPtr.Zero;
                    Suspend();
                    Active.Remove(this);
                }
                if (_enabled && GetForegroundWindow() == window)
                {
                    // Ctrl key down or up messages, including the system-key forms; only a
                    // hardware keyboard source updates the flags.
                    if (message == 0x0100 || message == 0x0101 || message == 0x0104 || message == 0x0105)
                    {
                        var key = wParam.ToUInt64();
                        MessageSource source;
                        if ((key == 0x11 || key == 0xA2 || key == 0xA3)
                            && GetCurrentInputMessageSource(out source)
                            && source.Device == 1 && source.Origin == 1)
                        {
                            var down = message == 0x0100 || message == 0x0104;
                            // Right Ctrl arrives either as 0xA3 or as generic Ctrl (0x11) with the
                            // extended-key bit 24 set in lParam.
                            if (key == 0xA3 || (key == 0x11 && (lParam.ToInt64() & 0x01000000L) != 0))
                                _rightControl = down;
                            else _leftControl = down;
                        }
                    }
                    else if (message == 0x020A)
                    {
                        var value = wParam.ToUInt64();
                        var controlFlag = (value & 0x0008) != 0;
                        // A flag is cleared once its key is no longer physically down, so a missed
                        // key-up cannot leave a stale Ctrl that blocks pinches.
                        if ((GetAsyncKeyState(0xA2) & 0x8000) == 0) _leftControl = false;
                        if ((GetAsyncKeyState(0xA3) & 0x8000) == 0) _rightControl = false;
                        var heldControl = _leftControl || _rightControl;
                        MessageSource source;
                        if (controlFlag && GetCurrentInputMessageSource(out source) && PinchWheel(source.Device, controlFlag, heldControl))
                        {
                            var packed = lParam.ToInt64();
                            // Screen coordinates are packed as signed 16-bit halves, so a position
                            // left of or above the primary monitor stays negative.
                            var cursor = new Point { X = (short)(packed & 0xFFFF), Y = (short)((packed >> 16) & 0xFFFF) };
                            if (Contains(window, ref cursor))
                            {
                                // The signed delta is in the high word, and 120 is one notch, so
                                // -240 gives Wheel -2. Returning zero keeps the message from
                                // DefSubclassProc.
                                var wheel = (short)((value >> 16) & 0xFFFF);
                                _pending.Enqueue(new Sample { Wheel = wheel / 120f });
                                return IntPtr.Zero;
                            }
                        }
                    }
                    else if (message == 0x0119)
                    {
                        // For a WM_GESTURE message, id 3 is zoom and the low 32 bits of Arguments
                        // hold the distance between the touch points.
                        var gesture = new Gesture { Size = (uint)Marshal.SizeOf(typeof(Gesture)) };
                        if (GetGestureInfo(lParam, ref gesture) && gesture.Id == 3)
                        {
                            var cursor = new Point { X = gesture.X, Y = gesture.Y };
                            // Once a zoom has begun, it is tracked even if its centre leaves the
                            // viewport.
                            if (_zooming || Contains(window, ref cursor))
                            {
                                var distance = gesture.Arguments & 0xFFFFFFFFUL;
                                // The begin flag (1), or any message outside a tracked zoom, only
                                // sets the baseline distance; end flag 4 closes the zoom.
                                if ((gesture.Flags & 1) != 0 || !_zooming)
                                {
                                    _zooming = true;
                                    _distance = distance;
                                }
                                else if (distance > 0)
                                {
                                    // Example: distance 200 then 250 queues Scale 0.8. A zero
                                    // baseline queues nothing but still takes the new distance.
                                    if (_distance > 0) _pending.Enqueue(new Sample { Scale = (float)_distance / distance });
                                    _distance = distance;
                                }
                                if ((gesture.Flags & 4) != 0) _zooming = false;
                                CloseGestureInfoHandle(lParam);
                                return IntPtr.Zero;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Any failure turns capture off for good, and TryRead logs it later, outside the
                // callback.
                _error = exception;
                _enabled = false;
                _failed = true;
                _pending.Clear();
            }
            return DefSubclassProc(window, message, wParam, lParam);
        }

        internal bool TryRead(out Sample sample)
        {
            if (_error != null)
            {
                DebugLog.WriteWarning("Monitor gesture input stopped. " + _error.Message);
                _error = null;
            }
            sample = default(Sample);
            // Samples come out in arrival order; an empty queue gives false and a default sample.
            if (_pending.Count == 0) return false;
            sample = _pending.Dequeue();
            return true;
        }

        /// <summary>
        /// The subclass stays installed, and SetViewport turns capture back on.
        /// </summary>
        internal void Suspend()
        {
            _enabled = false;
            _zooming = false;
            _distance = 0;
            _pending.Clear();
        }

        public void Dispose()
        {
            Suspend();
            // _window and Active are cleared only when there was no subclass or removing it
            // succeeded.
            if (_window == IntPtr.Zero || RemoveWindowSubclass(_window, _callback, Id))
            {
                _window = IntPtr.Zero;
                Active.Remove(this);
            }
        }
    }
}
