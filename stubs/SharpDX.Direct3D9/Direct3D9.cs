// Stand-in for SharpDX.Direct3D9 (not served on NuGet here): only the members this app calls.
// Each call goes to the system's d3d9.dll through the COM interface's vtable slot.
using System;
using System.Runtime.InteropServices;
using SharpDX.Mathematics.Interop;

namespace SharpDX.Direct3D9
{
    /// <summary>
    /// Only Unknown is named here, so any other format has to come from D3DX.MakeFourCC or a cast.
    /// SharpDX names each D3DFORMAT value.
    /// </summary>
    public enum Format { Unknown = 0 }

    public enum DeviceType { Hardware = 1 }

    [Flags]
    public enum CreateFlags
    {
        None = 0,
        Multithreaded = 0x4,
        PureDevice = 0x10,
        SoftwareVertexProcessing = 0x20,
        HardwareVertexProcessing = 0x40
    }

    [Flags]
    public enum DeviceCaps
    {
        HWTransformAndLight = 0x10000,
        PureDevice = 0x100000
    }

    public enum SwapEffect { Discard = 1 }

    public enum Pool { Default = 0 }

    [Flags]
    public enum Usage { None = 0 }

    [Flags]
    public enum LockFlags { None = 0 }

    public enum TextureFilter { Linear = 2 }

    public static class D3DX
    {
        public static Format MakeFourCC(byte c1, byte c2, byte c3, byte c4) => (Format)(c1 | (c2 << 8) | (c3 << 16) | (c4 << 24));
    }

    /// <summary>D3DDISPLAYMODEEX.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DisplayModeEx
    {
        internal int Size;
        public int Width;
        public int Height;
        public int RefreshRate;
        public Format Format;
        public int ScanLineOrdering;
    }

    /// <summary>D3DLOCKED_RECT.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DataRectangle
    {
        public int Pitch;
        public IntPtr DataPointer;
    }

    /// <summary>D3DPRESENT_PARAMETERS.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PresentParameters
    {
        public int BackBufferWidth;
        public int BackBufferHeight;
        public Format BackBufferFormat;
        public int BackBufferCount;
        public int MultiSampleType;
        public int MultiSampleQuality;
        public SwapEffect SwapEffect;
        public IntPtr DeviceWindowHandle;
        public bool Windowed;
        public bool EnableAutoDepthStencil;
        public Format AutoDepthStencilFormat;
        public int PresentFlags;
        public int FullScreenRefreshRateInHz;
        public int PresentationInterval;
    }

    /// <summary>
    /// Only DeviceCaps is filled in by GetDeviceCaps here. SharpDX's Capabilities carries every
    /// field of D3DCAPS9.
    /// </summary>
    public struct Capabilities
    {
        public DeviceCaps DeviceCaps;
    }

