/*
 * Displays a Direct3D 9 surface that is produced elsewhere through WPF's D3DImage interop. A
 * caller on any thread passes RenderSurface a native surface pointer, and the update is queued on
 * the image's dispatcher. There the image is locked, the back buffer is rebound only when the
 * pointer differs from the last one, and the whole image is marked dirty so WPF recomposes it.
 * SizeChanged subscribers are told each time a rebinding happens.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ReactiveUI;

namespace Zenvitor.VideoEditor.Components
{
    /// <summary>
    /// D3D渲染到ImageSource
    /// </summary>
    class DirectImage : D3DImage
    {
        private static readonly log4net.ILog AnotarLogger = log4net.LogManager.GetLogger("Zenvitor.VideoEditor.Components.DirectImage");

        private IntPtr Surfaceptr;

        public DirectImage()
        {
            // Vista reports major version 6, so every earlier Windows is rejected before the image
            // can be used.
            if (Environment.OSVersion.Version.Major < 6)
            {
                throw new PlatformNotSupportedException("Must on Vista or above.");
            }

            SizeChanged = new System.Reactive.Subjects.Subject<object>();
        }



        public System.Reactive.Subjects.ISubject<object> SizeChanged { get; }


        public void RenderSurface(IntPtr surfaceptr)
        {
            // D3DImage may only be touched on its dispatcher thread; BeginInvoke returns at once
            // without waiting for the frame to be shown.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // If the image cannot be locked within one second, this frame is not drawn.
                    var locked = TryLock(new Duration(TimeSpan.FromSeconds(1)));
                    try
                    {
                    if (locked)
                    {
                            // If the surface has changed, then update the back buffer pointer
                            if (Surfaceptr != surfaceptr)
                            {
                                // Emitted before the new buffer is bound; the object sent carries
                                // no data.
                                SizeChanged.OnNext(new object());
                                Surfaceptr = surfaceptr;
                                // The final true lets WPF fall back to software rendering for this
                                // back buffer.
                                SetBackBuffer(D3DResourceType.IDirect3DSurface9, surfaceptr, true);
                            }

                            //Invalidate Rect
                            AddDirtyRect(new Int32Rect(0, 0, PixelWidth, PixelHeight));
                        
                    }
                    }
                    finally
                    {
                        Unlock();
                    }
                }
                catch (Exception e)
                {
                    // Failures are only logged as warnings, so an error in one frame never reaches
                    // the caller.
                    var message = $"RenderSurface error.{e.ToString()}";
                    AnotarLogger.Warn(message);
                }
            }));
        }
    }
}
