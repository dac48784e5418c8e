/*
 * Finds a color that stands out against a given one and supplies two fixed palettes. GetContrast
 * first replaces very dark or very light inputs with a fixed pink or green. It then rotates the
 * hue half a turn through a ConvertToHSB and ConvertToRGB round trip. Both converters keep
 * channels and brightness on the 0–255 scale, with saturation as a 0–1 ratio and hue in degrees.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime;

namespace JalnoNor.Graphics
{
    public static class GraphicsUtils
    {
        /// <summary>
        /// Example with opaque black (0,0,0): the average 0 selects (221,57,138), whose hue of
        /// about 330 degrees becomes about 150, giving roughly (57,221,140) at full alpha.
        /// </summary>
        public static Color GetContrast(this Color source, bool preserveOpacity = true)
        {
            Color newColor = source;
            // Integer average of the three channels, at most 765 / 3 = 255, so the byte cast
            // cannot overflow.
            byte avg = (byte)((source.R + source.G + source.B) / 3);
            // Averages in 110–144 keep the source's own color; inside this branch avg < 123 means
            // avg < 110, so dark inputs get the pink and light ones the green.
            if (avg < 110 || avg > 144)
            {
                // Make sure it is a decent contrast to middle gray by using reds and greens.
                if (avg < 123)
                {
                    newColor = Color.FromArgb(221, 57, 138);
                }
                else
                {
                    newColor = Color.FromArgb(34, 198, 117);
                }
            }
            byte alpha = source.A;
            if (!preserveOpacity)
            {
                // Raises alpha to at least 127 so the result is never mostly transparent.
                alpha = (byte)Math.Max(source.A, (byte)0x7F);
            }
            RGB rgb = new RGB()
            {
                R = newColor.R,
                G = newColor.G,
                B = newColor.B,
            };
            HSB hsb = ConvertToHSB(rgb);
            hsb.H = hsb.H < 180 ? (hsb.H + 180) : (hsb.H - 180);
            rgb = ConvertToRGB(hsb);
            return Color.FromArgb(alpha, (byte)rgb.R, (byte)rgb.G, (byte)rgb.B);
        }
        internal struct HSB
        {
            internal double H;
            internal double S;
            internal double B;
        };

        internal struct RGB
        {
            internal double R;
            internal double G;
            internal double B;
        }

        /// <summary>
        /// Hue-sector conversion: c is the chroma, x the middle component and m the offset added to
        /// every channel, so outputs share the scale of hsb.B. A gray with S = 0 gives c = 0, and
        /// every channel equals B.
        /// </summary>
        internal static RGB ConvertToRGB(HSB hsb)
        {
            double c = hsb.S * hsb.B;
            double hp = hsb.H / 60;
            double x = c * (1 - Math.Abs(((hp) % 2) - 1));
            double r = 0d;
            double g = 0d;
            double b = 0d;
            if (hp >= 0 && hp < 1)
            {
                r = c;
                g = x;
            }
            else if (hp >= 1 && hp < 2)
            {
                r = x;
                g = c;
            }
            else if (hp >= 2 && hp < 3)
            {
                g = c;
                b = x;
            }
            else if (hp >= 3 && hp < 4)
            {
                g = x;
                b = c;
            }
            else if (hp >= 4 && hp < 5)
            {
                r = x;
                b = c;
            }
            else if (hp >= 5 && hp <= 6)
            {
                r = c;
                b = x;
            }
            double m = hsb.B - c;
            return new RGB() { R = r + m, B = b + m, G = g + m };

        }

        /// <summary>
        /// Brightness is the largest channel and saturation is chroma over it; when chroma is zero,
        /// hue and saturation stay 0, which also avoids dividing by a zero brightness.
        /// </summary>
        internal static HSB ConvertToHSB(RGB rgb)
        {
            double r = rgb.R;
            double g = rgb.G;
            double b = rgb.B;
            double max = Max(r, g, b);
            double min = Min(r, g, b);
            double c = max - min;
            double hp = 0d;
            if (c != 0)
            {
                if (max == r)
                {
                    hp = ((g - b) / c);
                }
                else if (max == g)
                {
                    hp = ((b - r) / c) + 2;
                }
                else
                {
                    hp = ((r - g) / c) + 4;
                }

            }

            double h = hp * 60;
            // Red-dominant colors with blue above green give a negative hue, wrapped here into
            // 0–360.
            if (h < 0)
            {
                h = h + 360;
            }
            double br = max;
            double sat = 0d;
            if (c != 0)
            {
                sat = c / br;
            }
            return new HSB() { H = h, S = sat, B = br };
        }

        private static double Max(double d1, double d2, double d3)
        {
            if (d1 > d2)
            {
                return Math.Max(d1, d3);
            }
            return Math.Max(d2, d3);
        }
        private static double Min(double d1, double d2, double d3)
        {
            if (d1 < d2)
            {
                return Math.Min(d1, d3);
            }
            return Math.Min(d2, d3);
        }

        public static Color[] CommonBrightColors()
        {
            // Each value's lowest byte becomes red, the next green and the next blue; alpha is
            // 255.
            return (new uint[] { 0xF2D7D5, 0xEBDEF0, 0xD4E6F1, 0xD1F2EB, 0xFCF3CF, 0xFAE5D3, 0xEAEDED, 0xD6DBDF, 0xB2EBF2, 0xC5CAE9, 0xFFF3E0, 0xD5F5E3, 0xD7CCC8, 0xE9F7EF, 0xFADBD8, 0xFBE9E7, 0xD7BDE2, 0xECEFF1, 0xEBF5FB, 0xD6DBDF }).Select(v => Color.FromArgb((int)(v % 256), (int)((v >> 8) % 256), (int)((v >> 16) % 256))).ToArray();
        }
        public static Color[] CommonColors()
        {
            return (new uint[] { 0xB71C1C, 0x4A148C, 0x880E4F, 0x1A237E, 0x006064, 0x0D47A1, 0x1B5E20, 0x827717, 0xFF6F00, 0xBF360C, 0x3E2723, 0x212121, 0x37474F, 0xFDD835, 0x4CAF50, 0x0033FF, 0xFF00FF, 0x336699, 0xFF0033, 0x9C27B0 }).Select(v => Color.FromArgb((int)(v % 256), (int)((v >> 8) % 256), (int)((v >> 16) % 256))).ToArray();
        }
    }
}
