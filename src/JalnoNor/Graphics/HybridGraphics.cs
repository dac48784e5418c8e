/*
 * Draws 2D graphics with SkiaSharp onto the OpenGL framebuffer of a GLFW window. CreateWindow must
 * run first: it sets the GL context hints, creates the window, builds a Skia GPU context from the
 * native GL context, wraps the default framebuffer in a surface and exposes that surface's canvas.
 * Each drawing method turns System.Drawing colors, pens and rectangles into an SKPaint, passes it
 * through ApplyCameraBlur and draws on the shared Canvas. Text and images move the canvas origin,
 * draw, and then undo the transforms in reverse order, and clipping pushes a canvas save that
 * ResetClippingRegion pops. Typefaces are cached in a static dictionary shared by all instances.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;


using GLFW;
using NativeWindow = GLFW.NativeWindow;

using SkiaSharp;
using SkiaSharp.HarfBuzz;

using CSharpMath.SkiaSharp;
using System.Runtime.InteropServices;

namespace JalnoNor.Graphics
{
    /// <summary>
    /// Holds the canvas that every drawing call uses. Instances made by FromCanvas, FromGDI or
    /// DummyGraphics have no window, GPU context or surface.
    /// </summary>
    public class HybridGraphics
    {
        #region Backends
        /// <summary>
        /// Window, Context and SkiaSurface are filled in only by CreateWindow. Canvas is the
        /// surface's canvas there, and is a caller's canvas in FromCanvas and FromGDI.
        /// </summary>
        public NativeWindow Window { get; set; }
        public SKCanvas Canvas { get; set; }
        public GRContext Context { get; set; }
        public SKSurface SkiaSurface { get; set; }
        #endregion
        /// <summary>
        /// When true, images are mirrored horizontally and text whose SupportedLanguages qualifies
        /// is shaped with HarfBuzz instead of drawn glyph by glyph.
        /// </summary>
        public bool RTL { get; internal set; } = false;
        /// <summary>
        /// Blur sigma in canvas units for every paint. Values below 1 leave paints unblurred.
        /// </summary>
        public float CameraBlur { get; set; } = 0 ;

        public override string ToString()
        {
            return "SkiaSharp Graphics";
        }

        /// <summary>
        /// The paint's current image filter becomes the blur's input, so an existing drop shadow is
        /// blurred too instead of being replaced. For example, CameraBlur 0.5 changes nothing,
        /// while 3 adds a 3 by 3 sigma blur on top of the existing filter.
        /// </summary>
        public void ApplyCameraBlur(SKPaint paint)
        {
            if (CameraBlur >= 1)
                paint.ImageFilter = SKImageFilter.CreateBlur(this.CameraBlur, this.CameraBlur, paint.ImageFilter);
        }

        #region Init
        /// <summary>
        /// Sets up the window, GL context, Skia context, surface and canvas, in that order, because
        /// each step needs the one before it. Returns null when the driver cannot create a
        /// core-profile context, and rethrows any other GLFW failure.
        /// </summary>
        public static HybridGraphics CreateWindow(int width, int height, string title, FormBorderStyle style, string icon)
        {
            HybridGraphics graphicsEngine = new HybridGraphics();

            // GLFW reads these hints when the window is created, so they must come before the
            // NativeWindow constructor. They request an OpenGL 3.3 core, forward-compatible,
            // double-buffered context with a transparent framebuffer.
            Glfw.WindowHint(Hint.ClientApi, ClientApi.OpenGL);
            Glfw.WindowHint(Hint.ContextVersionMajor, 3);
            Glfw.WindowHint(Hint.ContextVersionMinor, 3);
            Glfw.WindowHint(Hint.OpenglProfile, Profile.Core);
            Glfw.WindowHint(Hint.Doublebuffer, true);
            Glfw.WindowHint(Hint.Decorated, true);
            Glfw.WindowHint(Hint.OpenglForwardCompatible, true);
            Glfw.WindowHint(Hint.TransparentFramebuffer, true);

            try
            {
                graphicsEngine.Window = new NativeWindow(width, height, title);
            }
            catch (GLFW.Exception ex)
            {
                // A missing core-profile extension is recognised only by the text of the exception
                // message.
                if (ex.Message.Contains("WGL_ARB_create_context_profile is unavailable"))
                {
                    Console.WriteLine("System too old for native windows. Can't continue...");
                    try
                    {
                        // Shows the error through a separate executable. If that program cannot be
                        // started, the failure is ignored and null is still returned.
                        Process.Start("CrashForm_Basic.exe", "The graphics engine failed to start because:\r\n    1. your graphics drivers need to be installed/updated\r\n        or\r\n    2. the system (or the graphics card) is too old for this application.\r\n\r\nKindly upgrade your system or contact the application support to find a resolve to this problem.\r\n\r\nPress any key to exit...");
                    } catch { }
                    return null;
                }
                Console.WriteLine("re throw GLFW Exception");
                throw ex;
            }


            // icon is an image file path that Skia decodes. An empty string skips setting the
            // icon.
            if (icon != "")
            {
                var bitmap = SKBitmap.Decode(icon);

                // The GLFW image is given the bitmap's pixel buffer pointer together with its
                // width and height.
                var image = new GLFW.Image(bitmap.Width, bitmap.Height, bitmap.GetPixels());

                graphicsEngine.Window.SetIcons(new GLFW.Image[] { image });
            }

            // Only FormBorderStyle.None removes the title bar and borders. Every other style keeps
            // them.
            Glfw.SetWindowAttribute(graphicsEngine.Window, WindowAttribute.Decorated, style != FormBorderStyle.None);

            // The four fixed styles lock the size. Sizable, None and the sizable tool window
            // remain resizable.
            Glfw.SetWindowAttribute(graphicsEngine.Window, WindowAttribute.Resizable, style switch
            {
                FormBorderStyle.Fixed3D or FormBorderStyle.FixedDialog or FormBorderStyle.FixedSingle or FormBorderStyle.FixedToolWindow => false,
                _ => true
            });

            // Applies the requested client size again after the decoration and resizable
            // attributes have changed.
            Glfw.SetWindowSize(graphicsEngine.Window, width, height);

            // An interval of 0 turns off vsync for the current context, so buffer swaps do not
            // wait for the display refresh.
            Glfw.SwapInterval(0);

            graphicsEngine.Window.CenterOnScreen();

            // Needs the window's GL context to exist, because the Skia loader resolves every GL
            // function through GLFW.
            graphicsEngine.Context = GenerateSkiaContext(graphicsEngine.Window);

            Console.WriteLine($"Window client size: {graphicsEngine.Window.ClientSize}");

            // On high-DPI displays the framebuffer size in pixels can differ from the window size
            // in screen units. The surface uses the framebuffer size so that drawing covers the
            // whole back buffer.
            Glfw.GetFramebufferSize(graphicsEngine.Window, out int fbW, out int fbH);
            Glfw.GetWindowSize(graphicsEngine.Window, out int wW, out int wH);

            graphicsEngine.SkiaSurface = HybridGraphics.GenerateSkiaSurface(graphicsEngine.Context, new Size(fbW, fbH));

            Console.WriteLine($"FB size: {fbW}x{fbH}");
            Console.WriteLine($"Window size: {wW}x{wH}");

            // The canvas belongs to this surface. A surface created later needs Canvas reassigned
            // to that surface's canvas.
            graphicsEngine.Canvas = graphicsEngine.SkiaSurface.Canvas;
            return graphicsEngine;
        }

        /// <summary>
        /// Wraps GL framebuffer 0, the window's default back buffer, as an RGBA8 render target with
        /// no multisampling and 8 stencil bits. The size is fixed when the target is created, so a
        /// different framebuffer size needs a new surface from this method.
        /// </summary>
        public static SKSurface GenerateSkiaSurface(GRContext skiaContext, Size surfaceSize)
        {
            // Framebuffer id 0 selects the default framebuffer instead of an offscreen one.
            GRGlFramebufferInfo glInfo = new GRGlFramebufferInfo((uint)new UIntPtr(0), GRPixelConfig.Rgba8888.ToGlSizedFormat());
            GRBackendRenderTarget skiaRenderTarget = new GRBackendRenderTarget(surfaceSize.Width, surfaceSize.Height, 0, 8, glInfo);


            // BottomLeft matches OpenGL's y-up origin, so Skia flips the y axis and canvas
            // coordinates still start at the top left.
            SKSurface surface = SKSurface.Create(skiaContext, skiaRenderTarget, GRSurfaceOrigin.BottomLeft,
                SKImageInfo.PlatformColorType);

            return surface;
        }

        #endregion

        /// <summary>
        /// Pops the canvas state pushed by Save. The two must be called in pairs.
        /// </summary>
        internal void Restore()
        {
            Canvas.Restore();
        }

        internal void Save()
        {
            Canvas.Save();
        }

        /// <summary>
        /// The loader ignores the context handle and asks GLFW for each GL entry point by name,
        /// which resolves against the current GL context. This overload and the NativeWindow one
        /// differ only in the parameter type.
        /// </summary>
        public static GRContext GenerateSkiaContext(Window nativeWindow)
        {
            object NativeContent = GetNativeContext(nativeWindow);
            GRGlInterface glinterface = GRGlInterface.AssembleGlInterface(
                 context: NativeContent,
                get: static (contextHandle, name) => Glfw.GetProcAddress(name));
            return GRContext.Create(GRBackend.OpenGL, glinterface);
        }
        public static GRContext GenerateSkiaContext(NativeWindow nativeWindow)
        {
            object NativeContent = GetNativeContext(nativeWindow);
            GRGlInterface glinterface = GRGlInterface.AssembleGlInterface(
                 context: NativeContent,
                get: static (contextHandle, name) => Glfw.GetProcAddress(name));
            return GRContext.Create(GRBackend.OpenGL, glinterface);
        }
        /// <summary>
        /// Picks the native GL context handle for the running OS: WGL on Windows, GLX on Linux and
        /// NSGL on macOS. Any other OS throws PlatformNotSupportedException.
        /// </summary>
        static object GetNativeContext(NativeWindow nativeWindow)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Native.GetWglContext(nativeWindow);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return Native.GetGLXContext(nativeWindow);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return Native.GetNSGLContext(nativeWindow);
            }
            else
                throw new PlatformNotSupportedException();
        }

        static object GetNativeContext(Window nativeWindow)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Native.GetWglContext(nativeWindow);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return Native.GetGLXContext(nativeWindow);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return Native.GetNSGLContext(nativeWindow);
            }
            else
                throw new PlatformNotSupportedException();
        }
        #region Transformations
        /// <summary>
        /// Rotates about the current origin. DrawStringGLFW first moves that origin to the text
        /// position, so text turns about its own top-left corner.
        /// </summary>
        public void RotateTransform(float angleInDegrees)
        {
            Canvas.RotateDegrees(angleInDegrees);
        }

        /// <summary>
        /// NaN and infinite offsets become 0 so they cannot corrupt the canvas matrix. A translate
        /// by (NaN, 5) paired with an undo by (-NaN, -5) turns into (0, 5) and (0, -5), so the pair
        /// still cancels.
        /// </summary>
        public void TranslateTransform(float x, float y)
        {
            if (float.IsNaN(x) || float.IsInfinity(x))
                x = 0;
            if (float.IsNaN(y) || float.IsInfinity(y))
                y = 0;
            Canvas.Translate(x, y);
        }

        /// <summary>
        /// Zero, NaN and infinite factors become 1, because a zero scale flattens the matrix and a
        /// later inverse scale could not restore it. For example, (0, 2) scales by (1, 2).
        /// </summary>
        public void ScaleTransform(float xscale, float yscale)
        {
            if (float.IsNaN(xscale) || float.IsInfinity(xscale) || xscale == 0)
                xscale = 1;
            if (float.IsNaN(yscale) || float.IsInfinity(yscale) || yscale == 0)
                yscale = 1;
            Canvas.Scale(xscale, yscale);
        }

        #endregion


        /// <summary>
        /// Renders LaTeX with CSharpMath at 0.8 of the given height, encodes the result, decodes it
        /// into an SKImage and draws it with its top-left corner at (x, y). Null or empty input
        /// draws nothing.
        /// </summary>
        public void DrawLatexString(string str, float height, Color color, float x, float y)
        {
            if (string.IsNullOrEmpty(str))
                return;
            CSharpMath.SkiaSharp.MathPainter painter = new CSharpMath.SkiaSharp.MathPainter();
            painter.FontSize = height * 0.8f;

            painter.LaTeX = str;

            // A string wrapped in single dollar signs loses one on each side, so "$x^2$" becomes
            // "x^2". A string that only starts with "$$" loses those two characters. Anything else
            // is passed through unchanged.
            if (str.StartsWith("$") && str.EndsWith("$") && str.Length >= 2)
                painter.LaTeX = str.Substring(1, str.Length - 2);
            else
                if (str.StartsWith("$$"))
                painter.LaTeX = str.Substring(2, str.Length - 2);

            var s = painter.DrawAsStream();
            // we can now use that to get the image for drawing
            var img = SKImage.FromEncodedData(s);
            var paint = new SKPaint()
            {
                Color = new SKColor(color.R, color.G, color.B, color.A)
            };
            ApplyCameraBlur(paint);
            this.Canvas.DrawImage(img, x, y, paint);
        }


        #region DrawString
        /// <summary>
        /// Skips null or empty text, then draws through DrawStringGLFW.
        /// </summary>
        public void DrawString(DXString str, float x, float y, float rotation = 0)
        {
            if (str.Text == null || str.Text == "")
                return;

            DrawStringGLFW(str, x, y, rotation);
        }
        /// <summary>
        /// Holds the most recent non-null SharedResources that DrawStringGLFW has seen.
        /// </summary>
        SharedResources lastUsedResources;
        private void DrawStringGLFW(DXString str, float x, float y, float rotation)
        {
            if (str.SharedResources != null)
            {
                lastUsedResources = str.SharedResources;
            }
            if (string.IsNullOrEmpty(str.Text))
                return;
            this.TranslateTransform(x, y);
            this.RotateTransform(rotation);

            // Here the typeface goes to the HarfBuzz shaper instead of the paint. The shaper
            // applies bidirectional layout and joining forms for each line.
            if (RTL && str.SupportedLanguages > 0) //just added to support right-to-left text drawing (like arabic and farsi)
            {
                var skFont = str.DXFont.GetGDIFont(RTL);
                var skType = GetTypeface(skFont.FontFamily.Name);
                var shaper = new SKShaper(skType);
                var paint = new SKPaint()
                {
                    Color = new SKColor(str.Color.R, str.Color.G, str.Color.B, str.Color.A),
                    TextSize = str.DXFont.Height * 0.9f,
                    IsAntialias = true,
                };
                ApplyCameraBlur(paint);
                var n = str.Text.Replace("\r", "").Split('\n');
                int i = 0;
                foreach (var line in n)
                {
                    Canvas.DrawShapedText(shaper, line, 0, str.DXFont.Height * i + str.DXFont.Height * 5 / 6, paint);
                    i++;
                }
            }
            else if (str.Text.StartsWith("$") && str.Text.EndsWith("$") && str.Text.Length >= 2 || str.Text.StartsWith("$$")) //LaTeX
            {
                this.DrawLatexString(str.Text, str.DXFont.Height, str.Color, 0, 0);
            }
            else
            {
                var skFont = str.DXFont.GetGDIFont(RTL);
                var skType = GetTypeface(skFont.FontFamily.Name);
                var paint = new SKPaint()
                {
                    Color = new SKColor(str.Color.R, str.Color.G, str.Color.B, str.Color.A),
                    TextSize = str.DXFont.Height * 0.9f,
                    IsAntialias = true,
                    Typeface = skType
                };
                ApplyCameraBlur(paint);
                // Carriage returns are removed, so "\r\n" and "\n" both split lines the same way.
                var n = str.Text.Replace("\r", "").Split('\n');
                int i = 0;
                foreach (var line in n)
                {
                    this.Canvas.DrawText(line, 0, (float)(str.DXFont.Height * i + str.DXFont.Height * 5 / 6), paint);
                    i++;
                }
            }

            this.RotateTransform(-rotation);
            this.TranslateTransform(-x, -y);
        }


        #endregion

        /// <summary>
        /// Returns an instance with no window, context or canvas.
        /// </summary>
        public static HybridGraphics DummyGraphics()
        {
            return new HybridGraphics();
        }

        #region Shapes
        /// <summary>
        /// Goes through RectangleF to get Right and Bottom as x+width and y+height. For example,
        /// (10, 20, 30, 40) becomes SKRect(10, 20, 40, 60).
        /// </summary>
        public void FillRectangle(Color backColor, float x, float y, float width, float height)
        {
            RectangleF rectangleF = new RectangleF(x, y, width, height);
            SKRect rect = new SKRect(rectangleF.Left, rectangleF.Top,
                                 rectangleF.Right, rectangleF.Bottom);
            var paint = new SKPaint()
            {
                Style = SKPaintStyle.Fill,
                Color = new SKColor(backColor.R, backColor.G, backColor.B, backColor.A),
                IsAntialias = true
            };
            ApplyCameraBlur(paint);
            Canvas.DrawRect(rect, paint);
        }
        /// <summary>
        /// The same radius is used for both the x and y corner radii.
        /// </summary>
        internal void FillRoundedRectangle(Color backColor, RectangleF rectangleF, int radius)
        {
            SKRect rect = new SKRect(rectangleF.Left, rectangleF.Top,
                                 rectangleF.Right, rectangleF.Bottom);
            var rr = new SKRoundRect(rect, radius);
            var paint = new SKPaint()
            {
                Style = SKPaintStyle.Fill,
                Color = new SKColor(backColor.R, backColor.G, backColor.B, backColor.A),
                IsAntialias = true
            };
            ApplyCameraBlur(paint);
            Canvas.DrawRoundRect(rr, paint);
        }
        /// <summary>
        /// CreateDropShadowOnly draws only the shadow, offset by (dx, dy) with blur as its sigma on
        /// both axes, and not the rectangle itself. The shadow takes the fill color.
        /// </summary>
        internal void FillRoundedRectangleShadow(Color backColor, RectangleF rectangleF, int radius, float dx, float dy, float blur)
        {
            SKRect rect = new SKRect(rectangleF.Left, rectangleF.Top,
                                 rectangleF.Right, rectangleF.Bottom);
            var rr = new SKRoundRect(rect, radius);
            var paint = new SKPaint()
            {
                Style = SKPaintStyle.Fill,
                Color = new SKColor(backColor.R, backColor.G, backColor.B, backColor.A),
                ImageFilter = SKImageFilter.CreateDropShadowOnly(dx, dy, blur, blur, new SKColor(backColor.R, backColor.G, backColor.B, backColor.A)),
                IsAntialias = true,
            };
            ApplyCameraBlur(paint);
            Canvas.DrawRoundRect(rr, paint);
        }
        internal void DrawRoundedRectangle(Pen pen, RectangleF rectangleF, int radius)
        {
            var rect = new SKRect(rectangleF.Left, rectangleF.Top, rectangleF.Right, rectangleF.Bottom);
            SKRoundRect rr = new SKRoundRect(rect, radius);
            var paint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = pen.Width,
                Color = new SKColor(pen.Color.R, pen.Color.G, pen.Color.B, pen.Color.A),
                IsAntialias = true,
            };
            ApplyCameraBlur(paint);
            Canvas.DrawRoundRect(rr, paint);
        }
        /// <summary>
        /// A radius of zero or less falls back to a plain DrawRectangle. Strokes are centred on the
        /// edge, so half of the pen width falls outside the rectangle.
        /// </summary>
        public void DrawRoundedRectangle(Pen p, float x, float y, float width, float height, float radius)
        {
            if (radius <= 0)
            {
                this.DrawRectangle(p, x, y, width, height);
                return;
            }

            RectangleF rectangleF = new RectangleF(x, y, width, height);
            SKRect rect = new SKRect(rectangleF.Left, rectangleF.Top,
                                 rectangleF.Right, rectangleF.Bottom);

            SKRoundRect rr = new SKRoundRect(rect, radius);

            var paint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = p.Width,
                Color = new SKColor(p.Color.R, p.Color.G, p.Color.B, p.Color.A),
                IsAntialias = true,
            };
            ApplyCameraBlur(paint);
            Canvas.DrawRoundRect(rr, paint);
        }

        public void DrawRectangle(Pen p, float x, float y, float width, float height)
        {
            this.DrawRectangle(p, new RectangleF(x, y, width, height));
        }
        /// <summary>
        /// Every stroke method builds the same kind of paint: a stroke with the pen's width and
        /// ARGB color, antialiased, with camera blur added last.
        /// </summary>
        public void DrawRectangle(Pen p, RectangleF drawingRect)
        {
            SKRect rect = new SKRect(drawingRect.Left, drawingRect.Top,
                                 drawingRect.Right, drawingRect.Bottom);

            var paint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = p.Width,
                Color = new SKColor(p.Color.R, p.Color.G, p.Color.B, p.Color.A),
                IsAntialias = true,
            };
            ApplyCameraBlur(paint);
            Canvas.DrawRect(rect, paint);
        }


        public void DrawLine(Pen p, PointF p1, PointF p2)
        {
            this.DrawLine(p, p1.X, p1.Y, p2.X, p2.Y);
        }

        public void DrawLine(Pen p, float x1, float y1, float x2, float y2)
        {
            var paint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = p.Width,
                Color = new SKColor(p.Color.R, p.Color.G, p.Color.B, p.Color.A),
                IsAntialias = true,
            };
            ApplyCameraBlur(paint);
            Canvas.DrawLine
              (new SKPoint(x1, y1), new SKPoint(x2, y2), paint);

        }

        #endregion
        #region Clip Region
        /// <summary>
        /// Each value is rounded on its own with Math.Round's banker's rounding. So left 0.5 and
        /// width 0.5 become 0 and 0, giving an empty clip even though left+width is 1.
        /// </summary>
        public void SetClippingRegion(float left, float top, float width, float height)
        {
            SetClippingRegion(new Rectangle((int)Math.Round(left), (int)Math.Round(top), (int)Math.Round(width), (int)Math.Round(height)));
        }
        /// <summary>
        /// Goes through the float overload so that a RectangleF is rounded the same way.
        /// </summary>
        public void SetClippingRegion(RectangleF rect)
        {
            SetClippingRegion(rect.X, rect.Y, rect.Width, rect.Height);
        }
        /// <summary>
        /// Saves the canvas before clipping so that ResetClippingRegion's Restore removes this
        /// clip. Clips intersect with the current one, so nested regions only get smaller, and each
        /// Set needs exactly one Reset. With antialiasing off, the clip has hard pixel edges.
        /// </summary>
        public void SetClippingRegion(Rectangle rect)
        {
            this.Canvas.Save();
            this.Canvas.ClipRect(new SKRect(rect.Left, rect.Top, rect.Right, rect.Bottom), SKClipOperation.Intersect, false);
        }

        public void ResetClippingRegion()
        {
            this.Canvas.Restore();
        }
        #endregion

        public bool ShowBoundaries { get; internal set; }

        /// <summary>
        /// Fills the entire canvas, ignoring the clip and transform, and always returns true.
        /// </summary>
        public bool Clear(Color color)
        {
            Canvas.Clear(new SKColor(color.R, color.G, color.B, color.A));
            return true;
        }

        /// <summary>
        /// Sends the canvas's pending draw commands on to its backend.
        /// </summary>
        public void Flush()
        {
            Canvas.Flush();
        }

        /// <summary>
        /// LaTeX is detected and stripped as in DrawLatexString and measured by CSharpMath at the
        /// same 0.8 size. Plain text uses a text size of 0.9 times height. Its width is the widest
        /// line and its height is height times the line count, so three lines at height 20 give 60.
        /// </summary>
        public RectangleF MeasureString(string str, string fontFamily, float height)
        {
            if (str.StartsWith("$") && str.EndsWith("$") && str.Length >= 2 || str.StartsWith("$$")) //LaTeX
            {
                CSharpMath.SkiaSharp.MathPainter painter = new CSharpMath.SkiaSharp.MathPainter
                {
                    FontSize = height * 0.8f,
                    LaTeX = str
                };

                if (str.StartsWith("$") && str.EndsWith("$"))
                    painter.LaTeX = str.Substring(1, str.Length - 2);
                else
                    painter.LaTeX = str.Substring(2, str.Length - 2);

                return painter.Measure();
            }
            else
            {
                var skType = GetTypeface(fontFamily);
                var headerPaint = new SKPaint
                {
                    TextSize = height * 0.9f,
                    Typeface = GetTypeface(fontFamily),
                    IsAntialias = true,
                };
                if (str.Contains('\n'))
                {
                    var lines = str.Replace("\r", "").Split('\n').ToList();
                    var maxline = lines.Max(line => headerPaint.MeasureText(line));
                    return new RectangleF(0, 0, maxline, height * lines.Count);
                }
                else
                {
                    var textWidth = headerPaint.MeasureText(str);
                    return new RectangleF(0, 0, textWidth, height);
                }
            }
        }

        /// <summary>
        /// Null or empty text gives an empty rectangle. Only the RTL case with more than one
        /// supported language is shaped here. Every other case goes to the string overload with the
        /// font's GDI family name and height.
        /// </summary>
        public RectangleF MeasureString(DXString str)
        {
            if (string.IsNullOrEmpty(str.Text))
                return new RectangleF();

            //just added to support right-to-left text drawing (like arabic and farsi)
            if (RTL && str.SupportedLanguages > 1)
            {
                var skFont = str.DXFont.GetGDIFont(RTL);
                var skType = GetTypeface(skFont.FontFamily.Name);
                var shaper = new SKShaper(skType);
                var headerPaint = new SKPaint
                {
                    Color = new SKColor(str.Color.R, str.Color.G, str.Color.B, str.Color.A),
                    TextSize = str.DXFont.Height * 0.9f,
                    IsAntialias = true,
                };
                // Multi-line text here is measured line by line with the paint's default typeface,
                // not with the shaper.
                if (str.Text.Contains('\n'))
                {
                    var lines = str.Text.Replace("\r", "").Split('\n').ToList();
                    var maxline = lines.Max(line => headerPaint.MeasureText(line));
                    return new RectangleF(0, 0, maxline, str.DXFont.Height * lines.Count);
                }
                else
                {
                    // Width is the x position of the last shaped glyph point times 1.125, which is
                    // always the factor here because RTL is true in this branch. A last point at
                    // 80 gives 90.
                    var res = shaper.Shape(str.Text, headerPaint);
                    float textWidth = res.Points.Last().X * (RTL ? 1.125f : 1f); //some liitle fixes to original text width
                    return new RectangleF(0, 0, textWidth, str.DXFont.Height);
                }
            }
            return this.MeasureString(str.Text, str.DXFont.GetGDIFont(RTL).FontFamily.Name, str.DXFont.Height);

        }

        /// <summary>
        /// Draws nothing for fewer than two points and hands exactly two to DrawLine. Longer lists
        /// become a single open polyline whose last point is not joined back to the first.
        /// </summary>
        public void DrawLines(Pen p, PointF[] list)
        {
            if (list.Length < 2)
                return;
            if (list.Length == 2)
            {
                DrawLine(p, list[0], list[1]);
                return;
            }
            var paint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = p.Width,
                Color = new SKColor(p.Color.R, p.Color.G, p.Color.B, p.Color.A),
                IsAntialias = true,
            };
            var path = new SKPath();
            path.MoveTo(list[0].X, list[0].Y);
            for (int i = 1; i < list.Length; i++)
                path.LineTo(list[i].X, list[i].Y);
            ApplyCameraBlur(paint);
            Canvas.DrawPath(path, paint);
        }
        /// <summary>
        /// The path is not closed explicitly, but Skia's fill closes it implicitly. Fewer than two
        /// points draws nothing, and two points enclose no area.
        /// </summary>
        public void FillPath(Color b, PointF[] list)
        {
            if (list.Length < 2)
                return;
            var paint = new SKPaint
            {
                Style = SKPaintStyle.Fill,
                Color = new SKColor(b.R, b.G, b.B, b.A),
                IsAntialias = true,
            };

            var path = new SKPath();
            path.MoveTo(list[0].X, list[0].Y);
            for (int i = 1; i < list.Length; i++)
                path.LineTo(list[i].X, list[i].Y);
            ApplyCameraBlur(paint);
            Canvas.DrawPath(path, paint);
        }

        /// <summary>
        /// As FillPath, but only the offset, blurred shadow in the fill color is drawn, without the
        /// shape itself.
        /// </summary>
        public void FillPathShadow(Color b, PointF[] list, float dx, float dy, float blur)
        {
            if (list.Length < 2)
                return;
            var paint = new SKPaint
            {
                Style = SKPaintStyle.Fill,
                Color = new SKColor(b.R, b.G, b.B, b.A),
                ImageFilter = SKImageFilter.CreateDropShadowOnly(dx, dy, blur, blur, new SKColor(b.R, b.G, b.B, b.A)),
                IsAntialias = true,
            };

            var path = new SKPath();
            path.MoveTo(list[0].X, list[0].Y);
            for (int i = 1; i < list.Length; i++)
                path.LineTo(list[i].X, list[i].Y);
            ApplyCameraBlur(paint);
            Canvas.DrawPath(path, paint);
        }

        /// <summary>
        /// Static and thread-safe, so every instance shares the cache. A null family is stored
        /// under "". Entries are never removed.
        /// </summary>
        static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SKTypeface> typefaces = new System.Collections.Concurrent.ConcurrentDictionary<string, SKTypeface>();
        /// <summary>
        /// Looks each font family up once: the system's font match takes milliseconds, and text
        /// boxes measure their text a character at a time on every frame.
        /// </summary>
        internal static SKTypeface GetTypeface(string family) => typefaces.GetOrAdd(family ?? "", f => SKTypeface.FromFamilyName(f));

        /// <summary>
        /// Releases nothing. The window, context and surface stay as they are.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Handles composite images by recursing into their parts. Plain images are offset by their
        /// own Left and Top and drawn by DrawImage1_1, and images whose width and height are both
        /// zero are skipped.
        /// </summary>
        public void DrawImage(DXImage I, float opacity, float x, float y)
        {
            // A mixed image ignores the opacity passed in. Image1 is drawn at 1 - MixRatio and
            // Image2 at MixRatio on top, so a MixRatio of 0.25 gives 0.75 and 0.25.
            if (I is DXMixedImage)
            {
                if (((DXMixedImage)I).Image1 != null)
                    this.DrawImage(((DXMixedImage)I).Image1, 1f - ((DXMixedImage)I).MixRatio, x, y);
                if (((DXMixedImage)I).Image2 != null)
                    this.DrawImage(((DXMixedImage)I).Image2, ((DXMixedImage)I).MixRatio, x, y);
                return;
            }
            // t and t2 advance along the main axis: Horizontal steps x by Padding + width and
            // Vertical steps y by Padding + height, while Overlapping stacks every child at the
            // same point. On the cross axis, Start adds 0, Center adds half the size difference
            // and any other anchor adds all of it. For example, Horizontal with padding 4 and
            // child widths 10 and 20 puts the second child 14 units right of the first.
            if (I is DXImageCollage)
            {
                var xt = (DXImageCollage)I;
                float t = 0;
                float t2 = 0;
                for (int i = 0; i < xt.Collection.Length; i++)
                {
                    this.DrawImage(xt.Collection[i], opacity,
                       x + I.Left + t + (xt.Orientation == DXImageCollage.OrientationEnum.Horizontal ? 0 : xt.Anchor == DXImageCollage.ImageAnchor.Start ? 0 : (I.Width - xt.Collection[i].Width) / (xt.Anchor == DXImageCollage.ImageAnchor.Center ? 2 : 1)),
                       y + I.Top + t2 + (xt.Orientation == DXImageCollage.OrientationEnum.Vertical ? 0 : xt.Anchor == DXImageCollage.ImageAnchor.Start ? 0 : (xt.Height - xt.Collection[i].Height) / (xt.Anchor == DXImageCollage.ImageAnchor.Center ? 2 : 1)));
                    if (xt.Orientation != DXImageCollage.OrientationEnum.Overlapping)
                    {
                        t += xt.Orientation == DXImageCollage.OrientationEnum.Horizontal ? xt.Padding + xt.Collection[i].Width : 0;
                        t2 += xt.Orientation == DXImageCollage.OrientationEnum.Vertical ? xt.Padding + xt.Collection[i].Height : 0;
                    }
                }
                return;
            }
            int W = I.Width;
            int H = I.Height;
            if (W > 0 || H > 0)
            {
                x += I.Left;
                y += I.Top;
                this.DrawImage1_1(I, opacity, x, y);
            }
        }

        /// <summary>
        /// Draws the texture at (x, y). With RTL on, it first shifts by the image width and flips
        /// x, so the mirrored image fills the same box. Opacity of 0.01 or less draws nothing.
        /// Above 0.99 draws at full strength, and values in between set the paint alpha to
        /// opacity*255, truncated, so 0.5 gives 127.
        /// </summary>
        private void DrawImage1_1(DXImage I, float opacity, float x, float y)
        {
            this.TranslateTransform(x, y);
            if (RTL)
            {
                this.TranslateTransform(I.Width, 0);
                this.ScaleTransform(-1, 1);
            }
            // Exceptions from fetching or drawing the texture are swallowed so that the transform
            // undo below still runs and the canvas is not left shifted or mirrored.
            try
            {
                if (opacity > 0.01 && opacity < 0.99)
                {
                    using (SKPaint paint = new SKPaint())
                    {
                        paint.Color = paint.Color.WithAlpha((byte)(opacity * 255f));
                        ApplyCameraBlur(paint);
                        Canvas.DrawImage(I.GetTexture(), 0.0f, 0.0f, paint);
                    }
                }
                else if (opacity > 0.99)
                {
                    using (SKPaint paint = new SKPaint())
                    {
                        ApplyCameraBlur(paint);
                        Canvas.DrawImage(I.GetTexture(), 0.0f, 0.0f, paint);
                    }
                }
            }
            catch
            {

            }

            // Undoes the mirror before the translation, the reverse of the order in which they
            // were applied.
            if (RTL)
            {
                this.ScaleTransform(-1, 1);
                this.TranslateTransform(-I.Width, 0);
            }
            this.TranslateTransform(-x, -y);
        }

        /// <summary>
        /// Wraps the canvas taken from the given Graphics' InnerCanvas. No window, context or
        /// surface is set.
        /// </summary>
        internal static HybridGraphics FromGDI(System.Drawing.Graphics graphics)
        {
            return new HybridGraphics() { Canvas = graphics.InnerCanvas};
        }

		/// <summary>
		/// Wraps a caller-owned canvas. Drawing goes straight to it, and no window, context or
		/// surface is set.
		/// </summary>
		internal static HybridGraphics FromCanvas(SKCanvas canvas)
		{
            return new HybridGraphics() { Canvas = canvas };
        }
	}
}
