/*
 * Describes one visual snapshot of a DXControl (position, size, opacity, rotation, border, face
 * and shadow colors, corner radius, text and image) and blends two such snapshots for animation.
 * Most property setters clear isDXReady when a drawn attribute changes, which marks the snapshot
 * as changed. The static Mix overloads map an eased progress value p onto each property type.
 * MixStates applies them field by field to a clone of the starting state. HSV helpers and
 * applyOpacity derive adjusted colors, and CloneWithOpacity uses applyOpacity to fold Opacity into
 * color alpha.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace JalnoNor.Graphics {
    public class VisualState {
        /// <summary>
        /// Easing curves for Mix. simplifyMixType turns every type except Linear into a reshaped p
        /// plus a linear blend, so Retract ends back at the starting value.
        /// </summary>
        public enum MixType { Linear, EaseIn, EaseOut, EaseInEaseOut, Retract }

        /// <summary>
        /// Requires a non-null link because the initial empty DXString is built from its
        /// SharedResources; the other two constructors leave Text null.
        /// </summary>
        public VisualState(DXControl link) {
            Link = link;
            _text = new DXString(link.SharedResources, "", 10, false);
        }
        public DXControl Link { get; set; }
        /// <summary>
        /// Changes to Left, Top or Image leave this flag alone, and Rotation clears it only when
        /// ShadowDistance is positive; Clone does not copy it, so a new clone starts false.
        /// </summary>
        public bool isDXReady = false;
        /// <summary>
        /// Not copied by Clone; VisualStateCollection turns it on for the hover and mouse-down
        /// states it builds.
        /// </summary>
        public bool AllowAutoTransition = false;
        /// <summary>
        /// Used to continue animation after the state has been set...
        /// </summary>
        public event EventHandler OnAnimationComplete;
        public event EventHandler OnAnimationStep;
        /// <summary>
        /// Used to continue animation after the state has been set...
        /// </summary>
        public void NotifyAniamtionComplete() {
            OnAnimationComplete?.Invoke(this, new EventArgs());
        }
        public void NotifyAniamtionStep() {
            OnAnimationStep?.Invoke(this, new EventArgs());
        }
        private float _left = 0;
        private float _rotation = 0;
        private float _wid = 100;
        private float _hei = 100;
        private float _opac = 1;
        private float _borderThickness = 0;
        private ThemedColor _bc = Color.Black;
        private ThemedColor _fc = Color.Transparent;
        private ThemedColor _sc = Color.Black;
        private float _shadowSize = 0;
        private float _shadowSpread = 1.0f / 2;
        private float _shadowDistance = 0;
        private float _shadowAngle = 45;
        private float _radius = 0;


        public virtual float Left { get => _left; 
            set {
                _left = value;
            }
        }
        public virtual float Top { get; set; }

        public float Width { get => _wid; 
            set {
                _wid = value; isDXReady = false;
            }
        }
        public float Height {
            get => _hei;
            set {
                _hei = value;
                isDXReady = false;
            }
        }
        public float Opacity {
            get => _opac;
            set {
                // The early exit runs before clamping, and the stored value ends up in 0–1, e.g.
                // 1.5 stores 1 and -0.2 stores 0.
                if (_opac == value) return;
                _opac = value;
                if (_opac > 1) _opac = 1;
                if (_opac < 0) _opac = 0;
                isDXReady = false;
            }
        }
        public float Rotation {
            get => _rotation;
            set {
                _rotation = value;
                if (ShadowDistance > 0) isDXReady = false;
            }
        }
        public float BorderThickness {
            get => _borderThickness; set {
                _borderThickness = value;
                isDXReady = false;
            }
        }
        public ThemedColor BorderColor {
            get => _bc;
            set {
                _bc = value;
                isDXReady = false;
            }
        }
        public ThemedColor FaceColor {
            get => _fc;
            set {
                _fc = value;
                isDXReady = false;
            }
        }
        public ThemedColor BackgroundColor => FaceColor;
        public PointF Position => new PointF(Left, Top);
        public ThemedColor ShadowColor {
            get => _sc;
            set {
                _sc = value;
                isDXReady = false;
            }
        }
        /// <summary>
        /// Shadow size is calculated by the gradient size of the regurarly sized fully opaque object by default. 
        /// Shadrow Size allows users to change the shaodow size relative to object size.
        /// </summary>
        public float ShadowSpread {
            // ShadowSpread is stored in _shadowSize and ShadowIntensity in _shadowSpread; each
            // property still has its own field.
            get => _shadowSize;
            set {
                _shadowSize = value;
                isDXReady = false;
            }
        }
        public float ShadowIntensity {
            get => _shadowSpread;
            set {
                _shadowSpread = value;
                isDXReady = false;
            }
        }
        public float ShadowDistance {
            get => _shadowDistance;
            set {
                _shadowDistance = value;
                if (_shadowDistance < 0) _shadowDistance = 0;
                isDXReady = false;
            }
        }
        public float ShadowAngle {
            get => _shadowAngle;
            set {
                _shadowAngle = value;
                isDXReady = false;
            }
        }
        DXString _text;
        public DXString Text {
            get => _text;
            set {
                if (_text == value) return;
                _text = value;
                isDXReady = false;
            }
        }
        public float Radius {
            get => _radius;
            set {
                // A negative value asks for the largest rounding, half of the shorter side: Width
                // 100 and Height 40 give 20.
                if (value < 0) {
                    value = Width / 2;
                    if (Height < Width) value = Height / 2;
                }
                _radius = value;
                // The value is clamped to 0..min(Width, Height)/2 using the current size, so
                // setting 80 on a 100×40 state stores 20. Size must be set before Radius, and both
                // Clone and MixStates do so.
                if (_radius < 0) _radius = 0;
                else {
                    if (_radius > Width / 2) _radius = Width / 2;
                    if (_radius > Height / 2) _radius = Height / 2;
                }
                isDXReady = false;
            }
        }
        private DXImage _img;
        public DXImage Image {
            get => _img;
            // Moves the redraw subscription from the old image to the new one, so only the current
            // image forwards redraw requests; changing Image does not clear isDXReady.
            set {
                if (_img != null) {
                    _img.OnRedrawRequired -= _img_OnRedrawRequired;
                }
                _img = value;
                if (_img != null) _img.OnRedrawRequired += _img_OnRedrawRequired;
            }
        }

        private void _img_OnRedrawRequired(object sender, EventArgs e) {
            Link?.NotifyImageRequiresUpdate(this);
        }

        public VisualState() { }

        /// <summary>
        /// Hue comes from Color.GetHue in degrees, saturation is 1 − min/max of the RGB channels,
        /// and value is max/255; alpha is ignored. Example: (255, 128, 0) gives hue 30, saturation
        /// 1, value 1.
        /// </summary>
        public static void ColorToHSV(ThemedColor color_, out double hue, out double saturation, out double value) {
            Color color = color_;
            int max = Math.Max(color.R, Math.Max(color.G, color.B));
            int min = Math.Min(color.R, Math.Min(color.G, color.B));

            hue = color.GetHue();
            saturation = (max == 0) ? 0 : 1d - (1d * min / max);
            value = max / 255d;
        }

        public static ThemedColor ColorFromHSV(double hue, double saturation, double value) {
            // hi picks the 60° sector of the hue and f is the position inside it. Example: hue 30,
            // saturation 1, value 1 gives hi 0, f 0.5, v 255, p 0 and t 128 (Convert.ToInt32
            // rounds 127.5 to even), returning (255, 128, 0). The result is always fully opaque.
            int hi = Convert.ToInt32(Math.Floor(hue / 60)) % 6;
            double f = hue / 60 - Math.Floor(hue / 60);

            value *= 255;
            int v = Convert.ToInt32(value);
            int p = Convert.ToInt32(value * (1 - saturation));
            int q = Convert.ToInt32(value * (1 - f * saturation));
            int t = Convert.ToInt32(value * (1 - (1 - f) * saturation));

            if (hi == 0)
                return Color.FromArgb(255, v, t, p);
            else if (hi == 1)
                return Color.FromArgb(255, q, v, p);
            else if (hi == 2)
                return Color.FromArgb(255, p, v, t);
            else if (hi == 3)
                return Color.FromArgb(255, p, q, v);
            else if (hi == 4)
                return Color.FromArgb(255, t, p, v);
            else
                return Color.FromArgb(255, v, p, q);
        }

        /// <summary>
        /// Round-trips through HSV to scale saturation, then multiplies each RGB channel by
        /// brightnessFactor with truncation and restores the input alpha; a channel pushed above
        /// 255 makes Color.FromArgb throw.
        /// </summary>
        public static Color applyHueBrightness(ThemedColor c_, float saturationFactor = 1, float brightnessFactor = 1) {
            Color c = c_;
            ColorToHSV(c, out double h, out double s, out double v);
            s *= saturationFactor;
            Color c1 = ColorFromHSV(h, s, v);
            c1 = Color.FromArgb(c.A, (int)(c1.R * brightnessFactor), (int)(c1.G * brightnessFactor), (int)(c1.B * brightnessFactor));
            return c1;
        }
        public static DXImage applyOpacity(DXImage img, float opacityFactor) {
            return img;
        }
        public static Color applyOpacity(Color c, float opacityFactor) {
            // Scales alpha by the factor clamped to 0–1 and rounds it, keeping RGB: alpha 200 with
            // factor 0.5 gives 100.
            return Color.FromArgb((int)Math.Round(c.A * Math.Min(Math.Max(opacityFactor, 0), 1)), c);
        }
        /// <summary>
        /// Folds Opacity into the alpha of a clone's border, face and shadow colors; opacity 0.5
        /// turns a face alpha of 255 into 128.
        /// </summary>
        public virtual VisualState CloneWithOpacity() {
            VisualState v = Clone();
            v.BorderColor = applyOpacity(v.BorderColor, Opacity);
            v.FaceColor = applyOpacity(v.FaceColor, Opacity);
            v.ShadowColor = applyOpacity(v.ShadowColor, Opacity);
            v.Image = applyOpacity(v.Image, Opacity);
            return v;
        }

        public VisualState(float left, float top, float width, float height, float opacity = 1) {
            Left = left;
            Top = top;
            Width = width;
            Height = height;
            Opacity = opacity;
        }

        /// <summary>
        /// Text gets its own Clone() while Image and Link are shared by reference. The initializer
        /// sets Width and Height before Radius, so the radius clamp sees the copied size.
        /// </summary>
        public virtual VisualState Clone() {
            DXString txt = null;
            if (Text != null) txt = Text.Clone();
            return new VisualState() {
                Left = Left,
                Top = Top,
                Width = Width,
                Height = Height,
                Rotation = Rotation,
                Radius = Radius,
                BorderThickness = BorderThickness,
                BorderColor = BorderColor,
                FaceColor = FaceColor,
                ShadowColor = ShadowColor,
                ShadowSpread = ShadowSpread,
                ShadowIntensity = ShadowIntensity,
                ShadowDistance = ShadowDistance,
                ShadowAngle = ShadowAngle,
                Opacity = Opacity,
                Text = txt,
                Image = Image,
                Link = Link
            };
        }


        public static int Mix(int f1, int f2, float p, MixType mt) {
            // Mixes as floats and rounds, so color channels stay whole numbers.
            return (int)Math.Round(Mix((float)f1, (float)f2, p, mt));
        }

        protected static void simplifyMixType(ref float p, ref MixType mt) {
            if (mt == MixType.Retract) {
                // This equals 1 − |1 − 2p|: 0.25 and 0.75 give 0.5, 0.5 gives 1 and 1 gives 0, so
                // the blend reaches the target at mid-run and returns to the start.
                p = (float)(0.5 - Math.Abs(0.5 - p)) * 2;
                mt = MixType.Linear;
            } else if (mt == MixType.EaseIn) {
                // Cubing keeps early progress small: 0.5 becomes 0.125.
                p = p * p * p;
                mt = MixType.Linear;
            } else if (mt == MixType.EaseOut) {
                // Raising to 0.3 front-loads progress: 0.5 becomes about 0.81.
                p = (float)Math.Pow(p, 0.3);
                mt = MixType.Linear;
            } else if (mt == MixType.EaseInEaseOut) {
                // The first half becomes 2p², so 0.25 maps to 0.125 and 0.5 stays 0.5.
                if (p <= 0.5) p = p * (p * 2);
                else {
                    p = p - 0.5f;
                    // The second half follows a square-root curve scaled to join 0.5 and 1. For
                    // example, 0.75 gives 0.5 + sqrt(0.25)/sqrt(0.5) × 0.5 ≈ 0.854.
                    p = (float)Math.Pow(p, 0.5) / (float)Math.Pow(0.5, 0.5) * 0.5f;
                    p = p + 0.5f;
                }
                mt = MixType.Linear;
            }
        }

        public static float Mix(float f1, float f2, float p, MixType mt) {
            simplifyMixType(ref p, ref mt);
            // Interpolates from f1 at p 0 to f2 at p 1; f1 10, f2 20 and p 0.25 give 12.5. The
            // throw is reached only for an mt outside the enum values.
            if (mt == MixType.Linear) return f2 * p + f1 * (1 - p);
            else throw new ArgumentOutOfRangeException(nameof(mt));
        }

        /// <summary>
        /// Fonts switch from f1 to f2 at p 0.5, with no regard to mt.
        /// </summary>
        public static DXFont Mix(DXFont f1, DXFont f2, float p, VisualState.MixType mt) {
            return p < 0.5 ? f1 : f2;
        }
        public static DXImage Mix(DXImage i1, DXImage i2, float p, VisualState.MixType mt) {
            // The image blend uses the eased p; if either image is missing the result is null
            // rather than the other image.
            simplifyMixType(ref p, ref mt);
            if (i1 == null || i2 == null) return null;
            else return new DXMixedImage(i1, i2, p);
        }
        public static string Mix(string s1, string s2, float p, VisualState.MixType mt) {
            return p < 0.5 ? s1 : s2;
        }
        public static MultilingualText Mix(MultilingualText s1, MultilingualText s2, float p, VisualState.MixType mt) {
            // When one side is null the other is returned as is; otherwise each language string
            // switches at p 0.5.
            if (s1 == null || s2 == null) return s1 ?? s2;
            return new MultilingualText(s1.SharedResources, Mix(s1.String1, s2.String1, p, mt), Mix(s1.String2, s2.String2, p, mt));
        }
        public static ThemedColor Mix(ThemedColor f1, ThemedColor f2, float p, VisualState.MixType mt) {
            // At p 0.01 or below the first color is returned unchanged. Otherwise every ARGB
            // channel is interpolated and rounded, so alpha blends too: 0 to 100 at p 0.5 gives
            // 50.
            if (p <= 0.01) return f1;
            else if (p >= 9.99) return f2;
            else return Color.FromArgb(Mix(f1.A, f2.A, p, mt),
                                       Mix(f1.R, f2.R, p, mt),
                                       Mix(f1.G, f2.G, p, mt),
                                       Mix(f1.B, f2.B, p, mt));
        }

        public static PointF Mix(PointF f1, PointF f2, float p, MixType mt) {
            return new PointF(Mix(f1.X, f2.X, p, mt), Mix(f1.Y, f2.Y, p, mt));
        }

        public static DXString Mix(DXString s1, DXString s2, float p, MixType mt) {
            // Resources come from s2 when present, else from s1, and both null gives null. A
            // missing side contributes a transparent color and null text and font, so text fades
            // through the color alpha.
            SharedResources themedResources = null;
            if (s1 != null) themedResources = s1.SharedResources;
            if (s2 != null) themedResources = s2.SharedResources;
            if (themedResources == null) return null;
            MultilingualText txt1 = null;
            MultilingualText txt2 = null;
            if (s1 != null) txt1 = s1.UniversalText;
            if (s2 != null) txt2 = s2.UniversalText;
            ThemedColor col1 = Color.Transparent;
            ThemedColor col2 = Color.Transparent;
            if (s1 != null) col1 = s1.Color;
            if (s2 != null) col2 = s2.Color;
            DXFont font1 = null;
            DXFont font2 = null;
            if (s1 != null) font1 = s1.DXFont;
            if (s2 != null) font2 = s2.DXFont;
            return new DXString(themedResources, "", 10, false) {
                UniversalText = Mix(txt1, txt2, p, mt),
                Color = Mix(col1, col2, p, mt),
                DXFont = Mix(font1, font2, p, mt)
            };
        }

        /// <summary>
        /// Instantly transitions between two states, resulting in target. 
        /// Target is a clone of this with the changes of this applied to it. 
        /// </summary>
        public virtual VisualState MixStates(VisualState target, float p, MixType mt) {
            // Starts from a clone of this state, so Link and anything not blended here come from
            // this state. With Linear, p 0 reproduces this state and p 1 the target, while Retract
            // is back at this state at p 1. Width and Height are set before Radius so the clamp
            // uses the blended size.
            VisualState newState = Clone();
            newState.Left = Mix(Left, target.Left, p, mt);
            newState.Top = Mix(Top, target.Top, p, mt);
            newState.Width = Mix(Width, target.Width, p, mt);
            newState.Height = Mix(Height, target.Height, p, mt);
            newState.Opacity = Mix(Opacity, target.Opacity, p, mt);
            newState.Rotation = Mix(Rotation, target.Rotation, p, mt);
            newState.BorderThickness = Mix(BorderThickness, target.BorderThickness, p, mt);
            newState.Radius = Mix(Radius, target.Radius, p, mt);
            newState.ShadowSpread = Mix(ShadowSpread, target.ShadowSpread, p, mt);
            newState.ShadowIntensity = Mix(ShadowIntensity, target.ShadowIntensity, p, mt);
            newState.ShadowDistance = Mix(ShadowDistance, target.ShadowDistance, p, mt);
            newState.ShadowAngle = Mix(ShadowAngle, target.ShadowAngle, p, mt);
            newState.BorderColor = Mix(BorderColor, target.BorderColor, p, mt);
            newState.FaceColor = Mix(FaceColor, target.FaceColor, p, mt);
            newState.ShadowColor = Mix(ShadowColor, target.ShadowColor, p, mt);
            newState.Text = Mix(Text, target.Text, p, mt);
            newState.Image = Mix(Image, target.Image, p, mt);
            return newState;
        }
    }
}
