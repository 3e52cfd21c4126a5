/*
 * Holds a window's position, size, pinned flag and slot, converts them to and from one delimited
 * string, and fits them into a screen area. Parse splits on ';' and returns defaults when the
 * input is short or invalid, while Serialize joins fields with the Bp resource value. FitInto and
 * ClampToArea return adjusted copies and leave the instance unchanged.
 */
using System;
using System.Globalization;
using Resources;

namespace App.Protection
{
    public sealed class WindowPlacement
    {
        public const double DefaultWidth = 1240;
        public const double DefaultHeight = 800;

        public const double MinWidth = 760;
        public const double MinHeight = 480;

        /// <summary>
        /// NaN marks a missing position: Serialize writes it as 0, and ClampToArea treats it as
        /// off-screen and centers the window.
        /// </summary>
        public double Left = double.NaN;
        public double Top = double.NaN;
        public double Width = DefaultWidth;
        public double Height = DefaultHeight;
        public bool IsPinned;
        public int Slot;

        public static WindowPlacement Parse(string aa)
        {
            WindowPlacement ab = new WindowPlacement();
            try
            {
                // Expects left;top;width;height, then optional pinned and slot fields. For
                // example, "10;20;800;600" gives Left 10, Top 20, Width 800, Height 600, unpinned,
                // Slot 0. Any invalid size, position or number leaves every field at its default.
                string[] ac = (aa ?? StringResources.B()).Trim().Split(';');
                if (ac.Length < 4) return ab;

                Func<string, double> ad = (s) => double.Parse(s,
                    NumberStyles.Float, CultureInfo.InvariantCulture);
                double ae = ad(ac[0]), af = ad(ac[1]), ag = ad(ac[2]), ah = ad(ac[3]);
                if (double.IsNaN(ae) || double.IsNaN(af) || double.IsInfinity(ae)
                    || double.IsInfinity(af) || !(ag > 0) || !(ah > 0)) return ab;

                ab.Left = ae;
                ab.Top = af;
                ab.Width = ag;
                ab.Height = ah;
                if (ac.Length > 4) ab.IsPinned = ac[4] == StringResources.Br();

                int ai;
                // A slot that does not parse or falls outside 0 to 19 is ignored, keeping 0 while
                // the other parsed fields stay set.
                if (ac.Length > 5
                    && int.TryParse(ac[5], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out ai)
                    && ai >= 0 && ai < 20)
                    ab.Slot = ai;
            }
            catch
            {
                return new WindowPlacement();
            }

            return ab;
        }

        public string Serialize()
        {
            CultureInfo aa = CultureInfo.InvariantCulture;

            return (double.IsNaN(Left) ? 0.0 : Left).ToString(StringResources.BR(), aa) + StringResources.Bp()
                + (double.IsNaN(Top) ? 0.0 : Top).ToString(StringResources.BR(), aa) + StringResources.Bp()
                + Width.ToString(StringResources.BR(), aa) + StringResources.Bp()
                + Height.ToString(StringResources.BR(), aa) + StringResources.Bp()
                + (IsPinned ? StringResources.Br() : StringResources.BR()) + StringResources.Bp()
                + Slot.ToString(aa);
        }

        public WindowPlacement FitInto(double aa, double ab, double ac, double ad)
        {
            return ClampToArea(aa, ab, ac, ad, MinWidth, MinHeight);
        }

        public WindowPlacement ClampToArea(double aa, double ab, double ac, double ad,
            double ae, double af)
        {
            WindowPlacement ag = new WindowPlacement();
            ag.Left = Left;
            ag.Top = Top;
            ag.Width = Width;
            ag.Height = Height;
            ag.IsPinned = IsPinned;
            ag.Slot = Slot;

            if (!(ac > 0) || !(ad > 0)) return ag;

            // The minimum wins over the area, so an area 700 wide gives Width 760 through FitInto.
            ag.Width = Math.Max(ae, Math.Min(ac, ag.Width));
            ag.Height = Math.Max(af, Math.Min(ad, ag.Height));

            // Visible means the right edge lies at least 120 right of the area's left edge, the
            // left edge at least 120 left of its right edge, and the top lies between 10 above the
            // area's top and 60 above its bottom.
            bool ah = !double.IsNaN(ag.Left) && !double.IsNaN(ag.Top)
                && ag.Left + ag.Width - 120.0 >= aa && ag.Left + 120.0 <= aa + ac
                && ag.Top >= ab - 10.0 && ag.Top + 60.0 <= ab + ad;
            if (!ah)
            {
                // An area of 0,0,1920,1080 with a 1240 by 800 window gives Left 340 and Top 140.
                // Math.Max pins a window larger than the area to the area's left or top edge.
                ag.Left = aa + Math.Max(0.0, (ac - ag.Width) / 2.0);
                ag.Top = ab + Math.Max(0.0, (ad - ag.Height) / 2.0);
            }

            return ag;
        }
    }
}
