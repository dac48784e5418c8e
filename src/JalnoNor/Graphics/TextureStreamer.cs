/*
 * DXImage is the base for drawable images that hand out SkiaSharp textures: DXImageFrame for one
 * picture, DXImageSequence for an animated folder of frames, DXMixedImage to pick between two
 * images, and DXImageCollage to lay several out together. FromFile picks the kind by path: an
 * existing file gives a frame, a directory gives a sequence. A sequence runs a background thread
 * that advances currentFrameIndex and raises OnRedrawRequired on each step; a collage forwards its
 * children's events, so one subscriber sees all changes. MarkedForDisposal flags images for
 * release, and Dispose clears it again after freeing textures.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;

namespace JalnoNor.Graphics
{
    public class DXImage : IDisposable
    {
        private static string tag = "DXImage";
        public event EventHandler OnRedrawRequired;
        public virtual float Left { get; set; }
        public virtual float Top { get; set; }
        /// <summary>
        /// Setting Right or Bottom moves the image so that edge lands on the value; the size does
        /// not change.
        /// </summary>
        public float Right { get => Left + Width; set => Left = (value - Width); }
        public float Bottom { get => Top + Height; set => Top = (value - Height); }
        public void NotifyRedrawReuested() => OnRedrawRequired?.Invoke(this, new EventArgs());
        /// <summary>
        /// The base reports 0 by 0 and a null texture; derived classes supply real values.
        /// </summary>
        public virtual int Width { get { return default; } }
        public virtual int Height { get { return default; } }
        public virtual Image2 Image { get; set; }
        public virtual SKImage GetTexture() { return null; }

        public virtual void Dispose() { }

        public static DXImage FromFile(string file)
        {
            if (File.Exists(file))
                return DXImageFrame.FromFile(file);
            else if (Directory.Exists(file))
                return DXImageSequence.FromFile(file);
            else
            {
                string ext = Path.GetExtension(file);
                // A path with no extension is retried as .png, .jpg and .bmp in that order, and
                // the first that loads wins. Each miss goes through this method again, so it logs
                // its own failure too.
                if (ext == "")
                {
                    DXImage img = FromFile(file + ".png");
                    if (img != null) return img;
                    img = FromFile(file + ".jpg");
                    if (img != null) return img;
                    img = FromFile(file + ".bmp");
                    if (img != null) return img;
                }
                SharedResources.EventLogs.LogEvent(SharedResources.EventLogs.LogType.Exception, tag, "Couldn't get image from file: " + file);
            }

            return null;
        }

        /// <summary>
        /// Keeps the image and a BMP-encoded copy in a fresh MemoryStream, and records the size at
        /// this point, since DXImageFrame's Width and Height read stored fields.
        /// </summary>
        public static DXImage FromImage(Image2 img)
        {
            if (img == null) return null;
            DXImageFrame imgFrame = new DXImageFrame();

            imgFrame.Image = img;

            imgFrame.Stream = new MemoryStream();
            img.Save(imgFrame.Stream, SkiaSharp.SKEncodedImageFormat.Bmp);

            imgFrame._w = img.Width;
            imgFrame._h = img.Height;
            return imgFrame;
        }

        public bool MarkedForDisposal { get; set; } = false;

        public virtual long MinimumSizeOnRam => 0;

        public virtual void TransferOwnership(Forms.DXForm dXForm)
        {
        }

        internal void MarkImagesForDisposal()
        {
            MarkedForDisposal = true;
        }
   
        /// <summary>
        /// When this is a DXImageFrame its stream is decoded anew; for any other type, or if
        /// decoding fails, the cast or decode throws and the current Image is used.
        /// </summary>
        internal DXImage MakeThumbnail(int width = 200, int height = 200)
        {
            Image2 image = Image;
            try
            {
                image = new Bitmap2(((DXImageFrame)this).Stream);
            }
            catch { }
            // Worked cases: 400x200 with defaults has ratio 2, is wider than 200, and becomes
            // 200x100. 100x400 has ratio 0.25, keeps its width, is taller than 200, and becomes
            // 50x200.
            float ratio = (float)image.Width / (float)image.Height;


            Bitmap2 bmp = new Bitmap2(image.Width, image.Height);
            if (image.Width > width)
                bmp = new Bitmap2(width, (int)Math.Round(height / ratio));
            if (bmp.Height > height)
                bmp = new Bitmap2((int)Math.Round(width * ratio), (height));

            System.Drawing.Graphics.FromImage(bmp).DrawImage(image, 0, 0, bmp.Width, bmp.Height);
            return FromImage(bmp);
        }
    }
    /// <summary>
    /// Shows one of two images: a MixRatio below 0.5 selects Image1, otherwise Image2, for size and
    /// position.
    /// </summary>
    public class DXMixedImage : DXImage
    {
        public DXImage Image1 { get; private set; }
        public DXImage Image2 { get; private set; }
        public float MixRatio { get; set; }
        public override int Height => MixRatio < 0.5f ? Image1.Height : Image2.Height;
        public override int Width => MixRatio < 0.5f ? Image1.Width : Image2.Width;
        public override float Left => MixRatio < 0.5f ? Image1.Left : Image2.Left;
        public override float Top => MixRatio < 0.5f ? Image1.Top : Image2.Top;

        public DXMixedImage(DXImage image1, DXImage image2, float mixRatio)
        {
            Image1 = image1;
            Image2 = image2;
            // If one image is null the other fills both slots, so a single image can be passed.
            if (Image1 == null) Image1 = Image2;
            if (Image2 == null) Image2 = Image1;
            MixRatio = mixRatio;
        }

        /// <summary>
        /// When both slots hold the same image, it is disposed twice.
        /// </summary>
        public override void Dispose()
        {
            Image1.Dispose();
            Image2.Dispose();
        }
    }

    /// <summary>
    /// DXImageFrame can get its picture from three places: a file name, an Image2 or an encoded
    /// Stream. The decoded SKImage is cached in _texture until Dispose or TransferOwnership clears
    /// it.
    /// </summary>
    public class DXImageFrame : DXImage
    {
        SKImage _texture = null;
        public Stream Stream { get; set; }
        public override void Dispose()
        {
            _texture?.Dispose();
            _texture = null;
            MarkedForDisposal = false;
        }
        public override int Height => _h;
        public override int Width => _w;

        /// <summary>
        /// Only drops the cached texture; the next GetTexture rebuilds it from the file, image or
        /// stream.
        /// </summary>
        public override void TransferOwnership(Forms.DXForm dXForm)
        {
            _texture = null;
        }

        public override SKImage GetTexture()
        {
            // The file name takes priority: a frame loaded from disk re-reads the whole file into
            // memory each time the texture is rebuilt.
            if (_texture == null)
                if (fileName != "")
                {
                    Stream = new MemoryStream(File.ReadAllBytes(fileName));
                    Stream.Seek(0, SeekOrigin.Begin);
                    _texture = SKImage.FromBitmap(SKBitmap.Decode(Stream));
                }
                else if (Image != null)
                {
                    _texture = SKImage.FromBitmap(Image.InnerBitmap);
                }
                else if (Stream != null)
                {
                    if (Stream.Length > 0)
                        _texture = SKImage.FromBitmap(SKBitmap.Decode(Stream));
                }
                else
                {
                    Stream = new MemoryStream();
                    Image.Save(Stream, SkiaSharp.SKEncodedImageFormat.Bmp);
                    Stream.Position = 0;
                    Stream.Seek(0, SeekOrigin.Begin);
                    _texture = SKImage.FromBitmap(SKBitmap.Decode(Stream));
                }
            return _texture;
        }
        /// <summary>
        /// Width and Height come from these fields, so code that builds a frame has to set them
        /// itself.
        /// </summary>
        public int _w = 0, _h = 0;
        public string fileName = "";
        public static DXImageFrame FromFile(string file)
        {
            try
            {
                DXImageFrame newImg = new DXImageFrame();
                newImg.fileName = file;
                // The file is decoded twice, once into the texture and once into Image; any
                // failure returns null rather than throwing.
                newImg._texture = SKImage.FromBitmap(SKBitmap.Decode(file));
                newImg._w = newImg._texture.Width;
                newImg._h = newImg._texture.Height;
                newImg.Image = Image2.FromFile(file);
                return newImg;
            }
            catch (Exception) { return null; }
        }
        /// <summary>
        /// In bytes. A file-backed frame counts 0 because it can be re-read. Otherwise the stream
        /// counts, plus 4 bytes per pixel once the texture is decoded, so a loaded 100x50 frame
        /// adds 20000.
        /// </summary>
        public override long MinimumSizeOnRam
        {
            get
            {
                if (fileName != "")
                    return 0;
                if (_texture == null)
                    return Stream.Length;
                return Stream.Length + Width * Height * 4;
            }
        }
        public override string ToString()
        {
            // The stated size is MinimumSizeOnRam divided by 1024 twice, printed with two
            // decimals.
            if (fileName != "")
                return GetType().Name + ", Unread";
            if (_texture == null)
                return GetType().Name + ", Unloaded: " + (MinimumSizeOnRam / 1024f / 1024f).ToString("F2") + " MB";
            return GetType().Name + ", Loaded: " + (MinimumSizeOnRam / 1024f / 1024f).ToString("F2") + " MB";
        }
    }
    /// <summary>
    /// DXImageSequence plays a list of frames on its own thread. Durations is parallel to Frames
    /// and holds milliseconds per frame. A last entry of -1 means "do not loop", which is how Loop
    /// is stored.
    /// </summary>
    public class DXImageSequence : DXImage
    {
        public int currentFrameIndex = -1;
        private Thread tAnim;
        public List<DXImageFrame> Frames { get; set; } = new List<DXImageFrame>();
        public List<int> Durations { get; set; } = new List<int>();
        public virtual int FrameCount => Frames.Count;
        public DXImageFrame CurrentFrame => Frames[currentFrameIndex];

        public override void TransferOwnership(Forms.DXForm dXForm)
        {
            foreach (var f in Frames)
                f.TransferOwnership(dXForm);
        }

        private bool _rev = false;
        /// <summary>
        /// Changing the direction restarts the animation thread from the first frame.
        /// </summary>
        public bool ReverseAnimation
        {
            get => _rev;
            set
            {
                _rev = value;
                StartAnimationThread();
            }
        }
        /// <summary>
        /// Pause in milliseconds between rounds of the animation.
        /// </summary>
        public int RepeatAfter { get; set; } = 0;

        public void StopAnimationThread()
        {
            tAnim?.Interrupt();
            tAnim = null;
        }
        /// <summary>
        /// Any running thread is interrupted first, so only one thread advances the frames. The
        /// interrupt takes effect at the old thread's next Sleep, where the
        /// ThreadInterruptedException ends its loop.
        /// </summary>
        public void StartAnimationThread()
        {
            if (tAnim != null)
            {
                tAnim.Interrupt();
                tAnim = null;
            }
            tAnim = new Thread(new ThreadStart(() =>
            {
                {
                    currentFrameIndex = 1;
                    while (true)
                    {
                        try
                        {
                            // An empty sequence idles in 30 ms steps, so frames can be added while
                            // the thread runs.
                            if (Frames.Count == 0)
                            {
                                Thread.Sleep(30);
                                continue;
                            }
                            for (int i = 0; i < Frames.Count; i++)
                            {
                                currentFrameIndex = i;
                                NotifyRedrawReuested();
                                // A duration of zero or less, including the -1 loop marker, is
                                // played as 30 ms.
                                Thread.Sleep(Durations[i] <= 0 ? 30 : Durations[i]);
                            }
                            // Without looping or reverse play, the thread stops after one forward
                            // pass; clearing tAnim lets GetTexture start it again later.
                            if (!Loop)
                                if (!ReverseAnimation)
                                {
                                    tAnim = null;

                                    break;
                                }
                            // Forward-only looping waits RepeatAfter, then starts the next forward
                            // pass.
                            if (!ReverseAnimation)
                            {
                                Thread.Sleep(RepeatAfter);
                                continue;
                            }
                            // In reverse mode, the backward pass replays the frames from last to
                            // first. Without looping, the sequence then stops after one
                            // forward-and-back round.
                            for (int i = Frames.Count - 1; i >= 0; i--)
                            {
                                currentFrameIndex = i;
                                NotifyRedrawReuested();
                                Thread.Sleep(Durations[i] <= 0 ? 30 : Durations[i]);
                            }
                            if (RepeatAfter > 0) Thread.Sleep(RepeatAfter);
                            if (!Loop)
                            {
                                tAnim = null;
                                break;
                            }
                            if (RepeatAfter > 0) Thread.Sleep(RepeatAfter);
                            Thread.Sleep(30);
                        }
                        catch (ThreadInterruptedException) { break; }
                    }
                }
                return;
            }));
            tAnim.Start();
        }
        /// <summary>
        /// Either value may be -1 for "not given". A duration is split evenly, and the resulting
        /// period then sets every entry: duration 1000 over 3 frames gives 333 ms each and updates
        /// duration to 999. Loop is saved and restored because refilling Durations overwrites the
        /// -1 loop marker.
        /// </summary>
        public void SetPeriodOrDuration(ref int period, ref int duration)
        {
            bool l = Loop;
            if (duration != -1)
            {
                Durations.Clear();
                period = duration / Frames.Count;
                foreach (var f in Frames)
                    Durations.Add(duration / Frames.Count);
            }
            if (period != -1)
            {
                duration = period * FrameCount;
                Durations.Clear();
                foreach (var f in Frames)
                    Durations.Add(period);
            }
            Loop = l;
            currentFrameIndex = 1;
            StartAnimationThread();
        }
        /// <summary>
        /// Reads a folder of frames, ordered and timed by an animation_options.txt file in the
        /// folder, and returns null when the folder is missing, marked ignore=true, or has no frame
        /// that decodes. It throws if the search pattern finds no files besides the options file.
        /// Option lines are "key=value" with spaces trimmed; lines starting with "//" are skipped,
        /// except in the first pass, which only looks for "search pattern".
        /// </summary>
        public static DXImageSequence FromFile(string dir)
        {
            string numberingSeed;
            {
                if (!Directory.Exists(dir))
                    return null;
                string search = "*.*";
                DXImageSequence seq = new DXImageSequence();
                //Create animation options file if not already done
                if (!File.Exists(Path.Combine(dir, "animation_options.txt")))
                {
                    File.WriteAllLines(Path.Combine(dir, "animation_options.txt"),
                        new string[]
                        {
                            "//ignore=true",
                            "seed=",
                            "search pattern=*.*",
                            "//duration=5000",
                            "period=30",
                            "loop=true",
                            "reverse=false",
                            "//repeat after=3000"
                        });
                }

                //Read animation options file...
                foreach (var line in File.ReadAllLines(Path.Combine(dir, "animation_options.txt")).Select(line => line.Split('=').Select(keyOrValue => keyOrValue.Trim()).ToArray()))
                {
                    if (line[0].ToLower() == "search pattern")
                        search = line[1];
                }
                seq.Frames = new List<DXImageFrame>();
                numberingSeed = "";
                foreach (var line in File.ReadAllLines(Path.Combine(dir, "animation_options.txt")).ToList().FindAll(f => !f.StartsWith("//")).Select(line => line.Split('=').Select(keyOrValue => keyOrValue.Trim()).ToArray()))
                {
                    if (line[0].ToLower() == "seed")
                        numberingSeed = line[1];
                    else if (line[0].ToLower() == "ignore")
                    {
                        if (line[1].ToLower().Trim() == "true")
                        {
                            return null;
                        }
                    }
                }
                // The options file itself can match the pattern, so it is removed from the frame
                // list.
                List<string> files = Directory.GetFiles(dir, search).ToList();
                if (files.Find(f => f.ToLower().Contains("animation_options.txt")) != null)
                {
                    files.RemoveAt(files.IndexOf(files.Find(f => f.ToLower().Contains("animation_options.txt"))));
                }
                if (files.Count == 0)
                    throw new Exception("No files present. Are you sure the files are being copied to output?");

                // With no seed given, the file names are searched for the numbering. The first
                // name is split at ',', '.', '=' and '-', and the first segment that parses as a
                // number in every file is used, provided no file repeats the previous file's value
                // there.
                if (numberingSeed == "")
                {
                    string[] name = Path.GetFileNameWithoutExtension(files[0]).Split(',', '.', '=', '-');
                    for (int i = 0; i < name.Length; i++)
                    {
                        bool isNum = true;
                        string last = "";
                        foreach (var f in files)
                        {
                            string[] name2 = Path.GetFileNameWithoutExtension(f).Split(',', '.', '=', '-');
                            if (name2[i] == last) { isNum = false; break; }
                            last = name2[i];
                            try
                            {
                                int.Parse(name2[i]);
                            }
                            catch { isNum = false; break; }
                        }
                        if (isNum)
                        {

                            // A name made of one numeric segment gets ":" as its seed, meaning the
                            // whole name is the frame number.
                            if (name.Length == 1)
                            {
                                numberingSeed = ":";
                                break;
                            }
                            // The seed becomes the full path up to the numeric segment. For
                            // "walk-1.png" and "walk-2.png", segment 1 is numeric, so the seed
                            // ends in "walk-" and each frame sorts by the number after it.
                            int nameLen = 0;
                            for (int k = 0; k < i; k++)
                            {
                                nameLen += name[k].Length;
                            }

                            string afterName = Path.GetFileName(files[0]).Substring(nameLen);
                            afterName = afterName.Substring(afterName.IndexOf(name[i]));
                            string before = files[0].Substring(0, files[0].IndexOf(afterName));
                            numberingSeed = before;
                            break;
                        }
                    }
                }
                else
                    numberingSeed = Path.Combine(Path.GetDirectoryName(files[0]), numberingSeed);
                if (numberingSeed != "" && numberingSeed != ":")
                {

                    try
                    {
                        // The sort key is the integer after the seed, up to the next ',' or '.'.
                        // If any name fails to parse, the search order stays as is.
                        files = files.OrderBy(f => int.Parse(f.Substring(f.IndexOf(numberingSeed) + numberingSeed.Length).Split(',', '.')[0])).ToList();
                    }
                    catch { }
                }
                else if (numberingSeed == ":")
                {
                    files = files.OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f))).ToList();
                }

                foreach (string filename in files)
                {
                    DXImageFrame frame = DXImageFrame.FromFile(filename);
                    if (frame == null) { continue; }
                    // Each frame defaults to 30 ms. A "dt=" marker in the name, read with spaces
                    // removed, overrides it: "frame dt=120.png" plays for 120 ms.
                    int dt = 30;
                    if (filename.Replace(" ", "").ToLower().Contains("dt="))
                    {
                        string fName = filename.Replace(" ", "").ToLower();
                        try
                        {
                            dt = int.Parse(fName.Substring(fName.IndexOf("dt=") + 3).Split(',', '.')[0]);
                        }
                        catch { }
                    }
                    seq.Frames.Add(frame);
                    seq.Durations.Add(dt);
                }
                if (seq.Frames.Count == 0)
                    return null;

                // The options are applied in file order, and period or duration replaces every
                // per-file "dt=" value. A "loop=false" line placed before a period or duration
                // line would be overwritten by it.
                foreach (var line in File.ReadAllLines(Path.Combine(dir, "animation_options.txt")).ToList().FindAll(f => !f.StartsWith("//")).Select(line => line.Split('=').Select(keyOrValue => keyOrValue.Trim()).ToArray()))
                {
                    if (line[0].ToLower() == "period")
                    {
                        seq.Durations.Clear();
                        foreach (var f in seq.Frames)
                            seq.Durations.Add(int.Parse(line[1]));
                    }
                    else if (line[0].ToLower() == "duration")
                    {
                        seq.Durations.Clear();
                        foreach (var f in seq.Frames)
                            seq.Durations.Add(int.Parse(line[1]) / seq.Frames.Count);
                    }
                    else if (line[0].ToLower() == "loop")
                    {
                        if (line[1].ToLower().Trim() == "false")
                            seq.Durations[seq.Durations.Count - 1] = -1;
                    }
                    else if (line[0].ToLower() == "reverse")
                    {
                        // Setting ReverseAnimation already starts a thread; the call below
                        // replaces it.
                        seq.ReverseAnimation = line[1].ToLower().Trim() == "true";
                    }
                    else if (line[0].ToLower() == "repeat after")
                    {
                        seq.RepeatAfter = int.Parse(line[1].ToLower().Trim());
                    }
                }
                seq.currentFrameIndex = 0;
                seq.StartAnimationThread();

                return seq;
            }
        }
        public override void Dispose()
        {
            StopAnimationThread();
            foreach (var f in Frames)
                f.Dispose();
            MarkedForDisposal = false;

        }
        public override int Height => CurrentFrame.Height;
        public override int Width => CurrentFrame.Width;
        public override Image2 Image => CurrentFrame.Image;
        /// <summary>
        /// Restarts the animation when no thread is running, for example after a non-looping run
        /// has ended, so drawing the sequence plays it again.
        /// </summary>
        public override SKImage GetTexture()
        {
            if (tAnim == null)
                StartAnimationThread();
            return CurrentFrame.GetTexture();
        }
        public override long MinimumSizeOnRam => Frames.Sum(f => f.MinimumSizeOnRam);
        /// <summary>
        /// Looping is read from the last duration: any value other than -1 counts as looping. An
        /// empty sequence reports false and ignores writes.
        /// </summary>
        public bool Loop
        {
            get
            {
                if (Durations.Count == 0)
                    return false;
                return Durations.Last() != -1;
            }
            set
            {
                if (Durations.Count == 0) return;
                // Turning looping on replaces the -1 marker with the previous frame's duration; a
                // single frame gets 0, which plays as 30 ms.
                if (value)
                {
                    if (Durations.Count > 1)
                        Durations[Durations.Count - 1] = Durations[Durations.Count - 2];
                    else
                        Durations[0] = 0;
                }
                else
                    Durations[Durations.Count - 1] = -1;
                StartAnimationThread();
            }
        }
    }
    /// <summary>
    /// DXImageCollage presents several images as one, sized by laying them in a row, a column or on
    /// top of each other; Anchor is stored for the code that places them.
    /// </summary>
    public class DXImageCollage : DXImage
    {
        public DXImage[] Collection { get; private set; }

        public OrientationEnum Orientation { get; internal set; }
        public ImageAnchor Anchor { get; internal set; }
        public float Padding { get; internal set; }

        public override int Width
        {
            get
            {
                // Horizontal rows add widths plus padding between neighbours: widths 100 and 50
                // with padding 10 give 170. Vertical and overlapping layouts take the widest
                // image.
                if (Orientation == OrientationEnum.Horizontal)
                    return (int)Math.Round(Collection.Sum(i => i.Width) + Padding * (Collection.Length - 1));
                else
                    return (int)Math.Round((double)Collection.Max(i => i.Width), 0);
            }
        }
        public override int Height
        {
            get
            {
                if (Orientation == OrientationEnum.Vertical)
                    return (int)Math.Round(Collection.Sum(i => i.Height) + Padding * (Collection.Length - 1));
                else
                    return (int)Math.Round((double)Collection.Max(i => i.Height), 0);
            }
        }
        public enum OrientationEnum { Vertical, Horizontal, Overlapping }
        public enum ImageAnchor { Start, Center, End }

        /// <summary>
        /// Each child's redraw request is forwarded as the collage's own, so one handler on the
        /// collage covers every child.
        /// </summary>
        public static DXImageCollage Create(float padding, OrientationEnum orientation, ImageAnchor anchor, params DXImage[] images)
        {
            var collage = new DXImageCollage() { Collection = images, Orientation = orientation, Padding = padding, Anchor = anchor};
            foreach (var img in images)
            {
                img.OnRedrawRequired += (s, e) => collage.NotifyRedrawReuested();
            }
            return collage;
        }

        public override void TransferOwnership(Forms.DXForm dXForm)
        {
            foreach (var c in Collection)
                c.TransferOwnership(dXForm);
        }

        /// <summary>
        /// Disposes every child, so children should not be shared with images that outlive the
        /// collage.
        /// </summary>
        public override void Dispose()
        {
            foreach (var c in Collection)
                c.Dispose();
            MarkedForDisposal = false;

        }
    }
}
