namespace Overlays
{
    // Axis-aligned rectangle with an optional weight (Weight > 0 marks a soft obstacle).
    public struct WeightedRect
    {
        public float X, Y, Width, Height, Weight;
        public WeightedRect(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; Weight = 0f; }
        public WeightedRect(float x, float y, float width, float height, float weight) { X = x; Y = y; Width = width; Height = height; Weight = weight; }
        public float Right => X + Width;
        public float Bottom => Y + Height;

        // Overlap area of intersection.
        public float IntersectionArea(WeightedRect other)
        {
            float overlapL = System.Math.Min(Right, other.Right) - System.Math.Max(X, other.X);
            float overlapW = System.Math.Min(Bottom, other.Bottom) - System.Math.Max(Y, other.Y);
            // Zero-width or negative overlaps count as nothing, and the negated form also returns
            // 0 when either extent is NaN.
            if (!(overlapL > 0) || !(overlapW > 0)) return 0;
            return overlapL * overlapW;
        }

        /// <summary>
        /// True when this rectangle lies inside other, with half a unit of slack on each edge so
        /// float rounding at the border does not reject a flush fit.
        /// </summary>
        public bool Contains(WeightedRect other) => X >= other.X - 0.5f && Y >= other.Y - 0.5f &&
                                Right <= other.Right + 0.5f && Bottom <= other.Bottom + 0.5f;

        public override string ToString() => "[" + X.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + ", " +
                                             Y.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + ", " +
                                             Width.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + ", " +
                                             Height.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + "]";
    }

    public static class RectLayout
    {
        /// <summary>
        /// Selects the first candidate that is fully inside the bounding box and does not overlap the obstacles.
        /// Otherwise a candidate without hard overlap and with the least weighted soft overlap is preferred,
        /// then the one with minimal total overlap.
        /// </summary>
        public static int FindBestFit(System.Collections.Generic.IList<WeightedRect> candidates, WeightedRect bounds, System.Collections.Generic.IList<WeightedRect> obstacles, out WeightedRect chosen)
        {
            chosen = candidates.Count > 0 ? candidates[0] : new WeightedRect(bounds.X, bounds.Y, 0, 0);
            int bestIndex = -1;
            float bestOverlap = float.MaxValue;
            float bestSoftOverlap = float.MaxValue;
            int bestSoftIndex = -1;
            WeightedRect bestSoftRect = chosen;

            for (int i = 0; i < candidates.Count; i++)
            {
                var c = candidates[i];
                // Candidates that leave the bounds are never chosen; if none fits, chosen stays
                // candidates[0] and -1 is returned.
                if (!c.Contains(bounds)) continue;
                float hardOverlap = 0, softOverlap = 0;
                if (obstacles != null)
                {
                    foreach (var ob in obstacles)
                    {
                        float ol = c.IntersectionArea(ob);
                        // Soft obstacles add area times weight, so a weight of 2 makes a 10×10
                        // overlap cost 200; weight 0 or below counts as a hard obstacle at full
                        // area.
                        if (ob.Weight > 0) softOverlap += ol * ob.Weight;
                        else hardOverlap += ol;
                    }
                }
                // A candidate touching nothing wins at once, so list order sets priority among
                // clean fits.
                if (hardOverlap <= 0 && softOverlap <= 0) { chosen = c; return i; }
                // Any candidate free of hard overlap beats every candidate with hard overlap,
                // whatever its weighted total.
                if (hardOverlap <= 0 && softOverlap < bestSoftOverlap)
                {
                    bestSoftOverlap = softOverlap; bestSoftIndex = i; bestSoftRect = c;
                }
                // Strict less-than keeps the earliest candidate on ties; this total mixes raw hard
                // area with weighted soft area.
                if (hardOverlap + softOverlap < bestOverlap)
                {
                    bestOverlap = hardOverlap + softOverlap;
                    bestIndex = i;
                    chosen = c;
                }
            }
            // This soft-only winner overrides the total-overlap winner stored in chosen above.
            if (bestSoftIndex >= 0) { chosen = bestSoftRect; return bestSoftIndex; }
            return bestIndex;
        }

