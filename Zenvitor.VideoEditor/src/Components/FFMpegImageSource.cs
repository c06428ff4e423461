/*
 * Shows planar YUV video frames in WPF by uploading them into a Direct3D 9Ex YV12 surface and
 * stretching that onto a back buffer that the D3DImage displays. SetupSurface must run first for
 * each frame size. It frees earlier resources, computes plane sizes, creates the device and both
 * surfaces, and binds the back buffer. Render then copies one frame from a native buffer, scales
 * it on the GPU and marks the image dirty. A reader-writer lock lets rendering and invalidation
 * share the surfaces while setup and release replace them, and a reactive flag blocks rendering
 * when the size is unusable or the front buffer is lost.
 */
using System;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Zenvitor.Infrastructure.Api;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using ReactiveUI.Events;
using Reactive.Bindings;
using SharpDX.Direct3D9;
using SharpDX.Mathematics.Interop;

namespace Zenvitor.VideoEditor.Components
{
    internal class FFMpegImageSource : D3DImage, IDisposable, INotifyPropertyChanged
    {
        #region D3D static

        /// <summary>
        /// Zero selects the default display adapter.
        /// </summary>
        private const Int32 AdapterId = 0;
        /// <summary>
        /// FourCC format of the upload surface: a full-size Y plane followed by a quarter-size V
        /// plane and then a quarter-size U plane.
        /// </summary>
        private static readonly Format D3DFormatYV12 = D3DX.MakeFourCC((byte)'Y', (byte)'V', (byte)'1', (byte)'2');
        /// <summary>
        /// Blue, green and red are zero and alpha is 0xff, giving opaque black; both surfaces are
        /// cleared with it.
        /// </summary>
        private static readonly RawColorBGRA BlackColor = new RawColorBGRA(0x00, 0x00, 0x00, 0xff);

        #endregion D3D static

