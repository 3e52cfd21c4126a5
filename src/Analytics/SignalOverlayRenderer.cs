/*
 * Draws trading overlays on a chart panel through Direct2D: colored session bands, dashed level
 * lines, pinned markers, reading badges, stacked price labels and a header card. Render is the
 * single entry point. It works out the header rectangle first, so any later label that overlaps
 * the header is skipped, and it draws the header last so it sits on top. Brushes, text formats and
 * the dash style are cached per render target and disposed when the target changes or on Dispose.
 * Render returns the header's height plus a margin, also kept in LastHeight, and zero when no
 * header is drawn.
 */
namespace Analytics
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using SharpDX;
    using SharpDX.Direct2D1;
    using SharpDX.DirectWrite;
    using NinjaTrader.Core;
    using NinjaTrader.Gui.Chart;

    public sealed class SignalOverlayRenderer : IDisposable
    {
        /// <summary>
        /// Brushes keyed by packed RGBA bytes (see GetBrush). They belong to renderTarget and are
        /// released whenever Render receives a different target.
        /// </summary>
        private readonly Dictionary<long, SolidColorBrush> brushCache = new Dictionary<long, SolidColorBrush>();

        /// <summary>
        /// Text formats keyed by size in tenths, times four, plus the bold and centered flags (see
        /// GetTextFormat).
        /// </summary>
        private readonly Dictionary<int, TextFormat> textFormatCache = new Dictionary<int, TextFormat>();

        /// <summary>
        /// The target the cached resources were created on; Render compares it by reference.
        /// </summary>
        private RenderTarget renderTarget;

        private StrokeStyle dashStyle;

        /// <summary>
        /// Distance from the panel top to just below the header drawn by the last Render call. It
        /// is reset to 0 at the start of Render, so it stays 0 when no header was drawn or drawing
        /// failed.
        /// </summary>
        public float LastHeight;

        /// <summary>
        /// Used by FormatPrice so price labels are formatted with a fixed culture rather than the
        /// thread's culture.
        /// </summary>
        private static readonly CultureInfo FormatCulture = CultureInfo.GetCultureInfo(Resources.StringResources.CultureName());

        /// <summary>
        /// Palette entries are RGBA components from 0 to 1, the form GetBrush takes.
        /// </summary>
        private static readonly float[] RedColor = new float[]
        {
            0.95f,
            0.32f,
            0.32f,
            1f
        };

        private static readonly float[] GreenColor = new float[]
        {
            0.22f,
            0.85f,
            0.46f,
            1f
        };

        private static readonly float[] AmberColor = new float[]
        {
            0.97f,
            0.77f,
            0.22f,
            1f
        };

        private static readonly float[] BackgroundColor = new float[]
        {
            0.06f,
            0.07f,
            0.09f,
            1f
        };

        private static readonly float[] TextColor = new float[]
        {
            0.97f,
            0.97f,
            0.98f,
            1f
        };

        private static readonly float[] MutedTextColor = new float[]
        {
            0.7f,
            0.72f,
            0.76f,
            1f
        };

        public void Dispose()
        {
            this.ReleaseResources();
            // With renderTarget null, the next Render call always sees a different target and
            // binds to it.
            renderTarget = null;
        }

        /// <summary>
        /// Disposes every cached brush, every text format and the dash style, and empties the
        /// caches so they are rebuilt on the next request. Exceptions are swallowed, so neither
        /// Dispose nor a target switch throws.
        /// </summary>
        private void ReleaseResources()
        {
            try
            {
                foreach (KeyValuePair<long, SolidColorBrush> brushEntry in brushCache)
                {
                    brushEntry.Value.Dispose();
                }
                brushCache.Clear();
                foreach (KeyValuePair<int, TextFormat> formatEntry in textFormatCache)
                {
                    formatEntry.Value.Dispose();
                }
                textFormatCache.Clear();
                if (dashStyle != null)
                {
                    dashStyle.Dispose();
                }
                dashStyle = null;
            }
            catch
            {
            }
        }

        private static int ToByte(float component)
        {
            // Clamps to 0..1, scales to 255 and rounds. For example, 0.62 gives 158.1, so 158, and
            // 1.4 gives 255.
            return (int)Math.Round((double)(Math.Max(0f, Math.Min(1f, component)) * 255f));
        }

        private SolidColorBrush GetBrush(float[] color, float alpha)
        {
            // Packs the R, G, B and alpha bytes into 32 bits; the uint cast keeps a red byte of
            // 128 or more from giving a negative key. Colors that round to the same bytes share
            // the brush created for the first of them.
            long key = (long)((uint)(ToByte(color[0]) << 24 | ToByte(color[1]) << 16 | ToByte(color[2]) << 8 | ToByte(alpha)));
            SolidColorBrush brush;
            if (brushCache.TryGetValue(key, out brush))
            {
                return brush;
            }
            // Alpha is clamped here, as in the key, while the color components are passed
            // unclamped.
            brush = new SolidColorBrush(renderTarget, new Color4(color[0], color[1], color[2], Math.Max(0f, Math.Min(1f, alpha))));
            brushCache[key] = brush;
            return brush;
        }

        private TextFormat GetTextFormat(float size, bool bold, bool centered)
        {
            // Size in tenths times four leaves the two low bits free for the flags. For example,
            // 13.5 bold and not centered gives 135 × 4 + 1 = 541. Sizes that round to the same
            // tenth share one format.
            int key = (int)Math.Round((double)(size * 10f)) * 4 + (bold ? 1 : 0) + (centered ? 2 : 0);
            TextFormat format;
            if (textFormatCache.TryGetValue(key, out format))
            {
                return format;
            }
            format = new TextFormat(Globals.DirectWriteFactory, Resources.StringResources.FontFamilyName(), bold ? FontWeight.Bold : FontWeight.Regular, SharpDX.DirectWrite.FontStyle.Normal, size);
            // No wrapping keeps each label on one line; DrawText with Clip cuts off whatever
            // overflows its rectangle.
            format.WordWrapping = WordWrapping.NoWrap;
            if (centered)
            {
                format.TextAlignment = TextAlignment.Center;
            }
            textFormatCache[key] = format;
            return format;
        }

        private StrokeStyle GetDashStyle()
        {
            // Created on first use from the target's factory, then reused for level lines and
            // unconfirmed marker outlines until resources are released.
            if (dashStyle == null)
            {
                dashStyle = new StrokeStyle(renderTarget.Factory, new StrokeStyleProperties
                {
                    DashStyle = SharpDX.Direct2D1.DashStyle.Dash
                });
            }
            return dashStyle;
        }

        private static float MeasureText(string text, TextFormat format)
        {
            try
            {
                // Lays the text out in a 2000 × 200 box and returns its width including trailing
                // spaces; null is measured as the default text.
                using (TextLayout layout = new TextLayout(Globals.DirectWriteFactory, text ?? Resources.StringResources.DefaultText(), format, 2000f, 200f))
                {
                    return layout.Metrics.WidthIncludingTrailingWhitespace;
                }
            }
            catch
            {
                // If layout fails, the width is estimated at 0.58 × font size per character; for
                // example, 10 characters at size 10 give 58.
                return (text ?? Resources.StringResources.DefaultText()).Length * format.FontSize * 0.58f;
            }
        }

        private static bool Intersects(RectangleF rect, RectangleF other)
        {
            // A strict overlap test. A zero or negative width on either side returns false, so the
            // empty header rectangle Render starts with never blocks a label.
            return other.Width > 0f && rect.Width > 0f && rect.Left < other.Right && rect.Right > other.Left && rect.Top < other.Bottom && rect.Bottom > other.Top;
        }

        private static string FormatPrice(double value)
        {
            return value.ToString(Resources.StringResources.PriceFormat(), FormatCulture);
        }

        /// <summary>
        /// The chart objects and options are required; hub and signal may be null, which only skips
        /// the parts that read them.
        /// </summary>
        public float Render(RenderTarget target, ChartControl chartControl, ChartScale chartScale, ChartPanel chartPanel, ChartBars chartBars, Licensing2.ChartDataHub hub, Licensing2.SignalInfo signal, OverlaySettings options, float dpiScale, float topOffset)
        {
            // Reset first so every early return reports no header height.
            LastHeight = 0f;
            if (target == null || chartControl == null || chartScale == null || chartPanel == null || chartBars == null || options == null || !options.Any)
            {
                return 0f;
            }
            // Direct2D brushes and stroke styles belong to the target that made them, so a new
            // target drops every cached resource.
            if (!object.ReferenceEquals(target, renderTarget))
            {
                this.ReleaseResources();
                renderTarget = target;
            }
            // Combines both factors, each with a floor. DPI 1.0 and multiplier 0.5 give 1.0 × 0.6
            // = 0.6; DPI 0.5 with multiplier 1 gives 0.85.
            float scale = Math.Max(0.85f, dpiScale) * Math.Max(0.6f, options.ScaleMultiplier);
            float left = chartPanel.X;
            float top = chartPanel.Y;
            float width = chartPanel.W;
            float height = chartPanel.H;
            float right = left + width;
            float bottom = top + height;
            // Saved so the finally block can restore the target's mode even after an early return
            // or an error.
            AntialiasMode previousMode = renderTarget.AntialiasMode;
            try
            {
                renderTarget.AntialiasMode = AntialiasMode.PerPrimitive;
                DateTime fromTime;
                DateTime toTime;
                try
                {
                    // The times of the first and last visible bars bound the x mapping; if they
                    // can't be read, nothing is drawn.
                    fromTime = chartBars.GetTimeByBarIdx(chartControl, chartBars.FromIndex);
                    toTime = chartBars.GetTimeByBarIdx(chartControl, chartBars.ToIndex);
                }
                catch
                {
                    return 0f;
                }
                // Maps an exchange time to a panel x. At or before the first visible bar it
                // returns left - 1. More than one minute past the last bar it returns right + 1,
                // and within that minute it returns the last bar's x. For example, with the last
                // bar at 10:00, a time of 10:00:30 snaps to that bar while 10:02 falls off the
                // right edge. A failed lookup returns NaN, which callers skip or replace.
                Func<DateTime, float> toX = delegate (DateTime time)
                {
                    DateTime localTime = ChartHelpers.ToLocalTime(time);
                    if (localTime <= fromTime)
                    {
                        return left - 1f;
                    }
                    if (localTime >= toTime)
                    {
                        if (!(localTime > toTime.AddMinutes(1.0)))
                        {
                            return chartControl.GetXByTime(toTime);
                        }
                        return right + 1f;
                    }
                    try
                    {
                        return chartControl.GetXByTime(localTime);
                    }
                    catch
                    {
                        return float.NaN;
                    }
                };
                // Zero width means no header, and Intersects then never reports an overlap.
                RectangleF headerRect = new RectangleF(0f, 0f, 0f, 0f);
                TextFormat titleFormat = this.GetTextFormat(13.5f * scale, true, false);
                TextFormat subtitleFormat = this.GetTextFormat(10f * scale, false, false);
                string title = (signal != null) ? signal.Title : Resources.StringResources.DefaultText();
                string subtitle = (signal != null && signal.Message.Length > 0) ? signal.Message : Resources.StringResources.DefaultText();
                // A longer subtitle keeps 69 characters plus a suffix; for example, a
                // 100-character subtitle becomes 69 characters plus the suffix.
                if (subtitle.Length > 70)
                {
                    subtitle = subtitle.Substring(0, 69) + Resources.StringResources.TruncationSuffix();
                }
                if (options.ShowHeader && signal != null)
                {
                    float padding = 9f * scale;
                    float iconSpace = 16f * scale;
                    // The width fits the wider of the two texts, plus padding on both sides, the
                    // dot area and a margin. At scale 1 with text widths of 120 and 150, that is
                    // 150 + 18 + 16 + 4 = 188, and the height is 24 + 15 + 2 = 41.
                    float headerWidth = Math.Max(MeasureText(title, titleFormat), (subtitle.Length > 0) ? MeasureText(subtitle, subtitleFormat) : 0f) + 2f * padding + iconSpace + 4f * scale;
                    float headerHeight = 24f * scale + ((subtitle.Length > 0) ? (15f * scale) : 0f) + 2f * scale;
                    // Placed below topOffset, and never above the panel top, inset 8 × scale from
                    // the left. The width is capped at the panel width less 16 × scale, so a very
                    // narrow panel gives a zero or negative width and no header.
                    headerRect = new RectangleF(left + 8f * scale, top + Math.Max(0f, topOffset) + 6f * scale, Math.Min(headerWidth, width - 16f * scale), headerHeight);
                }
                if (hub != null && (options.ShowFills || options.ShowLabels))
                {
                    foreach (Licensing2.SessionRange session in hub.Sessions)
                    {
                        // A session band runs from End to Updated; bands that fall wholly off
                        // either side or fail to map are skipped.
                        float startX = toX(session.End);
                        float endX = toX(session.Updated);
                        if (!float.IsNaN(startX) && !float.IsNaN(endX) && (endX >= left && startX <= right))
                        {
                            float clippedLeft = Math.Max(left, startX);
                            float clippedRight = Math.Min(right, endX);
                            // Bands clipped to less than a pixel are not drawn.
                            if (clippedRight - clippedLeft >= 1f)
                            {
                                float[] sessionColor = options.GetPalette(session.Index);
                                if (options.ShowFills)
                                {
                                    renderTarget.FillRectangle(new RectangleF(clippedLeft, top, clippedRight - clippedLeft, height), this.GetBrush(sessionColor, options.FillOpacity));
                                    // The edge line marks the band's start only when that start
                                    // lies inside the panel, not where clipping cut the band.
                                    if (startX >= left)
                                    {
                                        renderTarget.DrawLine(new Vector2(clippedLeft, top), new Vector2(clippedLeft, bottom), this.GetBrush(sessionColor, Math.Min(0.6f, options.FillOpacity * 4f)), 1f);
                                    }
                                }
                                // A label needs more than 90 × scale of visible band. sessionNames
                                // is indexed by the session's Index, the same value GetPalette
                                // uses.
                                if (options.ShowLabels && clippedRight - clippedLeft > 90f * scale)
                                {
                                    RectangleF labelRect = new RectangleF(clippedLeft + 4f * scale, top + 4f * scale, clippedRight - clippedLeft - 8f * scale, 18f * scale);
                                    if (!Intersects(labelRect, headerRect))
                                    {
                                        renderTarget.DrawText(Resources.StringResources.SessionLabelPrefix() + Licensing2.SessionAnalyzer.sessionNames[session.Index].ToUpperInvariant(), this.GetTextFormat(11f * scale, true, true), labelRect, this.GetBrush(sessionColor, 0.95f), DrawTextOptions.Clip);
                                    }
                                }
                            }
                        }
                    }
                }
                // Each drawn line is remembered with its y, so the labels can be stacked later in
                // a single pass.
                List<KeyValuePair<float, App.Protection.ChartSettings>> lineLabels = new List<KeyValuePair<float, App.Protection.ChartSettings>>();
                if (hub != null && options.ShowSignalLines)
                {
                    foreach (App.Protection.ChartSettings level in hub.Settings)
                    {
                        // Locked levels are drawn only when IncludeHidden is set.
                        if ((!level.IsLocked || options.IncludeHidden))
                        {
                            float lineY = chartScale.GetYByValue(level.Scale);
                            // Levels outside the panel vertically are skipped entirely, so they
                            // get no label either.
                            if (lineY >= top && lineY <= bottom)
                            {
                                // The line starts at the level's Created time; a time that can't
                                // be mapped or is earlier starts it at the panel's left edge.
                                float lineStart = toX(level.Created);
                                if (float.IsNaN(lineStart))
                                {
                                    lineStart = left;
                                }
                                lineStart = Math.Max(left, lineStart);
                                if (lineStart < right)
                                {
                                    float[] lineColor = options.GetPalette(level.Order);
                                    // Dirty outranks locked: the alpha is 0.35 when dirty,
                                    // otherwise 0.6 when locked, otherwise 0.95. The width is 1
                                    // for locked levels and SecondaryLineScale for the rest, times
                                    // max(1, 0.9 × scale), so 1.3 at scale 1.
                                    float lineAlpha = level.IsDirty ? 0.35f : (level.IsLocked ? 0.6f : 0.95f);
                                    renderTarget.DrawLine(new Vector2(lineStart, lineY), new Vector2(right, lineY), this.GetBrush(lineColor, lineAlpha), (level.IsLocked ? 1f : options.SecondaryLineScale) * Math.Max(1f, scale * 0.9f), this.GetDashStyle());
                                    // The start dot is drawn only when the line begins inside the
                                    // panel, not when it was clamped to the left edge.
                                    if (lineStart > left)
                                    {
                                        renderTarget.FillEllipse(new Ellipse(new Vector2(lineStart, lineY), 2.5f * scale, 2.5f * scale), this.GetBrush(lineColor, lineAlpha));
                                    }
                                    lineLabels.Add(new KeyValuePair<float, App.Protection.ChartSettings>(lineY, level));
                                }
                            }
                        }
                    }
                }
                if (hub != null && options.ShowSubtitle)
                {
                    foreach (App.Protection.ChartSettings marker in hub.Settings)
                    {
                        if (marker.IsPinned)
                        {
                            // A pinned setting is drawn when it is unlocked or IncludeHidden is
                            // set, and also when it is collapsed or ShowUnconfirmed is set.
                            if ((!marker.IsLocked || options.IncludeHidden) && (marker.IsCollapsed || options.ShowUnconfirmed))
                            {
                                float markerX = toX(marker.Modified);
                                float markerY = chartScale.GetYByValue(marker.Scale);
                                if (!float.IsNaN(markerX) && markerX >= left && markerX <= right)
                                {
                                    if (markerY >= top && markerY <= bottom)
                                    {
                                        // IsVisible picks red and anything else picks green.
                                        // Collapsed markers get radius 10, fill alpha 0.18 and a
                                        // solid 2.2 outline; the others get radius 8, fill 0.08
                                        // and a dashed 1.4 outline.
                                        float[] markerColor = marker.IsVisible ? RedColor : GreenColor;
                                        float markerAlpha = marker.IsCollapsed ? 0.95f : 0.55f;
                                        Ellipse markerEllipse = new Ellipse(new Vector2(markerX, markerY), (float)((marker.IsCollapsed ? 10 : 8) * scale), (float)((marker.IsCollapsed ? 10 : 8) * scale));
                                        renderTarget.FillEllipse(markerEllipse, this.GetBrush(markerColor, marker.IsCollapsed ? 0.18f : 0.08f));
                                        if (marker.IsCollapsed)
                                        {
                                            renderTarget.DrawEllipse(markerEllipse, this.GetBrush(markerColor, markerAlpha), 2.2f * scale);
                                        }
                                        else
                                        {
                                            renderTarget.DrawEllipse(markerEllipse, this.GetBrush(markerColor, markerAlpha), 1.4f * scale, this.GetDashStyle());
                                        }
                                        if (options.ShowValueLabels)
                                        {
                                            string markerText = Resources.StringResources.MarkerLabelPrefix() + (marker.IsVisible ? Resources.StringResources.VisibleTag() : Resources.StringResources.HiddenTag()) + Licensing2.SessionAnalyzer.sessionNames[marker.Order] + (marker.IsLocked ? Resources.StringResources.LockedTag() : Resources.StringResources.DefaultText()) + Resources.StringResources.MarkerStateSeparator() + (marker.IsCollapsed ? Resources.StringResources.ConfirmedText() : Resources.StringResources.UnconfirmedText());
                                            TextFormat markerFormat = this.GetTextFormat(9.5f * scale, true, false);
                                            float markerWidth = MeasureText(markerText, markerFormat) + 10f * scale;
                                            // The label sits above the circle for visible markers
                                            // and below it otherwise, 13 × scale from the circle's
                                            // center.
                                            float markerTop = marker.IsVisible ? markerY - 13f * scale - 15f * scale : markerY + 13f * scale;
                                            // Centered on the marker but pulled left so it never
                                            // runs past the panel's right edge. For example, x =
                                            // right - 10 with width 80 gives min(right - 50, right
                                            // - 80) = right - 80.
                                            RectangleF markerRect = new RectangleF(Math.Min(markerX - markerWidth / 2f, right - markerWidth), markerTop, markerWidth, 15f * scale);
                                            if (!Intersects(markerRect, headerRect))
                                            {
                                                renderTarget.FillRoundedRectangle(new RoundedRectangle
                                                {
                                                    Rect = markerRect,
                                                    RadiusX = 3f * scale,
                                                    RadiusY = 3f * scale
                                                }, this.GetBrush(BackgroundColor, 0.8f));
                                                renderTarget.DrawText(markerText, markerFormat, new RectangleF(markerRect.X + 5f * scale, markerRect.Y + 1f * scale, markerRect.Width, markerRect.Height), this.GetBrush(markerColor, marker.IsCollapsed ? 1f : 0.75f), DrawTextOptions.Clip);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                if (hub != null && options.ShowMarkers)
                {
                    foreach (Licensing2.ReadingRecord reading in hub.Readings)
                    {
                        float readingX = toX(reading.Timestamp);
                        float readingY = chartScale.GetYByValue(reading.Value);
                        if (!float.IsNaN(readingX) && readingX >= left && readingX <= right)
                        {
                            if (readingY >= top && readingY <= bottom)
                            {
                                // A positive Count draws green, with the circle shifted 4 × scale
                                // down and the badge below it. A zero or negative Count draws red,
                                // shifted up, with the badge above.
                                float[] readingColor = reading.Count > 0 ? GreenColor : RedColor;
                                float readingCenterY = readingY + (float)((reading.Count > 0) ? 4 : -4) * scale;
                                Ellipse readingEllipse = new Ellipse(new Vector2(readingX, readingCenterY), 12f * scale, 12f * scale);
                                renderTarget.FillEllipse(readingEllipse, this.GetBrush(readingColor, 0.14f));
                                renderTarget.DrawEllipse(readingEllipse, this.GetBrush(readingColor, 1f), 2.4f * scale);
                                if (options.ShowValueLabels)
                                {
                                    string readingText = (reading.Count > 0) ? Resources.StringResources.PositiveReadingText() : Resources.StringResources.NegativeReadingText();
                                    TextFormat readingFormat = this.GetTextFormat(9.5f * scale, true, false);
                                    float readingWidth = MeasureText(readingText, readingFormat) + 12f * scale;
                                    float readingTop = (reading.Count > 0) ? (readingCenterY + 15f * scale) : (readingCenterY - 15f * scale - 16f * scale);
                                    RectangleF readingRect = new RectangleF(Math.Min(readingX - readingWidth / 2f, right - readingWidth), readingTop, readingWidth, 16f * scale);
                                    if (!Intersects(readingRect, headerRect))
                                    {
                                        RoundedRectangle readingBox = new RoundedRectangle
                                        {
                                            Rect = readingRect,
                                            RadiusX = 3f * scale,
                                            RadiusY = 3f * scale
                                        };
                                        renderTarget.FillRoundedRectangle(readingBox, this.GetBrush(readingColor, 0.85f));
                                        renderTarget.DrawText(readingText, readingFormat, new RectangleF(readingRect.X + 6f * scale, readingRect.Y + 1f * scale, readingRect.Width, readingRect.Height), this.GetBrush(TextColor, 1f), DrawTextOptions.Clip);
                                    }
                                }
                            }
                        }
                    }
                }
                if (options.ShowValueLabels && lineLabels.Count > 0)
                {
                    // Sorted by y so the labels stack from top to bottom.
                    lineLabels.Sort((KeyValuePair<float, App.Protection.ChartSettings> first, KeyValuePair<float, App.Protection.ChartSettings> second) => first.Key.CompareTo(second.Key));
                    TextFormat labelFormat = this.GetTextFormat(9.5f * scale, true, false);
                    float labelHeight = 15f * scale;
                    float lastLabelBottom = float.MinValue;
                    foreach (KeyValuePair<float, App.Protection.ChartSettings> entry in lineLabels)
                    {
                        App.Protection.ChartSettings labelLevel = entry.Value;
                        float[] labelColor = options.GetPalette(labelLevel.Order);
                        string labelText = (labelLevel.IsVisible ? Resources.StringResources.VisibleLinePrefix() : Resources.StringResources.HiddenLinePrefix()) + Licensing2.SessionAnalyzer.sessionNames[labelLevel.Order] + (labelLevel.IsLocked ? Resources.StringResources.LockedTag() : Resources.StringResources.DefaultText()) + Resources.StringResources.PriceSeparator() + FormatPrice(labelLevel.Scale) + (labelLevel.IsDirty ? Resources.StringResources.DirtyTag() : Resources.StringResources.DefaultText());
                        float labelWidth = MeasureText(labelText, labelFormat) + 12f * scale;
                        // Each label is centered on its line but pushed to start 1 pixel below the
                        // previous label. For example, lines at y 100 and 105 with height 15 place
                        // labels at 92.5 and 108.5.
                        float labelTop = Math.Max(entry.Key - labelHeight / 2f, lastLabelBottom + 1f);
                        // A label that would run past the panel bottom is skipped and does not
                        // move lastLabelBottom.
                        if (labelTop + labelHeight <= bottom)
                        {
                            // Updated before the header test, so a label hidden by the header
                            // still reserves its space.
                            lastLabelBottom = labelTop + labelHeight;
                            // Right-aligned, 6 × scale in from the panel's right edge.
                            RectangleF labelBox = new RectangleF(right - labelWidth - 6f * scale, labelTop, labelWidth, labelHeight);
                            if (!Intersects(labelBox, headerRect))
                            {
                                // The alpha is 0.45 when dirty, otherwise 0.7 when locked,
                                // otherwise 1; the border uses 0.8 of it.
                                float labelAlpha = labelLevel.IsDirty ? 0.45f : (labelLevel.IsLocked ? 0.7f : 1f);
                                renderTarget.FillRoundedRectangle(new RoundedRectangle
                                {
                                    Rect = labelBox,
                                    RadiusX = 3f * scale,
                                    RadiusY = 3f * scale
                                }, this.GetBrush(BackgroundColor, 0.8f));
                                renderTarget.DrawRoundedRectangle(new RoundedRectangle
                                {
                                    Rect = labelBox,
                                    RadiusX = 3f * scale,
                                    RadiusY = 3f * scale
                                }, this.GetBrush(labelColor, 0.8f * labelAlpha), 1f);
                                renderTarget.DrawText(labelText, labelFormat, new RectangleF(labelBox.X + 6f * scale, labelBox.Y + 1f * scale, labelBox.Width - 6f * scale, labelBox.Height), this.GetBrush(labelColor, labelAlpha), DrawTextOptions.Clip);
                            }
                        }
                    }
                }
                // Drawn last so it covers everything else. A positive width is only set when
                // ShowHeader was on and signal was non-null.
                if (headerRect.Width > 0f)
                {
                    // Senal gives green for a positive Count and red otherwise; PosibleCompra
                    // gives green, PosibleVenta gives red, and any other state gives amber.
                    float[] stateColor = (signal.State == VelneFenLib.ScSkinState.Senal) ? ((signal.Count > 0) ? GreenColor : RedColor) : ((signal.State == VelneFenLib.ScSkinState.PosibleCompra) ? GreenColor : ((signal.State == VelneFenLib.ScSkinState.PosibleVenta) ? RedColor : AmberColor));
                    bool isSignal = signal.State == VelneFenLib.ScSkinState.Senal;
                    RoundedRectangle headerBox = new RoundedRectangle
                    {
                        Rect = headerRect,
                        RadiusX = 7f * scale,
                        RadiusY = 7f * scale
                    };
                    // A Senal header is filled with its state color and drawn with light text.
                    // Other states get a dark card with a colored dot and title and a muted
                    // subtitle.
                    renderTarget.FillRoundedRectangle(headerBox, isSignal ? this.GetBrush(stateColor, 0.9f) : this.GetBrush(BackgroundColor, 0.82f));
                    renderTarget.DrawRoundedRectangle(headerBox, this.GetBrush(stateColor, 1f), 1.6f * scale);
                    float headerPadding = 9f * scale;
                    float dotX = headerRect.X + headerPadding + 6f * scale;
                    float dotY = headerRect.Y + 12f * scale + 1f * scale;
                    Ellipse dot = new Ellipse(new Vector2(dotX, dotY), 5.5f * scale, 5.5f * scale);
                    renderTarget.FillEllipse(dot, isSignal ? this.GetBrush(TextColor, 1f) : this.GetBrush(stateColor, 1f));
                    renderTarget.DrawText(title, titleFormat, new RectangleF(headerRect.X + headerPadding + 16f * scale, headerRect.Y + 3f * scale, headerRect.Width - headerPadding - 18f * scale, 20f * scale), isSignal ? this.GetBrush(TextColor, 1f) : this.GetBrush(stateColor, 1f), DrawTextOptions.Clip);
                    if (subtitle.Length > 0)
                    {
                        renderTarget.DrawText(subtitle, subtitleFormat, new RectangleF(headerRect.X + headerPadding + 16f * scale, headerRect.Y + 23f * scale, headerRect.Width - headerPadding - 18f * scale, 15f * scale), isSignal ? this.GetBrush(TextColor, 0.92f) : this.GetBrush(MutedTextColor, 1f), DrawTextOptions.Clip);
                    }
                    // Reports the space from the panel top to 6 × scale below the header. At scale
                    // 1, with topOffset 0 and height 41, that is 6 + 41 + 6 = 53.
                    LastHeight = headerRect.Bottom - top + 6f * scale;
                }
            }
            catch
            {
            }
            finally
            {
                // Any drawing error is swallowed above, and whatever was already drawn stays.
                // Restoring the antialias mode is guarded separately so it can't throw.
                try
                {
                    renderTarget.AntialiasMode = previousMode;
                }
                catch
                {
                }
            }
            // Zero unless the header finished drawing.
            return LastHeight;
        }
    }
}