        /// <summary>
        /// Appends a grid of candidate rectangles of size w × h to the given list,
        /// scanning the bounding box from the top right with the given step.
        /// </summary>
        public static System.Collections.Generic.List<WeightedRect> FillGrid(System.Collections.Generic.List<WeightedRect> seed, float w, float h,
                                                       WeightedRect bounds, float rightPad, float gridStep)
        {
            var list = new System.Collections.Generic.List<WeightedRect>(seed);
            // Steps below 4 would make the grid too dense, so only the seed copy is returned; the
            // seed list itself is never changed.
            if (gridStep < 4) return list;
            // Rows start 6 below the top and must end at least 2 above the bottom; with no room
            // for one row, no cells are added.
            for (float y = bounds.Y + 6; y + h <= bounds.Bottom - 2; y += gridStep)
            {
                // Columns run right to left from 10 left of the padded right edge, so right-hand
                // cells come first and win ties in FindBestFit.
                for (float x = bounds.Right - rightPad - w - 10f; x >= bounds.X + 4; x -= gridStep)
                {
                    list.Add(new WeightedRect(x, y, w, h));
                }
            }
            return list;
        }

        /// <summary>
        /// Generates prioritized anchor candidates along the corners and edges of the bounding box.
        /// </summary>
        public static System.Collections.Generic.List<WeightedRect> BuildFrameSlots(float w, float h, WeightedRect bounds, float rightPad, float topPad, float bottomPad,
                                                       float levelsBottomAbsY, float showLevelsPad)
        {
            var list = new System.Collections.Generic.List<WeightedRect>();
            float right = bounds.Right - rightPad - showLevelsPad;
            float topY = bounds.Y + topPad;
            float bottomY = bounds.Bottom - bottomPad - showLevelsPad;
            list.Add(new WeightedRect(right - w, topY, w, h));                      // Upper right
            // Centered in the width left after rightPad, ignoring showLevelsPad.
            list.Add(new WeightedRect(bounds.X + (bounds.Width - rightPad - w) / 2f, topY, w, h)); // Upper center
            list.Add(new WeightedRect(right - w, bottomY - h, w, h));                // Lower right
            // Zero or negative levelsBottomAbsY means there is no levels panel, so this slot is
            // skipped.
            if (levelsBottomAbsY > 0) list.Add(new WeightedRect(bounds.X + showLevelsPad, levelsBottomAbsY + showLevelsPad, w, h)); // Below levels panel
            list.Add(new WeightedRect(bounds.X + showLevelsPad, bottomY - h, w, h));   // Lower left
            list.Add(new WeightedRect(bounds.X + showLevelsPad, topY, w, h));      // Upper left
            // Uses the raw right edge without rightPad, so it can sit further right than the first
            // slot.
            list.Add(new WeightedRect(bounds.Right - w - showLevelsPad, topY, w, h)); // Very top right
            return list;
        }

        /// <summary>
        /// Shifts the start position to the right past overlapping obstacles (up to four passes),
        /// as long as the shifted rectangle still fits inside the bounds.
        /// </summary>
        public static float ResolveXOffset(float startX, float startY, float w, float h, WeightedRect bounds, System.Collections.Generic.IList<WeightedRect> obstacles)
        {
            if (obstacles == null) return startX;
            for (int pass = 0; pass < 4; pass++)
            {
                var rect = new WeightedRect(startX, startY, w, h);
                bool overlaps = false;
                foreach (var ob in obstacles)
                {
                    if (rect.IntersectionArea(ob) > 0)
                    {
                        // There is an overlap - we offset right beyond this obstacle
                        if (ob.Right + 8 + w <= bounds.Right)
                        {
                            // The 8-unit gap keeps the panel from touching the obstacle edge.
                            startX = ob.Right + 8;
                            overlaps = true;
                            break;
                        }
                    }
                }
                // Stops early when no further shift happened; after four passes the last position
                // is returned even if it still overlaps.
                if (!overlaps) break;
            }
            return startX;
        }
    }
}