    internal static class Vtbl
    {
        /// <summary>The method in the given vtable slot of a COM object, as a T.</summary>
        internal static T Get<T>(ComObject comObject, int slot) where T : Delegate
        {
            var vtable = Marshal.ReadIntPtr(comObject.NativePointer);
            return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(vtable, slot * IntPtr.Size));
        }
    }

    public class Direct3DEx : ComObject
    {
        private const int SdkVersion = 32;
        private const int DevCapsOffset = 28;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetDeviceCapsFn(IntPtr self, int adapter, DeviceType type, IntPtr caps);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetAdapterDisplayModeExFn(IntPtr self, int adapter, ref DisplayModeEx mode, IntPtr rotation);

        [DllImport("d3d9.dll")]
        private static extern int Direct3DCreate9Ex(int sdkVersion, out IntPtr direct3D);

        public Direct3DEx() : base(Create())
        {
        }

        private static IntPtr Create()
        {
            new Result(Direct3DCreate9Ex(SdkVersion, out var pointer)).CheckError();
            return pointer;
        }

        public DisplayModeEx GetAdapterDisplayModeEx(int adapter)
        {
            var mode = new DisplayModeEx { Size = Marshal.SizeOf<DisplayModeEx>() };
            new Result(Vtbl.Get<GetAdapterDisplayModeExFn>(this, 19)(NativePointer, adapter, ref mode, IntPtr.Zero)).CheckError();
            return mode;
        }

        public Capabilities GetDeviceCaps(int adapter, DeviceType type)
        {
            // D3DCAPS9 is about 300 bytes; only DevCaps is read.
            var caps = Marshal.AllocHGlobal(1024);
            try
            {
                new Result(Vtbl.Get<GetDeviceCapsFn>(this, 14)(NativePointer, adapter, type, caps)).CheckError();
                return new Capabilities { DeviceCaps = (DeviceCaps)Marshal.ReadInt32(caps, DevCapsOffset) };
            }
            finally
            {
                Marshal.FreeHGlobal(caps);
            }
        }
    }

    public class DeviceEx : ComObject
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CreateDeviceExFn(IntPtr self, int adapter, DeviceType type, IntPtr focusWindow, CreateFlags flags,
            ref PresentParameters presentParameters, IntPtr fullscreenDisplayMode, out IntPtr device);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetBackBufferFn(IntPtr self, int swapChain, int backBuffer, int type, out IntPtr surface);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int StretchRectFn(IntPtr self, IntPtr source, IntPtr sourceRect, IntPtr destination, IntPtr destinationRect, TextureFilter filter);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int ColorFillFn(IntPtr self, IntPtr surface, IntPtr rect, int color);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SceneFn(IntPtr self);

        public DeviceEx(Direct3DEx direct3D, int adapter, DeviceType deviceType, IntPtr controlHandle, CreateFlags createFlags,
            PresentParameters presentParameters) : base(Create(direct3D, adapter, deviceType, controlHandle, createFlags, presentParameters))
        {
        }

        private static IntPtr Create(Direct3DEx direct3D, int adapter, DeviceType deviceType, IntPtr controlHandle, CreateFlags createFlags,
            PresentParameters presentParameters)
        {
            new Result(Vtbl.Get<CreateDeviceExFn>(direct3D, 20)(direct3D.NativePointer, adapter, deviceType, controlHandle, createFlags,
                ref presentParameters, IntPtr.Zero, out var device)).CheckError();
            return device;
        }

        /// <summary>A mono back buffer of the swap chain.</summary>
        public Surface GetBackBuffer(int swapChain, int backBuffer)
        {
            new Result(Vtbl.Get<GetBackBufferFn>(this, 18)(NativePointer, swapChain, backBuffer, 0, out var surface)).CheckError();
            return new Surface(surface);
        }

        /// <summary>Fills the whole surface.</summary>
        public void ColorFill(Surface surface, RawColorBGRA color)
        {
            var argb = (color.A << 24) | (color.R << 16) | (color.G << 8) | color.B;
            new Result(Vtbl.Get<ColorFillFn>(this, 35)(NativePointer, surface.NativePointer, IntPtr.Zero, argb)).CheckError();
        }

        /// <summary>Copies the whole source onto the whole destination, scaling and converting the format.</summary>
        public void StretchRectangle(Surface sourceSurface, Surface destSurface, TextureFilter filter)
        {
            new Result(Vtbl.Get<StretchRectFn>(this, 34)(NativePointer, sourceSurface.NativePointer, IntPtr.Zero, destSurface.NativePointer,
                IntPtr.Zero, filter)).CheckError();
        }

        public void BeginScene() => new Result(Vtbl.Get<SceneFn>(this, 41)(NativePointer)).CheckError();

        public void EndScene() => new Result(Vtbl.Get<SceneFn>(this, 42)(NativePointer)).CheckError();
    }

    public class Surface : ComObject
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CreateOffscreenPlainSurfaceExFn(IntPtr self, int width, int height, Format format, Pool pool,
            out IntPtr surface, IntPtr sharedHandle, Usage usage);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int LockRectFn(IntPtr self, out DataRectangle lockedRect, IntPtr rect, LockFlags flags);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int UnlockRectFn(IntPtr self);

        public Surface(IntPtr nativePointer) : base(nativePointer)
        {
        }

        public static Surface CreateOffscreenPlainEx(DeviceEx device, int width, int height, Format format, Pool pool, Usage usage)
        {
            new Result(Vtbl.Get<CreateOffscreenPlainSurfaceExFn>(device, 130)(device.NativePointer, width, height, format, pool,
                out var surface, IntPtr.Zero, usage)).CheckError();
            return new Surface(surface);
        }

        /// <summary>Locks the whole surface.</summary>
        public DataRectangle LockRectangle(LockFlags flags)
        {
            new Result(Vtbl.Get<LockRectFn>(this, 13)(NativePointer, out var lockedRect, IntPtr.Zero, flags)).CheckError();
            return lockedRect;
        }

        public void UnlockRectangle() => new Result(Vtbl.Get<UnlockRectFn>(this, 14)(NativePointer)).CheckError();
    }
}
