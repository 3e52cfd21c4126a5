/*
 * Converts between float RGB components (0–1) and WPF brushes. It builds frozen brushes, tests
 * whether a brush equals a colour, and converts a brush to RGBA floats with a default
 * substitution. It also maps dash-style names to Direct2D styles or integer codes.
 */
using System;
using System.Windows.Media;
using Resources;

namespace Trading2
{
    public static class ColorUtil
    {
        public static byte ToByte(float value)
        {
            // Scales and rounds, then clamps to 0–255. For example, 0.5 × 255 = 127.5 rounds to
            // even, giving 128, and 1.2 gives 306, which clamps to 255.
            int v = (int)Math.Round(value * 255f);
            return (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
        }

        public static SolidColorBrush MakeBrush(float r, float g, float b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(ToByte(r), ToByte(g), ToByte(b)));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Any non-solid brush counts as a match. A solid brush matches only with equal RGB, alpha
        /// 255 and opacity of at least 0.999.
        /// </summary>
        public static bool IsColorMatch(Brush brush, float r, float g, float b)
        {
            SolidColorBrush solid = brush as SolidColorBrush;
            if (solid == null) return true;
            Color c = solid.Color;
            if (c.R == ToByte(r) && c.G == ToByte(g) && c.B == ToByte(b) && c.A == 255)
            {
                return solid.Opacity >= 0.999;
            }
            return false;
        }

        /// <summary>
        /// Alpha is the colour alpha times the brush opacity, so A 255 at opacity 0.5 gives 0.5. If
        /// the brush's RGB equals r, g, b, the default colour is returned with that alpha. A
        /// non-solid brush gives the default fully opaque.
        /// </summary>
        public static float[] ToColorArray(Brush brush, float r, float g, float b, float defaultR, float defaultG, float defaultB)
        {
            SolidColorBrush solid = brush as SolidColorBrush;
            if (solid == null) return new float[] { defaultR, defaultG, defaultB, 1f };
            Color c = solid.Color;
            float alpha = (float)(c.A / 255d * solid.Opacity);
            if (c.R == ToByte(r) && c.G == ToByte(g) && c.B == ToByte(b))
            {
                return new float[] { defaultR, defaultG, defaultB, alpha };
            }
            return new float[] { c.R / 255f, c.G / 255f, c.B / 255f, alpha };
        }

        /// <summary>
        /// A null or unknown name returns Solid and false; both dash-dot names map to DashDot.
        /// </summary>
        public static bool TryParseDash(string name, out SharpDX.Direct2D1.DashStyle style)
        {
            string key = name ?? StringResources.blank();
            if (key == StringResources.dashName())
            {
                style = SharpDX.Direct2D1.DashStyle.Dash;
                return true;
            }
            if (key == StringResources.dotName())
            {
                style = SharpDX.Direct2D1.DashStyle.Dot;
                return true;
            }
            if (key == StringResources.dashDotName() || key == StringResources.dashDotAltName())
            {
                style = SharpDX.Direct2D1.DashStyle.DashDot;
                return true;
            }
            style = SharpDX.Direct2D1.DashStyle.Solid;
            return false;
        }

        public static int DashToCode(string name)
        {
            // Uses the same names as TryParseDash: 1 for dash, 2 for dot, 3 for either dash-dot
            // name, and 0 otherwise, including null.
            if (name == StringResources.dashName()) return 1;
            if (name == StringResources.dotName()) return 2;
            if (name == StringResources.dashDotName() || name == StringResources.dashDotAltName()) return 3;
            return 0;
        }
    }
}