        /// <summary>
        /// Constructor
        /// </summary>
        public FFMpegImageSource()
        {
            if (Environment.OSVersion.Version.Major < 6)
            {
                throw new PlatformNotSupportedException("Must on Vista or above.");
            }

            // Wrapped in _disposer, so Dispose cancels the token that is passed to every
            // SafeInvoke call here.
            _canceller = new CancellationTokenSource();

            _disposer = new CompositeDisposable
                            {
                                new CancellationDisposable(_canceller)
                            };

            _surfaceLock = new ReaderWriterLockSlim();

            _canRenderSubject = new Subject<Boolean>().DisposeWith(_disposer);
            // _canRender is true only while WPF reports the front buffer available and
            // SetupSurface last reported a usable size. A null event value falls back to the
            // property's default metadata, or to true. Until both sources have emitted, the
            // property holds the current IsFrontBufferAvailable, and repeated values are
            // suppressed.
            _canRender = this.Events().IsFrontBufferAvailableChanged.Select(args =>
                                                                         {
                                                                             var value = args.NewValue as Boolean?;
                                                                             if (!value.HasValue)
                                                                             {
                                                                                 return (IsFrontBufferAvailableProperty
                                                                                         .DefaultMetadata.DefaultValue as
                                                                                     Boolean?).GetValueOrDefault(true);
                                                                             }

                                                                             return value.GetValueOrDefault();
                                                                         })
                .CombineLatest(_canRenderSubject, (v1, v2) => v1 && v2).ToReactiveProperty(IsFrontBufferAvailable, mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
                .DisposeWith(_disposer);

            this._renderLock = new Object();

            _direct3D = new Direct3DEx();

            // The adapter's current display format becomes the back buffer format in SetupSurface.
            _displayMode = _direct3D.GetAdapterDisplayModeEx(AdapterId);
            var deviceCaps = _direct3D.GetDeviceCaps(0, DeviceType.Hardware).DeviceCaps;
            // Multithreaded is always set. Hardware vertex processing and a pure device are added
            // only when the capability bits report hardware transform-and-light and pure-device
            // support; otherwise software vertex processing is used.
            _createFlag = CreateFlags.Multithreaded |
                          (((deviceCaps & DeviceCaps.HWTransformAndLight) == DeviceCaps.HWTransformAndLight)
                               ? CreateFlags.HardwareVertexProcessing
                               : CreateFlags.SoftwareVertexProcessing) |
                          (((deviceCaps & DeviceCaps.PureDevice) == DeviceCaps.PureDevice) ? CreateFlags.PureDevice : 0);
        }

        /// <summary>
        /// Must run before Render for each new frame size; with the zero defaults it leaves the
        /// source unable to render.
        /// </summary>
        public void SetupSurface(int width = 0, int height = 0)
        {
            // Blanks and invalidates the old frame while the old surfaces still exist, then frees
            // them.
            InvalidateImage(false);
            ReleaseResources();

            // For 1920×1080 this gives _ySize 2,073,600, _uvSize 518,400, _uvStride 960 and
            // _uvHeight 540, because each 4:2:0 chroma plane is half as wide and half as tall; odd
            // sizes round down.
            _ySize = width * height;
            _yStride = width;
            _yHeight = height;
            _uvSize = _ySize >> 2; // _ySize / 4
            _uvStride = _yStride >> 1; // _yStride / 2
            _uvHeight = _yHeight >> 1; // _yHeight / 2

            // A zero or negative size stops here with no device created, so Render later returns
            // at its null target check.
            if (width <= 0 || height <= 0)
            {
                _canRenderSubject.OnNext(false);
                return;
            }

            // Rendering is re-enabled only if the front buffer is available at this moment.
            _canRenderSubject.OnNext(this.SafeInvoke(source => source.IsFrontBufferAvailable, _canceller.Token));

            var presentParameters = new PresentParameters
                                        {
                                            Windowed = true,
                                            BackBufferWidth = width == 0 ? 1 : width,
                                            BackBufferHeight = height == 0 ? 1 : height,
                                            BackBufferFormat = this._displayMode.Format,
                                            BackBufferCount = 1,
                                            SwapEffect = SwapEffect.Discard
                                        };

            // No window handle is given because the output is read through D3DImage rather than
            // presented to a window.
            _device = new DeviceEx(this._direct3D, AdapterId, DeviceType.Hardware, IntPtr.Zero, this._createFlag,
                                   presentParameters);

            // The write lock keeps InvalidateImage, StretchSurface and Render from reading the
            // surface fields while they are assigned.
            _surfaceLock.EnterWriteLock();
            try
            {
                _targetSurface = _device.GetBackBuffer(0, 0);
                _device.ColorFill(_targetSurface, BlackColor);

                // StretchRectangle later converts this YV12 surface into the back buffer's display
                // format.
                _sourceSurface = Surface.CreateOffscreenPlainEx(_device, width, height, D3DFormatYV12, Pool.Default, Usage.None);
                _device.ColorFill(_sourceSurface, BlackColor);
            }
            finally
            {
                _surfaceLock.ExitWriteLock();
            }

            // true rebinds the new back buffer to the D3DImage and raises Width and Height change
            // notifications.
            InvalidateImage(true);
        }

        /// <summary>
        /// Expects one packed frame laid out as the Y plane, then U, then V, sized by the last
        /// SetupSurface call. Frames are dropped while disposing or when _canRender is false.
        /// </summary>
        public void Render(IntPtr buffer)
        {
            if (_disposing || _disposed || !_canRender.Value)
            {
                return;
            }

            if (_targetSurface == null)
            {
                return;
            }

            // A missing source surface or an empty buffer fills the display with black instead of
            // keeping the last frame.
            if (_sourceSurface == null || buffer == IntPtr.Zero)
            {
                InvalidateImage(false);
                return;
            }

            // Render takes only the shared read lock, so this monitor stops two frames from
            // locking and stretching the source surface at the same time.
            lock (_renderLock)
            {
                // The read lock keeps ReleaseResources from freeing the source surface during the copy.
                this._surfaceLock.EnterReadLock();
                try
                {
                    if (_sourceSurface != null)
                    {
                        FillBuffer(buffer);
                    }
                }
                finally
                {
                    this._surfaceLock.ExitReadLock();
                }
                // StretchSurface takes its own read lock, so the scaling runs after the copy's
                // read lock has been released.
                StretchSurface();
            }

            // With no argument the frame is only marked dirty, without clearing or rebinding.
            InvalidateImage();
        }

        /// <summary>
        /// Surfaces are freed under the write lock so no reader sees them half released; the device
        /// goes last because both surfaces were created from it.
        /// </summary>
        private void ReleaseResources()
        {
            _surfaceLock.EnterWriteLock();
            try
            {
                ObjectExt.SafeRelease(ref _sourceSurface);
                ObjectExt.SafeRelease(ref _targetSurface);
            }
            finally
            {
                _surfaceLock.ExitWriteLock();
            }

            ObjectExt.SafeRelease(ref this._device);
        }

        /// <summary>
        /// With null the whole image is only marked dirty. With false the target is also filled
        /// with black. With true it is cleared, and the back buffer is additionally rebound and
        /// Width and Height notifications are raised. The body runs through SafeInvoke with the
        /// cancellation token and holds the read lock so the target cannot be released meanwhile.
        /// </summary>
        private void InvalidateImage(Boolean? initializeOrReset = null)
        {
            this.SafeInvoke(() =>
           {
               this._surfaceLock.EnterReadLock();
               try
               {
                   if (_targetSurface == null)
                   {
                       return;
                   }

                   if (initializeOrReset != null)
                   {
                       _device?.ColorFill(_targetSurface, BlackColor);
                   }


                   // If the D3DImage cannot be locked within two seconds, this invalidation is
                   // skipped and Unlock is not called.
                   if (TryLock(new Duration(TimeSpan.FromSeconds(2))))
                   {
                       if (initializeOrReset.GetValueOrDefault())
                       {
                           try
                           {
                               SetBackBuffer(D3DResourceType.IDirect3DSurface9, _targetSurface.NativePointer, true);
                               OnPropertyChanged(nameof(Width));
                               OnPropertyChanged(nameof(Height));
                           }
                           catch
                           {
                               // 在切割画面期间bsp, 偶发错误
                           }
                       }

                       try
                       {
                           // The full PixelWidth by PixelHeight area is marked, so WPF takes the
                           // whole back buffer.
                           AddDirtyRect(new Int32Rect(0, 0, PixelWidth, PixelHeight));
                       }
                       catch
                       {
                           // 在切割画面期间bsp, 偶发错误
                       }

                       Unlock();
                   }
               }
               catch
               {
                   // 在切割画面期间bsp, 偶发错误
               }
               finally
               {
                   this._surfaceLock.ExitReadLock();
               }
           }, _canceller.Token);
        }

        /// <summary>
        /// The input is ordered Y, U, V. For 1920×1080, U starts at byte 2,073,600 and V at
        /// 2,592,000. They are passed swapped because the YV12 surface stores V before U.
        /// </summary>
        private void FillBuffer(IntPtr bufferPtr)
        {
            if (bufferPtr != IntPtr.Zero)
            {
                this.FillBuffer(bufferPtr, bufferPtr + _ySize + _uvSize, bufferPtr + _ySize);
            }
        }

        /// <summary>
        /// Copies the three planes into the locked surface. There the Y rows use the surface pitch,
        /// followed by V rows and then U rows at half that pitch.
        /// </summary>
        private void FillBuffer(IntPtr yBufferPtr, IntPtr vBufferPtr, IntPtr uBufferPtr)
        {
            if (yBufferPtr == IntPtr.Zero || uBufferPtr == IntPtr.Zero || vBufferPtr == IntPtr.Zero)
            {
                return;
            }

            DataRectangle lockedRect = this._sourceSurface.LockRectangle(LockFlags.None);
            int destPitch = lockedRect.Pitch;
            int destUVPitch = destPitch >> 1; // >>1 === /2

            IntPtr lockedDataPtr = lockedRect.DataPointer;

            IntPtr srcPtr = yBufferPtr;
            // When the surface pitch equals the source stride, the plane is contiguous and is
            // copied in one call. Otherwise it is copied row by row, stepping over the padding:
            // width 1000 with pitch 1024 copies 1000 bytes per row and advances the destination by
            // 1024.
            if (destPitch == _yStride)
            {
                int size = (_yStride * _yHeight);
                NativeMethods.Memcpy(lockedDataPtr, srcPtr, size);
                lockedDataPtr += size;
            }
            else
            {
                for (int i = 0; i < _yHeight; i++)
                {
                    NativeMethods.Memcpy(lockedDataPtr, srcPtr, _yStride);
                    lockedDataPtr += destPitch;
                    srcPtr += _yStride;
                }
            }

            // lockedDataPtr now points just past the Y plane, which is where YV12 places the V
            // plane.
            srcPtr = vBufferPtr;
            if (destUVPitch == _uvStride)
            {
                int size = (_uvStride*_uvHeight);
                NativeMethods.Memcpy(lockedDataPtr, srcPtr, size);
                lockedDataPtr += size;
            }
            else
            {
                for (int i = 0; i < _uvHeight; i++)
                {
                    NativeMethods.Memcpy(lockedDataPtr, srcPtr, _uvStride);
                    lockedDataPtr += destUVPitch;
                    srcPtr += _uvStride;
                }
            }

            // In the destination, the U plane follows directly after V.
            srcPtr = uBufferPtr;
            if (destUVPitch == _uvStride)
            {
                int size = (_uvStride * _uvHeight);
                NativeMethods.Memcpy(lockedDataPtr, srcPtr, size);
                lockedDataPtr += size;
            }
            else
            {
                for (int i = 0; i < _uvHeight; i++)
                {
                    NativeMethods.Memcpy(lockedDataPtr, srcPtr, _uvStride);
                    lockedDataPtr += destUVPitch;
                    srcPtr += _uvStride;
                }
            }

            // The surface is unlocked before StretchSurface reads it.
            this._sourceSurface.UnlockRectangle();
        }

        /// <summary>
        /// Scales the YV12 source into the back buffer with linear filtering, which also converts
        /// its format, between BeginScene and EndScene. The read lock keeps ReleaseResources from
        /// freeing the surfaces mid-operation.
        /// </summary>
        private void StretchSurface()
        {
            this._surfaceLock.EnterReadLock();
            try
            {
                if (_targetSurface != null)
                {
                    _device.BeginScene();
                    _device.StretchRectangle(_sourceSurface, _targetSurface, TextureFilter.Linear);
                    _device.EndScene();
                }
            }
            finally
            {
                this._surfaceLock.ExitReadLock();
            }
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// NotifyPropertyChangedInvocatorAttribute
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            // InvalidateImage raises this for Width and Height after the back buffer is rebound.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion INotifyPropertyChanged

        #region IDisposable

        /// <summary>
        /// The finalizer path skips _disposer but still releases the native Direct3D objects.
        /// </summary>
        ~FFMpegImageSource()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The two flags make repeated or reentrant calls return at once, and Render checks them to
        /// drop frames during teardown. Subscriptions and the cancellation source are disposed only
        /// when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this._disposed || this._disposing)
            {
                return;
            }

            this._disposing = true;
            if (disposing)
            {
                this._disposer?.Dispose();
            }

            this.ReleaseResources();
            // Released after ReleaseResources has freed the device created from it.
            this._direct3D.SafeRelease();

            this._disposing = false;
            this._disposed = true;
        }

        #endregion IDisposable

        #region Fields

        /// <summary>
        /// Volatile because Render reads these flags from whichever thread calls it.
        /// </summary>
        private volatile Boolean _disposing;
        private volatile Boolean _disposed;

        /// <summary>
        /// Taken in read mode by the code that uses the surfaces and in write mode by SetupSurface
        /// and ReleaseResources.
        /// </summary>
        private readonly ReaderWriterLockSlim _surfaceLock;
        private readonly Object _renderLock;

        private readonly CompositeDisposable _disposer;
        private readonly CancellationTokenSource _canceller;

        /// <summary>
        /// Fed by SetupSurface: false for an unusable size, otherwise the front-buffer availability
        /// at setup time.
        /// </summary>
        private readonly ISubject<Boolean> _canRenderSubject;
        private readonly ReactiveProperty<Boolean> _canRender;

        private readonly Direct3DEx _direct3D;

        private readonly CreateFlags _createFlag;
        private readonly DisplayModeEx _displayMode;

        private DeviceEx _device;
        private Surface _targetSurface;
        private Surface _sourceSurface;

        /// <summary>
        /// Sizes in bytes, strides and row counts from the last SetupSurface call. Y takes one byte
        /// per pixel, and each chroma plane takes a quarter of the Y size.
        /// </summary>
        private Int32 _ySize;
        private Int32 _yStride;
        private Int32 _yHeight;
        private Int32 _uvSize;
        private Int32 _uvStride;
        private Int32 _uvHeight;

        #endregion Fields
    }
}
