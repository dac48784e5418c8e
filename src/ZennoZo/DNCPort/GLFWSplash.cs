/*
 * Shows a borderless, transparent-framebuffer window holding one image, centred on the primary
 * monitor's work area. CreateWindow returns at once while a new thread creates the window, its
 * OpenGL 3.3 core context and a Skia surface. That thread then redraws the image about every 30 ms
 * with the current Opacity until Close is called or the window is asked to close, and afterwards
 * it disposes the surface and context.
 */
namespace ZennoZo.DNCPort
{
    using GLFW;
    using JalnoNor.Graphics;
    using SkiaSharp;
    using System.Drawing;
    using System.Threading;

    public class GLFWSplash
    {
        private Window Window;
        /// <summary>
        /// volatile so the splash thread's loop sees a write made by Close from another thread.
        /// </summary>
        private volatile bool closeRequested;

        /// <summary>
        /// Read by the render loop on each frame and passed to DrawImage, so changing it from any
        /// thread changes the next frame.
        /// </summary>
        public float Opacity { get; set; } = 0;

        /// <summary>
        /// Instances are made only through CreateWindow.
        /// </summary>
        private GLFWSplash() { }
        public static GLFWSplash CreateWindow(DXImage img)
        {
            GLFWSplash splash = new GLFWSplash();

            new Thread(delegate ()
            {
                int w = img.Width, h = img.Height;
                var title = "";
                Glfw.WindowHint(Hint.ClientApi, ClientApi.OpenGL);
                Glfw.WindowHint(Hint.ContextVersionMajor, 3);
                Glfw.WindowHint(Hint.ContextVersionMinor, 3);
                Glfw.WindowHint(Hint.OpenglProfile, Profile.Core);
                Glfw.WindowHint(Hint.Doublebuffer, true);
                Glfw.WindowHint(Hint.Decorated, false);
                Glfw.WindowHint(Hint.OpenglForwardCompatible, true);
                Glfw.WindowHint(Hint.TransparentFramebuffer, true);
                splash.Window = Glfw.CreateWindow(w, h, title, GLFW.Monitor.None, Window.None);
                // The context has to be current on this thread before the Skia context is
                // generated from the window.
                Glfw.MakeContextCurrent(splash.Window);

                var c = HybridGraphics.GenerateSkiaContext(splash.Window);
                var s = HybridGraphics.GenerateSkiaSurface(c, new Size(w, h));
                var canvas = s.Canvas;

                Glfw.SwapInterval(1);


                var rectBounds = Glfw.PrimaryMonitor.WorkArea;

                // Example: a 1920x1040 work area and a 400x300 image give the position (760, 370).
                var x = (rectBounds.Width - w) / 2;
                var y = (rectBounds.Height - h) / 2;
                Glfw.SetWindowPosition(splash.Window, x, y);

                var cr = HybridGraphics.FromCanvas(canvas);

                while (!splash.closeRequested && !Glfw.WindowShouldClose(splash.Window))
                {
                    Glfw.PollEvents();
                    Glfw.SwapBuffers(splash.Window);
                    canvas.Clear(new SKColor(Color.Transparent.R, Color.Transparent.G, Color.Transparent.B, Color.Transparent.A));

                    cr.DrawImage(img, splash.Opacity, 0, 0);

                    canvas.Flush();
                    Thread.Sleep(30);
                }

                s.Dispose();
                c.Dispose();
                Glfw.DestroyWindow(splash.Window);

            })
            .Start();
            return splash;
        }

        public void Close()
        {
            // Only asks the splash thread's loop to exit; that thread destroys the window.
            closeRequested = true;
        }
    }
}
