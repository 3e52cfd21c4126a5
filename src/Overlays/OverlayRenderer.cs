/*
 * Draws order-related horizontal lines, labels, action buttons, a summary or group panel and a
 * hover hint onto a Direct2D chart render target, and turns mouse and Escape-key input on the
 * chart control into drag edits on a shared OrderLine model. Render takes one of two drawing
 * paths; each reads its data from the model under Model.SyncRoot, draws, and in its finally block
 * stores the placed lines and button rectangles that the mouse handlers hit-test afterwards.
 * Attach subscribes the input handlers on the control's dispatcher and Detach removes them there.
 * A drag runs BeginDrag on mouse down, DragTo on each move and CommitDrag on mouse up, and Escape
 * or lost capture cancels it. Brushes and text formats are created per frame, collected in lists
 * and disposed when the frame ends.
 */
using NinjaTrader.Core;
using NinjaTrader.Gui.Chart;
using Resources;
using VelneFenLib.MCEPro;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Overlays
{
    /// <summary>
    /// Holds no Direct2D resources between frames; what survives a frame is only hit-test geometry,
    /// cached panel bounds, mouse position and cursor state.
    /// </summary>
    public sealed class OverlayRenderer : IDisposable
    {
        /// <summary>
        /// Resolves the drawing style for a line kind. PendingAdd borrows the ScaleIn style, and a
        /// kind that is missing or mapped to null gets the shared static DefaultStyle, so a change
        /// to that instance would reach every renderer that falls back to it.
        /// </summary>
        private PreviewLayout GetStyle(MpLineKind lineKind)
        {
            if (lineKind == MpLineKind.PendingAdd)
            {
                lineKind = MpLineKind.ScaleIn;
            }

            PreviewLayout w;
            if (!this.StyleByKind.TryGetValue(lineKind, out w) || w == null)
            {
                return OverlayRenderer.DefaultStyle;
            }

            return w;
        }

        /// <summary>
        /// Only stores the model; nothing is drawn or hooked until Attach and Render are called.
        /// </summary>
        public OverlayRenderer(OrderLine model)
        {
            this.Model = model;
        }

        /// <summary>
        /// A second call, or a null control, is ignored. isAttached is set before the hook runs, so
        /// calls made while HookEvents is still queued do not subscribe twice.
        /// </summary>
        public void Attach(ChartControl chartControl)
        {
            if (this.isAttached || chartControl == null)
            {
                return;
            }
            this.attachedControl = chartControl;
            this.isAttached = true;
            try
            {
                // InvokeAsync queues the subscription on the control's UI thread, so Attach
                // returns before the handlers exist; only scheduling failures land in this catch,
                // while HookEvents reports its own.
                this.attachedControl.Dispatcher.InvokeAsync(new Action(this.HookEvents));
            }
            catch (Exception ex)
            {
                this.ReportError(StringResources.BYk() + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing when not attached. The control is copied into uiCc because attachedControl
        /// is cleared below before the queued delegate runs on the UI thread.
        /// </summary>
        public void Detach()
        {
            if (!this.isAttached || this.attachedControl == null)
            {
                return;
            }
            ChartControl uiCc = this.attachedControl;
            this.isAttached = false;
            try
            {
                // Each handler is removed on the dispatcher, and any held mouse capture is
                // released and the saved cursor restored, so the chart is not left with this
                // renderer's cursor or capture; failures are swallowed.
                uiCc.Dispatcher.InvokeAsync(new Action(delegate
                {
                    try
                    {
                        uiCc.PreviewMouseLeftButtonDown -= this.OnMouseDown;
                        uiCc.PreviewMouseMove -= this.OnMouseMove;
                        uiCc.PreviewMouseLeftButtonUp -= this.OnMouseUp;
                        uiCc.MouseLeave -= this.OnMouseLeave;
                        uiCc.PreviewKeyDown -= this.OnKeyDown;
                        uiCc.LostMouseCapture -= this.OnLostCapture;
                        if (this.mouseCaptured)
                        {
                            uiCc.ReleaseMouseCapture();
                            this.mouseCaptured = false;
                        }
                        this.RestoreCursor(uiCc);
                    }
                    catch
                    {
                    }
                }));
            }
            catch
            {
            }
            // With these cleared, IsInPanel returns false and the mouse handlers leave early,
            // while SetCursor and Invalidate do nothing.
            this.attachedControl = null;
            this.currentScale = null;
        }

        /// <summary>
        /// Only detaches; brushes, formats and stroke styles are already disposed at the end of
        /// each frame.
        /// </summary>
        public void Dispose()
        {
            this.Detach();
        }

        /// <summary>
        /// When disabled or given a null target, scale or panel, nothing is drawn and the hit areas
        /// stored by the previous frame stay as they were.
        /// </summary>
        public void Render(ChartControl chartControl, ChartScale chartScale, ChartPanel chartPanel, RenderTarget renderTarget)
        {
            if (!this.Enabled || renderTarget == null || chartScale == null || chartPanel == null)
            {
                return;
            }
            // UseDirectPath starts true, so RenderDirect is the default path and the rest of this
            // method is the LineSettings-based variant.
            if (this.UseDirectPath)
            {
                this.RenderDirect(chartControl, chartScale, chartPanel, renderTarget);
                return;
            }
            // The panel bounds and scale are cached for the mouse handlers, which run between
            // frames and need them for IsInPanel, GetValueByY and drag clamping.
            this.currentScale = chartScale;
            this.panelX = chartPanel.X;
            this.panelY = chartPanel.Y;
            this.panelWidth = chartPanel.W;
            this.panelHeight = chartPanel.H;
            // list and list2 collect every brush and text format created this frame so the finally
            // block can dispose them; list3 gathers hit-test entries for FindLine.
            List<SolidColorBrush> list = new List<SolidColorBrush>();
            List<TextFormat> list2 = new List<TextFormat>();
            StrokeStyle strokeStyle = null;
            AntialiasMode antialiasMode = renderTarget.AntialiasMode;
            List<PlacedLine> list3 = new List<PlacedLine>();
            // Both button rectangles start with zero width, which HitTest treats as never hit, so
            // a frame that draws no buttons leaves them inert.
            RectangleF rectangleF = new RectangleF(0f, 0f, 0f, 0f);
            RectangleF rectangleF2 = new RectangleF(0f, 0f, 0f, 0f);
            try
            {
                // Antialiasing is switched per primitive for this frame and put back to the saved
                // mode in finally.
                renderTarget.AntialiasMode = AntialiasMode.PerPrimitive;
                strokeStyle = new StrokeStyle(renderTarget.Factory, new StrokeStyleProperties
                {
                    DashStyle = SharpDX.Direct2D1.DashStyle.Dash
                });
                // UiScale is floored at 0.8; with UiScale 0.5 the 10.5-point label font becomes
                // 10.5 × 0.8 = 8.4.
                float num = Math.Max(0.8f, this.UiScale);
                TextFormat en = this.CreateFormat(list2, 10.5f * num, true);
                TextFormat en2 = this.CreateFormat(list2, 10.5f * num, false);
                TextFormat en3 = this.CreateFormat(list2, 11f * num, true);
                TextFormat en4 = this.CreateFormat(list2, 10f * num, true);
                bool flag;
                List<LineSettings> fEL;
                List<ColorLabel> hEL;
                // All model reads happen under SyncRoot in one block; the lists returned here are
                // then drawn outside the lock. flag allows the add and cancel buttons only when no
                // drag is running, the scale order is in the Allowed state and the scale-in price
                // is a number.
                lock (this.Model.SyncRoot)
                {
                    fEL = this.Model.BuildOverlayLines();
                    hEL = (this.ShowGroups ? this.Model.BuildSummaryRows() : null);
                    flag = (!this.Model.IsDragging && this.Model.ScaleOrder != null && this.Model.ScaleOrder.State == MpScaleState.Allowed && !double.IsNaN(this.Model.ScaleInPrice));
                }
                float x = chartPanel.X;
                float num2 = chartPanel.X + chartPanel.W;
                float y = chartPanel.Y;
                float num3 = chartPanel.Y + chartPanel.H;
                List<KeyValuePair<LineSettings, RectangleF>> list4 = new List<KeyValuePair<LineSettings, RectangleF>>();
                // Opacity is passed to GetYByValue, so here it carries the line's vertical chart
                // value; a NaN value skips the line completely.
                foreach (LineSettings obj in fEL)
                {
                    if (!double.IsNaN(obj.Opacity))
                    {
                        float yByValue = chartScale.GetYByValue(obj.Opacity);
                        // Lines up to two pixels outside the panel are still drawn so a line
                        // sitting on the border does not vanish.
                        if (yByValue >= y - 2f && yByValue <= num3 + 2f)
                        {
                            // Alpha is 0.95 for dashed lines, 0.55 for bold ones and 0.9
                            // otherwise; dashed lines are also wider, 2.2 against 1.6 before
                            // scaling.
                            SolidColorBrush solidColorBrush = this.GetBrush(renderTarget, list, obj.FillColor, obj.IsDashed ? 0.95f : (obj.IsBold ? 0.55f : 0.9f));
                            float strokeWidth = (obj.IsDashed ? 2.2f : 1.6f) * num;
                            // Bold and dashed lines both take the dash stroke style; only plain
                            // lines are drawn solid.
                            if (obj.IsBold || obj.IsDashed)
                            {
                                renderTarget.DrawLine(new Vector2(x, yByValue), new Vector2(num2, yByValue), solidColorBrush, strokeWidth, strokeStyle);
                            }
                            else
                            {
                                renderTarget.DrawLine(new Vector2(x, yByValue), new Vector2(num2, yByValue), solidColorBrush, strokeWidth);
                            }
                            // The caption box is the text width plus 16×num and text height plus
                            // 6×num, ending LabelOffset×num left of the panel's right edge and
                            // centred on the line. With num 1, text 60 by 14, right edge 800 and
                            // LabelOffset 70, the box is 76 by 20 at X 654 and Y line−10.
                            OverlayRenderer.Measure(obj.Caption, en, 900f * num, out float num6, out float num7);
                            float num8 = num6 + 16f * num;
                            float num9 = num7 + 6f * num;
                            list4.Add(new KeyValuePair<LineSettings, RectangleF>(obj, new RectangleF(num2 - this.LabelOffset * num - num8, yByValue - num9 / 2f, num8, num9)));
                            // Bounds stays at its zero default here; the stacking loop below fills
                            // it once the caption's final position is known.
                            list3.Add(new PlacedLine
                            {
                                Kind = obj.LineKind,
                                Price = obj.Opacity,
                                Y = yByValue,
                                Hittable = obj.IsVisible,
                                Text = (obj.Title ?? StringResources.B())
                            });
                        }
                    }
                }
                // Captions are sorted by top edge so the loop below can push each one under the
                // previous one.
                list4.Sort((left, right) => left.Value.Y.CompareTo(right.Value.Y));
                // Stacking rule: a caption that starts less than 2×num below the previous bottom
                // is moved down to that point, and one that runs past the panel bottom is pulled
                // up to fit, but not above the panel top, which can overlap it again. Two captions
                // at Y 100 with height 20 and num 1 end at Y 100 and 122.
                float num10 = float.MinValue;
                for (int i = 0; i < list4.Count; i++)
                {
                    RectangleF value = list4[i].Value;
                    if (value.Y < num10 + 2f * num)
                    {
                        value.Y = num10 + 2f * num;
                    }
                    if (value.Y + value.Height > num3)
                    {
                        value.Y = Math.Max(y, num3 - value.Height);
                    }
                    num10 = value.Y + value.Height;
                    LineSettings key = list4[i].Key;
                    this.DrawLineCaption(renderTarget, list, key, value, en, num);
                    // The final rectangle goes to the first placed line with the same kind and
                    // price whose Bounds is still empty, so two lines sharing kind and price each
                    // receive their own caption rectangle.
                    foreach (PlacedLine bo in list3)
                    {
                        if (bo.Kind == key.LineKind && Math.Abs(bo.Price - key.Opacity) < 1E-09 && bo.Bounds.Width == 0f)
                        {
                            bo.Bounds = value;
                            break;
                        }
                    }
                    // For an allowed scale-in line, the add box (78×num wide) sits 4×num left of
                    // the caption and the cancel box (22×num) 3×num further left. With num 1 and
                    // caption X 654: add at X 572, cancel at X 547.
                    if (key.LineKind == MpLineKind.ScaleIn && flag)
                    {
                        float num11 = 78f * num;
                        float height = value.Height;
                        float num12 = 22f * num;
                        rectangleF = new RectangleF(value.X - num11 - 4f * num, value.Y, num11, height);
                        rectangleF2 = new RectangleF(rectangleF.X - num12 - 3f * num, value.Y, num12, height);
                        OverlayRenderer.FillRounded(renderTarget, rectangleF, 4f * num, this.GetBrush(renderTarget, list, MpOverlayColor.Allowed, 0.95f));
                        OverlayRenderer.FillRounded(renderTarget, rectangleF2, 4f * num, this.GetBrush(renderTarget, list, MpOverlayColor.BoxBack, 0.95f));
                        // The formats are shared for the whole frame, so alignment is set right
                        // before each use instead of being assumed.
                        en4.TextAlignment = SharpDX.DirectWrite.TextAlignment.Center;
                        en4.ParagraphAlignment = SharpDX.DirectWrite.ParagraphAlignment.Center;
                        renderTarget.DrawText(StringResources.atD(), en4, rectangleF, this.GetBrush(renderTarget, list, MpOverlayColor.BoxBack, 1f));
                        renderTarget.DrawText(StringResources.BYL(), en4, rectangleF2, this.GetBrush(renderTarget, list, MpOverlayColor.Text, 1f));
                    }
                }
                // hEL is null when ShowGroups is off, and an empty list draws no summary, which
                // also keeps DrawSummary from reading lines[0] of an empty list.
                if (hEL != null && hEL.Count > 0)
                {
                    this.DrawSummary(renderTarget, list, hEL, en2, en3, num, x, num2, y, num3);
                }
                // mouseY is −1 while the mouse is outside the control. Lookup passes itemsOnly
                // false, so lines that cannot be dragged still show a hint.
                if (this.ShowLineHint && this.mouseY >= 0f && !this.Model.IsDragging)
                {
                    PlacedLine placed = this.FindLine(list3, this.mouseX, this.mouseY, false);
                    if (placed != null && placed.Text.Length > 0)
                    {
                        this.DrawHint(renderTarget, list, placed.Text, en2, num, x, num2, y, num3);
                    }
                }
            }
            catch (Exception e)
            {
                // Only the first drawing failure is reported; nothing in the shown code resets
                // errorReported, so later failures stay silent.
                if (!this.errorReported)
                {
                    this.errorReported = true;
                    this.ReportError(StringResources.BYl() + e.Message + StringResources.aN());
                }
            }
            finally
            {
                // Runs even after an exception, so the handlers see the lines and buttons placed
                // before the failure, and every per-frame resource is disposed.
                this.placedLines = list3;
                this.addButton = rectangleF;
                this.cancelButton = rectangleF2;
                renderTarget.AntialiasMode = antialiasMode;
                if (strokeStyle != null)
                {
                    strokeStyle.Dispose();
                }
                foreach (SolidColorBrush solidColorBrush2 in list)
                {
                    solidColorBrush2.Dispose();
                }
                foreach (TextFormat textFormat in list2)
                {
                    textFormat.Dispose();
                }
            }
        }

        /// <summary>
        /// Draws the item-based overlay: lines with styles from StyleByKind, price tags, pill
        /// labels stacked to avoid overlap, scale-in and stop-confirm buttons, the group panel and
        /// the hover hint. Its frame setup and teardown match Render, with four button rectangles
        /// and a second, dotted stroke style.
        /// </summary>
        private void RenderDirect(ChartControl chartControl, ChartScale chartScale, ChartPanel chartPanel, RenderTarget renderTarget)
        {
            this.currentScale = chartScale;
            this.panelX = chartPanel.X;
            this.panelY = chartPanel.Y;
            this.panelWidth = chartPanel.W;
            this.panelHeight = chartPanel.H;
            List<SolidColorBrush> list = new List<SolidColorBrush>();
            List<TextFormat> list2 = new List<TextFormat>();
            StrokeStyle strokeStyle = null;
            StrokeStyle strokeStyle2 = null;
            AntialiasMode antialiasMode = renderTarget.AntialiasMode;
            List<PlacedLine> list3 = new List<PlacedLine>();
            RectangleF rectangleF = new RectangleF(0f, 0f, 0f, 0f);
            // All four button rectangles start as zero-size copies and stay inert unless a
            // matching item draws its button this frame.
            RectangleF rectangleF2 = rectangleF;
            RectangleF rectangleF3 = rectangleF;
            RectangleF rectangleF4 = rectangleF;
            try
            {
                renderTarget.AntialiasMode = AntialiasMode.PerPrimitive;
                strokeStyle = new StrokeStyle(renderTarget.Factory, new StrokeStyleProperties
                {
                    DashStyle = SharpDX.Direct2D1.DashStyle.Dash
                });
                strokeStyle2 = new StrokeStyle(renderTarget.Factory, new StrokeStyleProperties
                {
                    DashStyle = SharpDX.Direct2D1.DashStyle.Dot
                });
                // The same 0.8 floor on UiScale as in Render; these formats are the base sizes
                // that labels use when their zoom factor is 1.
                float num = Math.Max(0.8f, this.UiScale);
                TextFormat en = this.CreateFormat(list2, 12.5f * num, true);
                TextFormat en2 = this.CreateFormat(list2, 12.5f * num, true);
                TextFormat en3 = this.CreateFormat(list2, 10f * num, true);
                TextFormat en4 = this.CreateFormat(list2, 11f * num, true);
                TextFormat en5 = this.CreateFormat(list2, 11.5f * num, true);
                TextFormat en6 = this.CreateFormat(list2, 11.5f * num, false);
                TextFormat en7 = this.CreateFormat(list2, 12f * num, true);
                bool flag;
                bool flag2;
                List<OverlayItem> hFI;
                OverlayGroup iFI;
                // flag enables the scale-in add and cancel buttons; flag2 enables the stop confirm
                // buttons only when no drag is running and the model reports a pending stop
                // confirmation.
                lock (this.Model.SyncRoot)
                {
                    hFI = this.Model.BuildMarkerRows();
                    iFI = (this.ShowGroups ? this.Model.BuildPanelModel() : null);
                    flag = (!this.Model.IsDragging && this.Model.ScaleOrder != null && this.Model.ScaleOrder.State == MpScaleState.Allowed && !double.IsNaN(this.Model.ScaleInPrice));
                    flag2 = (!this.Model.IsDragging && this.Model.HasPendingStopConfirm);
                }
                float x = chartPanel.X;
                float num2 = chartPanel.X + chartPanel.W;
                float y = chartPanel.Y;
                float num3 = chartPanel.Y + chartPanel.H;
                List<KeyValuePair<OverlayItem, float>> list4 = new List<KeyValuePair<OverlayItem, float>>();
                foreach (OverlayItem item in hFI)
                {
                    // Items whose Limit is NaN get neither a line nor a label nor a hit-test
                    // entry.
                    if (!double.IsNaN(item.Limit))
                    {
                        PreviewLayout w = this.GetStyle(item.LineKind);
                        // A kind is drawn only when its style's Enabled flag is set. Preview items also
                        // need AutoSize.
                        if (w.Enabled && (!item.IsPreview || w.AutoSize))
                        {
                            float yByValue = chartScale.GetYByValue(item.Limit);
                            if (yByValue >= y - 2f && yByValue <= num3 + 2f)
                            {
                                SolidColorBrush solidColorBrush = this.GetBrush(renderTarget, list, item.Color, item.Alpha);
                                // Real items use the BaseWidth width; every other phase uses
                                // PreviewWidth.
                                float strokeWidth = ((item.Phase == MpPhase.Real) ? w.BaseWidth : w.PreviewWidth) * num;
                                // The dash pattern is chosen by number: Spacing for preview or
                                // faded items, Columns for the rest. 0 is solid, 1 dashed, 2
                                // dotted, and any other value builds a dash-dot style for this one
                                // line and disposes it right after drawing.
                                int num4 = (item.IsPreview || item.IsFaded) ? w.Spacing : w.Columns;
                                if (num4 == 0)
                                {
                                    renderTarget.DrawLine(new Vector2(x, yByValue), new Vector2(num2, yByValue), solidColorBrush, strokeWidth);
                                }
                                else if (num4 == 1)
                                {
                                    renderTarget.DrawLine(new Vector2(x, yByValue), new Vector2(num2, yByValue), solidColorBrush, strokeWidth, strokeStyle);
                                }
                                else if (num4 == 2)
                                {
                                    renderTarget.DrawLine(new Vector2(x, yByValue), new Vector2(num2, yByValue), solidColorBrush, strokeWidth, strokeStyle2);
                                }
                                else
                                {
                                    StrokeStyle strokeStyle3 = new StrokeStyle(renderTarget.Factory, new StrokeStyleProperties
                                    {
                                        DashStyle = SharpDX.Direct2D1.DashStyle.DashDot
                                    });
                                    try
                                    {
                                        renderTarget.DrawLine(new Vector2(x, yByValue), new Vector2(num2, yByValue), solidColorBrush, strokeWidth, strokeStyle3);
                                    }
                                    finally
                                    {
                                        if (strokeStyle3 != null)
                                        {
                                            strokeStyle3.Dispose();
                                        }
                                    }
                                }
                                // Faded items still draw their line but get no price tag, label or
                                // hit-test entry, so they cannot be hovered or dragged.
                                if (!item.IsFaded)
                                {
                                    list4.Add(new KeyValuePair<OverlayItem, float>(item, yByValue));
                                    this.DrawPriceTag(renderTarget, list, item, yByValue, en5, num, num2, y, num3);
                                }
                            }
                        }
                    }
                }
                // Sorted by line Y so labels can be stacked top to bottom below.
                list4.Sort((left, right) => left.Value.CompareTo(right.Value));
                float num5 = float.MinValue;
                // OccupiedRects is rebuilt every frame from the labels drawn here; DrawGroupPanel
                // reads it later in the same frame to keep the panel off these labels.
                this.OccupiedRects.Clear();
                WeightedRect w2 = new WeightedRect(x, y, num2 - x, num3 - y);
                foreach (KeyValuePair<OverlayItem, float> bp in list4)
                {
                    OverlayItem bq = bp.Key;
                    // The label height is 26×num times the style's ZoomFactor times
                    // PreviewAlphaScale, floored at 0.6 of the base. ZoomFactor 0.5 with
                    // PreviewAlphaScale 1 gives 26 × 0.6 = 15.6 at num 1.
                    float a = this.GetStyle(bq.LineKind).ZoomFactor;
                    float num6 = a * this.PreviewAlphaScale;
                    float num7 = 26f * num * Math.Max(0.6f, num6);
                    // The label is centred on its line, then moved down to 3×num below the
                    // previous label, or pulled up if it would leave the panel bottom.
                    float num8 = bp.Value - num7 / 2f;
                    if (num8 < num5 + 3f * num)
                    {
                        num8 = num5 + 3f * num;
                    }
                    if (num8 + num7 > num3)
                    {
                        num8 = Math.Max(y, num3 - num7);
                    }
                    num5 = num8 + num7;
                    TextFormat textFormat = en;
                    TextFormat textFormat2 = en2;
                    TextFormat textFormat3 = en3;
                    TextFormat textFormat4 = en4;
                    // A label whose scale is not 1 gets its own set of formats at scaled sizes;
                    // they go into list2 so they are disposed with the rest of the frame.
                    if (Math.Abs(num6 - 1f) > 0.001)
                    {
                        textFormat = this.CreateFormat(list2, 12.5f * num * num6, true);
                        textFormat2 = this.CreateFormat(list2, 12.5f * num * num6, true);
                        textFormat3 = this.CreateFormat(list2, 10f * num * num6, true);
                        textFormat4 = this.CreateFormat(list2, 11f * num * num6, true);
                    }
                    // Horizontal placement: right-aligned labels are measured without drawing and
                    // then moved right; otherwise, when LeftBounds holds rectangles,
                    // RectLayout.ResolveXOffset moves the label clear of them; otherwise it starts
                    // LabelGap×num from the panel's left edge.
                    float num9 = x + this.LabelGap * num;
                    if (this.RightAlignLabels)
                    {
                        RectangleF rectangleF5 = this.DrawItemLabel(renderTarget, list, bq, num9, num8, num7, textFormat, textFormat2, textFormat3, textFormat4, num, false);
                        // The right margin is 8×num when LabelsOnLeft, else PillWidth+8 scaled.
                        // Panel 0–1000, label 300 wide, PillWidth 78, num 1 and LabelsOnLeft false
                        // give X = 1000−300−86 = 614, never less than x + LabelGap×num.
                        num9 = Math.Max(x + this.LabelGap * num, num2 - rectangleF5.Width - (this.LabelsOnLeft ? 8f : this.PillWidth + 8f) * num);
                    }
                    else if (this.LeftBounds.Count > 0)
                    {
                        RectangleF rectangleF6 = this.DrawItemLabel(renderTarget, list, bq, num9, num8, num7, textFormat, textFormat2, textFormat3, textFormat4, num, false);
                        num9 = RectLayout.ResolveXOffset(num9, num8, rectangleF6.Width, num7, w2, this.LeftBounds);
                    }
                    // Only this call draws; the earlier calls pass draw false and only measure.
                    RectangleF rectangleF7 = this.DrawItemLabel(renderTarget, list, bq, num9, num8, num7, textFormat, textFormat2, textFormat3, textFormat4, num, true);
                    this.OccupiedRects.Add(new WeightedRect(rectangleF7.X, rectangleF7.Y, rectangleF7.Width, rectangleF7.Height));
                    // Y is the line's own Y and not the label's, so FindLine measures distance to
                    // the line while Bounds still catches clicks on the label.
                    list3.Add(new PlacedLine
                    {
                        Kind = bq.LineKind,
                        Price = bq.Limit,
                        Y = bp.Value,
                        Bounds = rectangleF7,
                        Hittable = bq.IsEditable,
                        Text = (bq.Line7 ?? StringResources.B())
                    });
                    // Button anchor: when labels are right-aligned the buttons go left of the
                    // label, reserving 160×num for ScaleIn (132+4+24) and 120×num otherwise
                    // (92+4+24); when not, they start 6×num right of the label.
                    float num10 = this.RightAlignLabels ? (rectangleF7.X - 6f * num - ((bq.LineKind == MpLineKind.ScaleIn) ? 160f : 120f) * num) : (rectangleF7.X + rectangleF7.Width + 6f * num);
                    // If several items qualify, each overwrites the rectangles, so the last one
                    // drawn decides where a click counts.
                    if (bq.LineKind == MpLineKind.ScaleIn && bq.IsPreview && flag)
                    {
                        rectangleF = new RectangleF(num10, rectangleF7.Y, 132f * num, rectangleF7.Height);
                        rectangleF2 = new RectangleF(num10 + 136f * num, rectangleF7.Y, 24f * num, rectangleF7.Height);
                        this.DrawButton(renderTarget, list, rectangleF, StringResources.BYM(), MpOverlayColor.ScaleIn, MpOverlayColor.BoxBack, en3, num);
                        this.DrawButton(renderTarget, list, rectangleF2, StringResources.BYL(), MpOverlayColor.BoxBack, MpOverlayColor.Text, en3, num);
                    }
                    // The stop confirm pair appears only for a preview stop item whose Line6
                    // starts with a fixed resource prefix, compared ordinally.
                    if (bq.LineKind == MpLineKind.Stop && bq.IsPreview && flag2 && bq.Line6.StartsWith(StringResources.BYm(), StringComparison.Ordinal))
                    {
                        rectangleF3 = new RectangleF(num10, rectangleF7.Y, 92f * num, rectangleF7.Height);
                        rectangleF4 = new RectangleF(num10 + 96f * num, rectangleF7.Y, 24f * num, rectangleF7.Height);
                        this.DrawButton(renderTarget, list, rectangleF3, StringResources.atD(), MpOverlayColor.NearLimit, MpOverlayColor.BoxBack, en3, num);
                        this.DrawButton(renderTarget, list, rectangleF4, StringResources.BYL(), MpOverlayColor.BoxBack, MpOverlayColor.Text, en3, num);
                    }
                }
                // Group panel fonts are rebuilt only when GroupScale differs from 1; the small
                // badge format en3 keeps its base size, and the panel's scale is floored at 0.6 of
                // GroupScale.
                if (iFI != null)
                {
                    if (Math.Abs(this.GroupScale - 1f) > 0.001)
                    {
                        en6 = this.CreateFormat(list2, 11.5f * num * this.GroupScale, false);
                        en7 = this.CreateFormat(list2, 12f * num * this.GroupScale, true);
                    }
                    this.DrawGroupPanel(renderTarget, list, iFI, en6, en7, en3, num * Math.Max(0.6f, this.GroupScale), x, num2, y, num3);
                }
                // Same hint rule as in Render, using the regular 11.5-point format.
                if (this.ShowLineHint && this.mouseY >= 0f && !this.Model.IsDragging)
                {
                    PlacedLine placed = this.FindLine(list3, this.mouseX, this.mouseY, false);
                    if (placed != null && placed.Text.Length > 0)
                    {
                        this.DrawHint(renderTarget, list, placed.Text, en6, num, x, num2, y, num3);
                    }
                }
            }
            catch (Exception e)
            {
                if (!this.errorReported)
                {
                    this.errorReported = true;
                    this.ReportError(StringResources.BYl() + e.Message + StringResources.aN());
                }
            }
            finally
            {
                // All four button rectangles are stored even when zero, so buttons not drawn this
                // frame stop responding to clicks.
                this.placedLines = list3;
                this.addButton = rectangleF;
                this.cancelButton = rectangleF2;
                this.armedButton = rectangleF3;
                this.disarmButton = rectangleF4;
                renderTarget.AntialiasMode = antialiasMode;
                if (strokeStyle != null)
                {
                    strokeStyle.Dispose();
                }
                if (strokeStyle2 != null)
                {
                    strokeStyle2.Dispose();
                }
                foreach (SolidColorBrush solidColorBrush2 in list)
                {
                    solidColorBrush2.Dispose();
                }
                foreach (TextFormat textFormat5 in list2)
                {
                    textFormat5.Dispose();
                }
            }
        }

        /// <summary>
        /// Shortcut for the drawing form of the full overload.
        /// </summary>
        private RectangleF DrawItemLabel(RenderTarget renderTarget, List<SolidColorBrush> list, OverlayItem line, float x, float y, float w, TextFormat en, TextFormat semibold, TextFormat tiny, TextFormat bold, float scale)
        {
            return this.DrawItemLabel(renderTarget, list, line, x, y, w, en, semibold, tiny, bold, scale, true);
        }

        /// <summary>
        /// Lays out one pill label in a single left-to-right row: icon circle, optional Footer
        /// badge, text entries, optional Line4 outline badge, optional Detail filled badge, then
        /// Line6 text. All widths are measured first to get the total width; with draw false the
        /// rectangle is returned without drawing or creating brushes. Here w is the label's height.
        /// </summary>
        private RectangleF DrawItemLabel(RenderTarget renderTarget, List<SolidColorBrush> list, OverlayItem line, float x, float y, float w, TextFormat en, TextFormat semibold, TextFormat tiny, TextFormat bold, float scale, bool draw)
        {
            float alpha = line.Alpha;
            // num is the left and right padding, num2 the gap between elements, num3 the icon
            // circle's diameter (height minus 8×scale).
            float num = 8f * scale;
            float num2 = 9f * scale;
            float num3 = w - 8f * scale;
            List<KeyValuePair<string, KeyValuePair<TextFormat, SolidColorBrush>>> entries = new List<KeyValuePair<string, KeyValuePair<TextFormat, SolidColorBrush>>>();
            // Empty or null text is dropped. When only measuring, the brush slot is null so no
            // brush is created for a measure-only pass.
            Action<string, TextFormat, MpOverlayColor> action2 = (string text, TextFormat format, MpOverlayColor color) =>
            {
                if (!string.IsNullOrEmpty(text))
                {
                    entries.Add(new KeyValuePair<string, KeyValuePair<TextFormat, SolidColorBrush>>(text, new KeyValuePair<TextFormat, SolidColorBrush>(format, draw ? this.GetBrush(renderTarget, list, color, alpha) : null)));
                }
            };
            action2(line.LabelPrefix, en, line.Color);
            action2(line.Line1, semibold, MpOverlayColor.Text);
            // For ScaleIn and PendingAdd the second line takes the item's own color; other kinds
            // use plain text color.
            action2(line.Line2, semibold, (line.LineKind == MpLineKind.ScaleIn || line.LineKind == MpLineKind.PendingAdd) ? line.Color : MpOverlayColor.Text);
            // The separator is added only when Line3 has text, and only for the scale-in kinds;
            // Footnote and Suffix below always get one before them.
            if (!string.IsNullOrEmpty(line.Line3))
            {
                if (line.LineKind == MpLineKind.ScaleIn || line.LineKind == MpLineKind.PendingAdd)
                {
                    action2(StringResources.p(), semibold, line.Color);
                }
                action2(line.Line3, semibold, line.BackColor);
            }
            if (!string.IsNullOrEmpty(line.Footnote))
            {
                action2(StringResources.p(), semibold, line.Color);
                action2(line.Footnote, semibold, MpOverlayColor.Avg);
            }
            if (!string.IsNullOrEmpty(line.Suffix))
            {
                action2(StringResources.p(), semibold, line.Color);
                action2(line.Suffix, semibold, line.AccentColor);
            }
            // Width is built as padding + circle + gap, then each element adds its width + gap; at
            // the end one gap is removed and right padding added. Scale 1, height 26 and one
            // 50-wide entry: circle 18, 35 + 59 = 94, width 94 − 9 + 8 = 93.
            float num4 = num + num3 + num2;
            List<float> list2 = new List<float>();
            float num5 = 0f;
            float num12;
            if (!string.IsNullOrEmpty(line.Footer))
            {
                // The Footer badge is its text width plus 12×scale; the same padded width is used
                // when drawing it.
                OverlayRenderer.Measure(line.Footer, tiny, 300f * scale, out num5, out num12);
                num5 += 12f * scale;
                num4 += num5 + num2;
            }
            foreach (KeyValuePair<string, KeyValuePair<TextFormat, SolidColorBrush>> keyValuePair in entries)
            {
                OverlayRenderer.Measure(keyValuePair.Key, keyValuePair.Value.Key, 600f * scale, out float num7, out num12);
                list2.Add(num7);
                num4 += num7 + num2;
            }
            float num9 = 0f;
            float num10 = 0f;
            float num11 = 0f;
            string label = line.Line4 ?? StringResources.B();
            // When Footer equals a fixed resource string and Line4 starts with another, the first
            // eight characters of Line4 are dropped before measuring and drawing.
            if (line.Footer == StringResources.Bty() && label.StartsWith(StringResources.BwW(), StringComparison.Ordinal))
            {
                label = label.Substring(8);
            }
            if (!string.IsNullOrEmpty(label))
            {
                OverlayRenderer.Measure(label, tiny, 400f * scale, out num9, out num12);
                num9 += 10f * scale;
                num4 += num9 + num2;
            }
            if (!string.IsNullOrEmpty(line.Detail))
            {
                OverlayRenderer.Measure(line.Detail, tiny, 600f * scale, out num11, out num12);
                num11 += 12f * scale;
                num4 += num11 + num2;
            }
            if (!string.IsNullOrEmpty(line.Line6))
            {
                OverlayRenderer.Measure(line.Line6, tiny, 500f * scale, out num10, out num12);
                num4 += num10 + num2;
            }
            // The returned rectangle spans the full measured width and has height w, starting at
            // x, y.
            RectangleF rectangleF = new RectangleF(x, y, num4 - num2 + num, w);
            if (!draw)
            {
                return rectangleF;
            }
            // Corner radius is height/2.6, about 10 for a 26-pixel label; preview labels get a
            // more see-through background (0.8 against 0.94) and a thinner border.
            OverlayRenderer.FillRounded(renderTarget, rectangleF, w / 2.6f, this.GetBrush(renderTarget, list, MpOverlayColor.BoxBack, line.IsPreview ? 0.8f : 0.94f));
            renderTarget.DrawRoundedRectangle(new RoundedRectangle
            {
                Rect = rectangleF,
                RadiusX = w / 2.6f,
                RadiusY = w / 2.6f
            }, this.GetBrush(renderTarget, list, line.Color, alpha), (line.IsPreview ? 1.2f : 1.6f) * scale);
            // The icon circle is centred vertically, with its left edge at the left padding.
            Vector2 vector = new Vector2(x + num + num3 / 2f, y + w / 2f);
            renderTarget.FillEllipse(new Ellipse(vector, num3 / 2f, num3 / 2f), this.GetBrush(renderTarget, list, line.Color, alpha));
            bold.TextAlignment = SharpDX.DirectWrite.TextAlignment.Center;
            bold.ParagraphAlignment = SharpDX.DirectWrite.ParagraphAlignment.Center;
            renderTarget.DrawText(OverlayRenderer.GetPillGlyph(line.PillIcon), bold, new RectangleF(vector.X - num3 / 2f, vector.Y - num3 / 2f, num3, num3), this.GetBrush(renderTarget, list, MpOverlayColor.BoxBack, 1f));
            // num13 is the drawing cursor; elements are drawn in the same order they were
            // measured, so list2[i] is the width of entries[i].
            float num13 = x + num + num3 + num2;
            if (num5 > 0f)
            {
                RectangleF rectangleF2 = new RectangleF(num13, y + 4f * scale, num5, w - 8f * scale);
                OverlayRenderer.FillRounded(renderTarget, rectangleF2, 3f * scale, this.GetBrush(renderTarget, list, line.MutedColor, 1f));
                tiny.TextAlignment = SharpDX.DirectWrite.TextAlignment.Center;
                tiny.ParagraphAlignment = SharpDX.DirectWrite.ParagraphAlignment.Center;
                renderTarget.DrawText(line.Footer, tiny, rectangleF2, this.GetBrush(renderTarget, list, MpOverlayColor.BoxBack, 1f));
                num13 += num5 + num2;
            }
            for (int i = 0; i < entries.Count; i++)
            {
                KeyValuePair<string, KeyValuePair<TextFormat, SolidColorBrush>> keyValuePair2 = entries[i];
                KeyValuePair<TextFormat, SolidColorBrush> value = keyValuePair2.Value;
                TextFormat key = value.Key;
                // Entry formats may be centre-aligned from earlier drawing, so each is reset to
                // leading before use.
                key.TextAlignment = SharpDX.DirectWrite.TextAlignment.Leading;
                key.ParagraphAlignment = SharpDX.DirectWrite.ParagraphAlignment.Center;
                renderTarget.DrawText(entries[i].Key, key, new RectangleF(num13, y, list2[i] + 4f * scale, w), entries[i].Value.Value);
                num13 += list2[i] + num2;
            }
            // The Line4 badge is only outlined, in ScaleInPreview color for previews and Muted
            // otherwise.
            if (num9 > 0f)
            {
                RectangleF rectangleF3 = new RectangleF(num13, y + 5f * scale, num9, w - 10f * scale);
                MpOverlayColor mpOverlayColor = line.IsPreview ? MpOverlayColor.ScaleInPreview : MpOverlayColor.Muted;
                renderTarget.DrawRoundedRectangle(new RoundedRectangle
                {
                    Rect = rectangleF3,
                    RadiusX = 3f * scale,
                    RadiusY = 3f * scale
                }, this.GetBrush(renderTarget, list, mpOverlayColor, 1f), 1f * scale);
                tiny.TextAlignment = SharpDX.DirectWrite.TextAlignment.Center;
                tiny.ParagraphAlignment = SharpDX.DirectWrite.ParagraphAlignment.Center;
                renderTarget.DrawText(label, tiny, rectangleF3, this.GetBrush(renderTarget, list, mpOverlayColor, 1f));
                num13 += num9 + num2;
            }
            // The Detail badge gets a 0.22-alpha fill plus a full-alpha border and text in
            // MutedTextColor.
            if (num11 > 0f)
            {
                RectangleF rectangleF4 = new RectangleF(num13, y + 4f * scale, num11, w - 8f * scale);
                OverlayRenderer.FillRounded(renderTarget, rectangleF4, 3f * scale, this.GetBrush(renderTarget, list, line.MutedTextColor, 0.22f));
                renderTarget.DrawRoundedRectangle(new RoundedRectangle
                {
                    Rect = rectangleF4,
                    RadiusX = 3f * scale,
                    RadiusY = 3f * scale
                }, this.GetBrush(renderTarget, list, line.MutedTextColor, 1f), 1f * scale);
                tiny.TextAlignment = SharpDX.DirectWrite.TextAlignment.Center;
                tiny.ParagraphAlignment = SharpDX.DirectWrite.ParagraphAlignment.Center;
                renderTarget.DrawText(line.Detail, tiny, rectangleF4, this.GetBrush(renderTarget, list, line.MutedTextColor, 1f));
                num13 += num11 + num2;
            }
            // Line6 is the last element, so no gap is added after it.
            if (num10 > 0f)
            {
                tiny.TextAlignment = SharpDX.DirectWrite.TextAlignment.Leading;
                tiny.ParagraphAlignment = SharpDX.DirectWrite.ParagraphAlignment.Center;
                renderTarget.DrawText(line.Line6, tiny, new RectangleF(num13, y, num10 + 4f * scale, w), this.GetBrush(renderTarget, list, line.BlockedColor, 1f));
            }
            return rectangleF;
        }

        /// <summary>
        /// Avg, Stop and Target each map to their own resource glyph; every other icon value gets
        /// the default glyph.
        /// </summary>
        private static string GetPillGlyph(MpPillIcon icon)
        {
            switch (icon)
            {
                case MpPillIcon.Avg:
                    return StringResources.BYN();
                case MpPillIcon.Stop:
                    return StringResources.BYn();
                case MpPillIcon.Target:
                    return StringResources.BYO();
                default:
                    return StringResources.HK();
            }
        }

        /// <summary>
        /// Draws a PillWidth×scale by 20×scale tag holding Line5; an empty Line5 draws nothing.
        /// With LabelsOnLeft the tag starts one pixel right of x, otherwise it ends at x. It is
        /// centred on y and kept inside y2–y3: y 5, y2 0 and height 20 give top 0 instead of −5.
        /// </summary>
        private void DrawPriceTag(RenderTarget renderTarget, List<SolidColorBrush> list, OverlayItem line, float y, TextFormat bold, float scale, float x, float y2, float y3)
        {
            if (string.IsNullOrEmpty(line.Line5))
            {
                return;
            }
            float num = this.PillWidth * scale;
            float num2 = 20f * scale;
            float num3 = this.LabelsOnLeft ? (x + 1f) : (x - num);
            RectangleF rectangleF = new RectangleF(num3, Math.Max(y2, Math.Min(y3 - num2, y - num2 / 2f)), num, num2);
            renderTarget.FillRectangle(rectangleF, this.GetBrush(renderTarget, list, line.Color, line.IsPreview ? 0.55f : 1f));
            // Items filled with these five colors get BoxBack-colored text; all others get the
            // Text color.
            bool flag = line.Color == MpOverlayColor.Target || line.Color == MpOverlayColor.ScaleIn || line.Color == MpOverlayColor.ScaleInPreview || line.Color == MpOverlayColor.Avg || line.Color == MpOverlayColor.BreakEven;
            bold.TextAlignment = SharpDX.DirectWrite.TextAlignment.Center;
            bold.ParagraphAlignment = SharpDX.DirectWrite.ParagraphAlignment.Center;
            renderTarget.DrawText(line.Line5, bold, rectangleF, this.GetBrush(renderTarget, list, flag ? MpOverlayColor.BoxBack : MpOverlayColor.Text, 1f));
        }

        /// <summary>
        /// Sizes and draws the group panel: title with an optional Summary badge, a rule, then one
        /// row per section with Name on the left and Description on the right, while active
        /// sections draw only a thin divider. Position depends on LabelPlacement, and the result is
        /// kept in LastPanelBounds.
        /// </summary>
        private void DrawGroupPanel(RenderTarget renderTarget, List<SolidColorBrush> list, OverlayGroup amount, TextFormat compact, TextFormat semibold, TextFormat tiny, float scale, float x, float x2, float y2, float y3)
        {
            // num is the padding, num2 the gap between name and value columns, num3 the row
            // height.
            float num = 12f * scale;
            float num2 = 22f * scale;
            float num3 = 23f * scale;
            float num4 = 0f;
            float num5 = 0f;
            float num6;
            float num7;
            // Archive sections come before Items, both for measuring and for drawing order.
            List<OverlaySection> list2 = new List<OverlaySection>(amount.Archive);
            list2.AddRange(amount.Items);
            foreach (OverlaySection section in list2)
            {
                // Active sections are only dividers, so they add nothing to the column widths.
                if (!section.IsActive)
                {
                    OverlayRenderer.Measure(section.Name, section.IsMarked ? semibold : compact, 600f * scale, out num6, out num7);
                    num4 = Math.Max(num4, num6);
                    OverlayRenderer.Measure(section.Description, semibold, 600f * scale, out num6, out num7);
                    num5 = Math.Max(num5, num6);
                }
            }
            OverlayRenderer.Measure(amount.Title, semibold, 600f * scale, out float num8, out num7);
            float num10 = 0f;
            if (amount.Summary.Length > 0)
            {
                OverlayRenderer.Measure(amount.Summary, tiny, 300f * scale, out num10, out num7);
                num10 += 12f * scale;
            }
            // Width is the larger of the row width and the title width plus badge. Scale 1, names
            // 80, values 50: 24+80+22+50 = 176; title 100 with a 40 badge: 24+100+48 = 172; the
            // panel is 176 wide.
            float num11 = Math.Max(num * 2f + num4 + num2 + num5, num * 2f + num8 + ((num10 > 0f) ? (num10 + 8f * scale) : 0f));
            // Height is top padding + title row + 6, then 9 per active section or 23 per row, then
            // 0.6 of the padding. Three rows, scale 1: 12+23+6+69+7.2 = 117.2.
            float num12 = num + num3 + 6f * scale;
            foreach (OverlaySection section2 in list2)
            {
                num12 += (section2.IsActive ? (9f * scale) : num3);
            }
            num12 += num * 0.6f;
            // Default position is the top-right corner inset by MarginX and MarginY; placement 0
            // keeps it unless a best fit is searched below.
            float num13 = x2 - num11 - this.MarginX * scale;
            float num14 = y2 + this.MarginY * scale;
            WeightedRect bounds = new WeightedRect(x, y2, x2 - x, y3 - y2);
            // Placement 0 runs a best-fit search only when LeftBounds or ReservedTop is set,
            // avoiding both LeftBounds and this frame's OccupiedRects. Placement 1 is top-right, 2
            // top-left, 3 bottom-right and 4 bottom-left; any other value keeps the default.
            if (this.LabelPlacement == 0)
            {
                if (this.LeftBounds.Count > 0 || this.ReservedTop > 0f)
                {
                    List<WeightedRect> list3 = new List<WeightedRect>(this.LeftBounds);
                    list3.AddRange(this.OccupiedRects);
                    WeightedRect best;
                    RectLayout.FindBestFit(RectLayout.FillGrid(RectLayout.BuildFrameSlots(num11, num12, bounds, this.ReservedTop, this.MarginY * scale, this.ReservedBottom, this.ReservedRight, 10f * scale), num11, num12, bounds, this.ReservedTop, 24f * scale), bounds, list3, out best);
                    num13 = best.X;
                    num14 = best.Y;
                }
            }
            else if (this.LabelPlacement == 2)
            {
                num13 = x + this.MarginX * scale;
            }
            else if (this.LabelPlacement == 3)
            {
                // ReservedBottom+10 is used unscaled here, and the right inset for placements 1
                // and 3 is the larger of MarginX×scale and ReservedTop+10.
                num14 = y3 - num12 - (this.ReservedBottom + 10f) * 1f;
                num13 = x2 - num11 - Math.Max(this.MarginX * scale, this.ReservedTop + 10f);
            }
            else if (this.LabelPlacement == 4)
            {
                num13 = x + this.MarginX * scale;
                num14 = y3 - num12 - (this.ReservedBottom + 10f) * 1f;
            }
            else if (this.LabelPlacement == 1)
            {
                num13 = x2 - num11 - Math.Max(this.MarginX * scale, this.ReservedTop + 10f);
            }
            // Clamped into the panel; a panel larger than the chart area ends up at its left or
            // top edge.
            num13 = Math.Max(x, Math.Min(num13, x2 - num11));
            num14 = Math.Max(y2, Math.Min(num14, y3 - num12));
            RectangleF rectangleF2 = new RectangleF(num13, num14, num11, num12);
            // Exposed so callers can see where the panel was drawn this frame.
            this.LastPanelBounds = new WeightedRect(num13, num14, num11, num12);
            // A Real group gets a slightly more see-through fill (0.86) with a stronger
            // ScaleInPreview border; other phases get 0.94 fill and a faint Muted border.
            bool isReal = amount.Phase == MpAmountState.Real;
            float alpha = isReal ? 0.86f : 0.94f;
            OverlayRenderer.FillRounded(renderTarget, rectangleF2, 6f * scale, this.GetBrush(renderTarget, list, MpOverlayColor.BoxBack, alpha));
            renderTarget.DrawRoundedRectangle(new RoundedRectangle
            {
                Rect = rectangleF2,
                RadiusX = 6f * scale,
                RadiusY = 6f * scale
            }, this.GetBrush(renderTarget, list, isReal ? MpOverlayColor.ScaleInPreview : MpOverlayColor.Muted, isReal ? 0.9f : 0.35f), 1f * scale);
            // num15 is the vertical cursor, starting 0.7 of the padding below the panel top.
            float num15 = num14 + num * 0.7f;
            semibold.TextAlignment = SharpDX.DirectWrite.TextAlignment.Leading;
            semibold.ParagraphAlignment = SharpDX.DirectWrite.ParagraphAlignment.Center;
            renderTarget.DrawText(amount.Title, semibold, new RectangleF(num13 + num, num15, num11 - 2f * num, num3), this.GetBrush(renderTarget, list, MpOverlayColor.Text, 1f));
            if (num10 > 0f)
            {
                // The badge is right-aligned inside the padding and 3×scale shorter at top and
                // bottom than the title row.
                RectangleF rectangleF3 = new RectangleF(num13 + num11 - num - num10, num15 + 3f * scale, num10, num3 - 6f * scale);
                renderTarget.DrawRoundedRectangle(new RoundedRectangle
                {
                    Rect = rectangleF3,
                    RadiusX = 3f * scale,
                    RadiusY = 3f * scale
                }, this.GetBrush(renderTarget, list, MpOverlayColor.NearLimit, 1f), 1f * scale);
                tiny.TextAlignment = SharpDX.DirectWrite.TextAlignment.Center;
                tiny.ParagraphAlignment = SharpDX.DirectWrite.ParagraphAlignment.Center;
                renderTarget.DrawText(amount.Summary, tiny, rectangleF3, this.GetBrush(renderTarget, list, MpOverlayColor.NearLimit, 1f));
            }
            num15 += num3;
            renderTarget.DrawLine(new Vector2(num13 + num, num15 + 2f * scale), new Vector2(num13 + num11 - num, num15 + 2f * scale), this.GetBrush(renderTarget, list, MpOverlayColor.Muted, 0.35f), 1f * scale);
            num15 += 6f * scale;
            // Name and Description share one rectangle with leading and trailing alignment;
            // semibold is set back to leading afterwards because the title and marked names use it
            // too.
            foreach (OverlaySection section3 in list2)
            {
                if (section3.IsActive)
                {
                    renderTarget.DrawLine(new Vector2(num13 + num, num15 + 4f * scale), new Vector2(num13 + num11 - num, num15 + 4f * scale), this.GetBrush(renderTarget, list, MpOverlayColor.Muted, 0.3f), 1f * scale);
                    num15 += 9f * scale;
                }
                else
                {
                    TextFormat textFormat = section3.IsMarked ? semibold : compact;
                    textFormat.TextAlignment = SharpDX.DirectWrite.TextAlignment.Leading;
                    textFormat.ParagraphAlignment = SharpDX.DirectWrite.ParagraphAlignment.Center;
                    renderTarget.DrawText(section3.Name ?? StringResources.B(), textFormat, new RectangleF(num13 + num, num15, num11 - 2f * num, num3), this.GetBrush(renderTarget, list, section3.HeaderColor, 1f));
                    semibold.TextAlignment = SharpDX.DirectWrite.TextAlignment.Trailing;
                    semibold.ParagraphAlignment = SharpDX.DirectWrite.ParagraphAlignment.Center;
                    renderTarget.DrawText(section3.Description ?? StringResources.B(), semibold, new RectangleF(num13 + num, num15, num11 - 2f * num, num3), this.GetBrush(renderTarget, list, section3.ValueColor, 1f));
                    semibold.TextAlignment = SharpDX.DirectWrite.TextAlignment.Leading;
                    num15 += num3;
                }
            }
        }

        /// <summary>
        /// Fills a rounded rectangle at 0.95 alpha and centres the text in it; the format's
        /// alignment is changed as a side effect.
        /// </summary>
        private void DrawButton(RenderTarget renderTarget, List<SolidColorBrush> list, RectangleF rect, string text, MpOverlayColor fill, MpOverlayColor txt, TextFormat textFormat, float scale)
        {
            OverlayRenderer.FillRounded(renderTarget, rect, 4f * scale, this.GetBrush(renderTarget, list, fill, 0.95f));
            textFormat.TextAlignment = SharpDX.DirectWrite.TextAlignment.Center;
            textFormat.ParagraphAlignment = SharpDX.DirectWrite.ParagraphAlignment.Center;
            renderTarget.DrawText(text, textFormat, rect, this.GetBrush(renderTarget, list, txt, 1f));
        }

        /// <summary>
        /// Caption box for the Render path: rounded background, a 4×scale stripe of the line's
        /// color on the left, and a border colored FillColor when Tooltip is empty, BorderColor
        /// otherwise. Text is inset 9×scale past the stripe.
        /// </summary>
        private void DrawLineCaption(RenderTarget renderTarget, List<SolidColorBrush> list, LineSettings line, RectangleF rect, TextFormat textFormat, float scale)
        {
            OverlayRenderer.FillRounded(renderTarget, rect, 4f * scale, this.GetBrush(renderTarget, list, MpOverlayColor.BoxBack, line.IsDashed ? 0.96f : 0.88f));
            renderTarget.FillRectangle(new RectangleF(rect.X, rect.Y, 4f * scale, rect.Height), this.GetBrush(renderTarget, list, line.FillColor, 1f));
            SolidColorBrush brush = this.GetBrush(renderTarget, list, string.IsNullOrEmpty(line.Tooltip) ? line.FillColor : line.BorderColor, line.IsDashed ? 1f : 0.7f);
            renderTarget.DrawRoundedRectangle(new RoundedRectangle
            {
                Rect = rect,
                RadiusX = 4f * scale,
                RadiusY = 4f * scale
            }, brush, (line.IsDashed ? 1.6f : 1f) * scale);
            textFormat.TextAlignment = SharpDX.DirectWrite.TextAlignment.Leading;
            textFormat.ParagraphAlignment = SharpDX.DirectWrite.ParagraphAlignment.Center;
            renderTarget.DrawText(line.Caption ?? StringResources.B(), textFormat, new RectangleF(rect.X + 9f * scale, rect.Y, rect.Width - 10f * scale, rect.Height), this.GetBrush(renderTarget, list, MpOverlayColor.Text, 1f));
        }

        /// <summary>
        /// Row 0 is a header drawn bold across the full width; later rows form label and value
        /// columns. Width is twice the padding plus the larger of the two column widths with gap or
        /// the header width; every row is as tall as the tallest measured text plus 3×scale. Three
        /// rows with text 14 high at scale 1 give height 16 + 51 = 67.
        /// </summary>
        private void DrawSummary(RenderTarget renderTarget, List<SolidColorBrush> list, List<ColorLabel> lines, TextFormat regular, TextFormat bold, float scale, float x, float x2, float y, float y2)
        {
            float num = 8f * scale;
            float num2 = 14f * scale;
            float num3 = 0f;
            float num4 = 0f;
            float num5 = 0f;
            float num6 = 0f;
            for (int i = 0; i < lines.Count; i++)
            {
                ColorLabel h = lines[i];
                OverlayRenderer.Measure(h.Label, (i == 0) ? bold : regular, 600f * scale, out float num7, out float num8);
                num3 = Math.Max(num3, num8);
                OverlayRenderer.Measure(h.Value, bold, 600f * scale, out float valueWidth, out num8);
                num3 = Math.Max(num3, num8);
                if (i == 0)
                {
                    num6 = num7 + num2 + valueWidth;
                }
                else
                {
                    num4 = Math.Max(num4, num7);
                    num5 = Math.Max(num5, valueWidth);
                }
            }
            num3 += 3f * scale;
            float num9 = num * 2f + Math.Max(num4 + num2 + num5, num6);
            float num10 = num * 2f + num3 * lines.Count;
            // LayoutMode 1 and 3 place the box on the right, inset by both MarginX and
            // LabelOffset; modes 2 and up go to the bottom, so 0 is top-left, 2 bottom-left and
            // values above 3 also bottom-left.
            float num11 = (this.LayoutMode == 1 || this.LayoutMode == 3) ? (x2 - num9 - this.MarginX * scale - this.LabelOffset * scale) : (x + this.MarginX * scale);
            float num12 = (this.LayoutMode >= 2) ? (y2 - num10 - this.MarginY * scale) : (y + this.MarginY * scale);
            num11 = Math.Max(x, Math.Min(num11, x2 - num9));
            num12 = Math.Max(y, Math.Min(num12, y2 - num10));
            RectangleF rect = new RectangleF(num11, num12, num9, num10);
            OverlayRenderer.FillRounded(renderTarget, rect, 6f * scale, this.GetBrush(renderTarget, list, MpOverlayColor.BoxBack, 0.9f));
            renderTarget.DrawRoundedRectangle(new RoundedRectangle
            {
                Rect = rect,
                RadiusX = 6f * scale,
                RadiusY = 6f * scale
            }, this.GetBrush(renderTarget, list, lines[0].TextColor, 0.6f), 1f * scale);
            float num13 = num12 + num;
            for (int j = 0; j < lines.Count; j++)
            {
                ColorLabel h2 = lines[j];
                TextFormat textFormat = (j == 0) ? bold : regular;
                textFormat.TextAlignment = SharpDX.DirectWrite.TextAlignment.Leading;
                textFormat.ParagraphAlignment = SharpDX.DirectWrite.ParagraphAlignment.Near;
                // Colors swap between rows: the header's label uses its TextColor with a muted
                // value, while other rows have a muted label and a colored value.
                renderTarget.DrawText(h2.Label ?? StringResources.B(), textFormat, new RectangleF(num11 + num, num13, num9 - 2f * num, num3), this.GetBrush(renderTarget, list, (j == 0) ? h2.TextColor : MpOverlayColor.Muted, 1f));
                bold.TextAlignment = SharpDX.DirectWrite.TextAlignment.Trailing;
                bold.ParagraphAlignment = SharpDX.DirectWrite.ParagraphAlignment.Near;
                renderTarget.DrawText(h2.Value ?? StringResources.B(), bold, new RectangleF(num11 + num, num13, num9 - 2f * num, num3), this.GetBrush(renderTarget, list, (j == 0) ? MpOverlayColor.Muted : h2.TextColor, 1f));
                bold.TextAlignment = SharpDX.DirectWrite.TextAlignment.Leading;
                num13 += num3;
            }
        }

        /// <summary>
        /// Places a tooltip 14×scale right of and below the mouse. It flips left of the cursor if
        /// it would cross the right edge, moves up if it would cross the bottom, then is clamped to
        /// the left and top edges. mouseX 790, right edge 800, box 100 wide gives X = 790 − 100 −
        /// 10 = 680.
        /// </summary>
        private void DrawHint(RenderTarget renderTarget, List<SolidColorBrush> list, string text, TextFormat textFormat, float scale, float x, float x2, float y, float y2)
        {
            OverlayRenderer.Measure(text, textFormat, 420f * scale, out float num, out float num2);
            float num3 = num + 14f * scale;
            float num4 = num2 + 10f * scale;
            float num5 = this.mouseX + 14f * scale;
            float num6 = this.mouseY + 14f * scale;
            if (num5 + num3 > x2)
            {
                num5 = this.mouseX - num3 - 10f * scale;
            }
            if (num6 + num4 > y2)
            {
                num6 = y2 - num4 - 4f * scale;
            }
            if (num5 < x)
            {
                num5 = x;
            }
            if (num6 < y)
            {
                num6 = y;
            }
            RectangleF rect = new RectangleF(num5, num6, num3, num4);
            OverlayRenderer.FillRounded(renderTarget, rect, 5f * scale, this.GetBrush(renderTarget, list, MpOverlayColor.BoxBack, 0.97f));
            textFormat.TextAlignment = SharpDX.DirectWrite.TextAlignment.Leading;
            textFormat.ParagraphAlignment = SharpDX.DirectWrite.ParagraphAlignment.Near;
            renderTarget.DrawText(text, textFormat, new RectangleF(num5 + 7f * scale, num6 + 5f * scale, num3 - 14f * scale, num4 - 8f * scale), this.GetBrush(renderTarget, list, MpOverlayColor.Text, 1f));
        }

        /// <summary>
        /// Converts the WPF mouse position into chart pixels via ChartingExtensions and the
        /// control's PresentationSource; returns false, with both outputs −1, when detached or when
        /// no presentation source exists.
        /// </summary>
        private bool TryGetPixel(MouseEventArgs e, out float x, out float y)
        {
            x = -1f;
            y = -1f;
            if (this.attachedControl == null)
            {
                return false;
            }
            System.Windows.Point position = e.GetPosition(this.attachedControl);
            System.Windows.PresentationSource presentationSource = this.attachedControl.PresentationSource;
            if (presentationSource == null)
            {
                return false;
            }
            x = ChartingExtensions.ConvertToHorizontalPixels(position.X, presentationSource);
            y = ChartingExtensions.ConvertToVerticalPixels(position.Y, presentationSource);
            return true;
        }

        /// <summary>
        /// Uses the panel bounds cached by the last render; returns false before the first render
        /// and after Detach, when currentScale is null.
        /// </summary>
        private bool IsInPanel(float x, float y)
        {
            return this.currentScale != null && x >= this.panelX && x <= this.panelX + this.panelWidth && y >= this.panelY && y <= this.panelY + this.panelHeight;
        }

        /// <summary>
        /// A zero-width rectangle never hits, which is what keeps buttons not drawn in the last
        /// frame inert.
        /// </summary>
        private static bool HitTest(RectangleF rect, float x, float y)
        {
            return rect.Width > 0f && x >= rect.X && x <= rect.X + rect.Width && y >= rect.Y && y <= rect.Y + rect.Height;
        }

        /// <summary>
        /// Returns the line nearest to y within HitTolerance × max(0.8, UiScale) pixels; a point
        /// inside a label counts as distance 0, and on a tie the first candidate wins. Tolerance 6,
        /// lines at 100 and 104, mouse at 103: distances 3 and 1, so the second is returned.
        /// </summary>
        private PlacedLine FindLine(List<PlacedLine> handles, float x, float y, bool itemsOnly)
        {
            PlacedLine found = null;
            float num = float.MaxValue;
            float num2 = this.HitTolerance * Math.Max(0.8f, this.UiScale);
            foreach (PlacedLine candidate in handles)
            {
                if (!itemsOnly || candidate.Hittable)
                {
                    float num3 = Math.Abs(candidate.Y - y);
                    if (OverlayRenderer.HitTest(candidate.Bounds, x, y))
                    {
                        num3 = 0f;
                    }
                    if (num3 <= num2 && num3 < num)
                    {
                        num = num3;
                        found = candidate;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Click priority: already-handled events and clicks outside the panel are ignored; then
        /// add, cancel, armed and disarm buttons, each running its callback if set or else a model
        /// action; then external scale mode; then the one-shot IsScaling mode; last, dragging the
        /// nearest hittable line.
        /// </summary>
        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.Handled)
                {
                    return;
                }
                if (!this.Enabled)
                {
                    return;
                }
                if (!this.TryGetPixel(e, out float x, out float y))
                {
                    return;
                }
                if (!this.IsInPanel(x, y))
                {
                    return;
                }
                ChartScale chartScale = this.currentScale;
                if (chartScale == null)
                {
                    return;
                }
                if (OverlayRenderer.HitTest(this.addButton, x, y))
                {
                    Action action = this.OnPrimaryAction;
                    if (action != null)
                    {
                        action();
                    }
                    else
                    {
                        // With no callback, the model action goes through RunLocked, which hands
                        // it to DispatchAction if set or else runs it under SyncRoot.
                        this.RunLocked(new Action(this.ConfirmScaleIn));
                    }
                    e.Handled = true;
                    this.Invalidate();
                    return;
                }
                if (OverlayRenderer.HitTest(this.cancelButton, x, y))
                {
                    Action action3 = this.OnSecondaryAction;
                    if (action3 != null)
                    {
                        action3();
                    }
                    else
                    {
                        this.RunLocked(new Action(this.ResetScaleIn));
                    }
                    e.Handled = true;
                    this.Invalidate();
                    return;
                }
                if (OverlayRenderer.HitTest(this.armedButton, x, y))
                {
                    Action action5 = this.OnTertiaryAction;
                    if (action5 != null)
                    {
                        action5();
                    }
                    else
                    {
                        this.RunLocked(new Action(this.ResetPendingStop));
                    }
                    e.Handled = true;
                    this.Invalidate();
                    return;
                }
                if (OverlayRenderer.HitTest(this.disarmButton, x, y))
                {
                    Action action7 = this.OnQuaternaryAction;
                    if (action7 != null)
                    {
                        action7();
                    }
                    else
                    {
                        this.RunLocked(new Action(this.ClearPendingStops));
                    }
                    e.Handled = true;
                    this.Invalidate();
                    return;
                }
                Func<bool> func = this.ConfirmScaleFunc;
                Action<double> action9 = this.ApplyScaleValue;
                double valueByY;
                // External scale mode: when both delegates are set and the predicate returns true,
                // the clicked price goes to ApplyScaleValue and nothing else happens.
                if (func != null && action9 != null && func())
                {
                    valueByY = chartScale.GetValueByY(y);
                    action9(valueByY);
                    e.Handled = true;
                    this.Invalidate();
                    return;
                }
                // IsScaling is one-shot: it is cleared, the scale-in is armed at the clicked price
                // and a ScaleIn drag begins at once, with offset 0 so the line follows the cursor
                // directly.
                if (this.IsScaling)
                {
                    valueByY = chartScale.GetValueByY(y);
                    this.IsScaling = false;
                    bool flag;
                    lock (this.Model.SyncRoot)
                    {
                        this.Model.ArmManualScaleIn(valueByY);
                        flag = this.Model.BeginDrag(MpLineKind.ScaleIn, this.Model.ScaleInPrice);
                    }
                    this.dragOffset = 0f;
                    if (flag)
                    {
                        this.BeginCapture();
                    }
                    e.Handled = true;
                    this.Invalidate();
                    return;
                }
                // Only Hittable lines can be grabbed; a click away from any line is left for the
                // chart to handle.
                PlacedLine placed = this.FindLine(this.placedLines, x, y, true);
                if (placed == null)
                {
                    return;
                }
                bool flag2;
                lock (this.Model.SyncRoot)
                {
                    flag2 = this.Model.BeginDrag(placed.Kind, placed.Price);
                }
                if (!flag2)
                {
                    return;
                }
                // The offset keeps the grab point under the cursor: line at Y 200 clicked at 203
                // gives offset 3, and a move to 250 drags to the value at 247.
                this.dragOffset = y - placed.Y;
                this.BeginCapture();
                e.Handled = true;
                this.Invalidate();
            }
            catch (Exception ex)
            {
                this.ReportError(StringResources.BYo() + ex.Message);
            }
        }

        /// <summary>
        /// Records the mouse position even outside the panel. During a drag it converts the clamped
        /// Y to a price and calls DragTo; otherwise it sets the cursor and repaints when the
        /// hovered line changes. Exceptions are swallowed.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                float num;
                float num2;
                if (!this.TryGetPixel(e, out num, out num2))
                {
                    return;
                }
                this.mouseX = num;
                this.mouseY = num2;
                ChartScale chartScale = this.currentScale;
                if (chartScale == null)
                {
                    return;
                }
                bool flag;
                lock (this.Model.SyncRoot)
                {
                    flag = this.Model.IsDragging;
                }
                if (flag)
                {
                    // The grab offset is removed and the result held inside the panel, so a drag
                    // past the edge stops at the panel's top or bottom value.
                    float num3 = Math.Max(this.panelY, Math.Min(this.panelY + this.panelHeight, num2 - this.dragOffset));
                    double valueByY = chartScale.GetValueByY(num3);
                    lock (this.Model.SyncRoot)
                    {
                        this.Model.DragTo(valueByY);
                    }
                    e.Handled = true;
                    this.Invalidate();
                }
                else
                {
                    PlacedLine placed = (this.IsInPanel(num, num2) ? this.FindLine(this.placedLines, num, num2, true) : null);
                    Func<bool> func = this.ConfirmScaleFunc;
                    bool flag2 = func != null && this.IsInPanel(num, num2) && func();
                    if (placed != null || this.IsScaling || flag2)
                    {
                        // Cross for the placement modes, vertical resize over a draggable line.
                        this.SetCursor(this.IsScaling || flag2 ? Cursors.Cross : Cursors.SizeNS);
                    }
                    else
                    {
                        this.RestoreCursor(this.attachedControl);
                    }
                    // hoveredLine is compared by reference, so a repaint happens only when the
                    // line under the mouse changes, not on every move.
                    if (this.ShowLineHint && placed != this.hoveredLine)
                    {
                        this.hoveredLine = placed;
                        this.Invalidate();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing unless a drag is running. CommitDrag runs under SyncRoot; capture is then
        /// released and the change reported: ordinary changes get a text from DescribeChange, built
        /// through RunLocked, while Reject and SetScaleInPrice go to OnChangeRequested with null
        /// text. A null change reports nothing.
        /// </summary>
        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                ChangeRecord change;
                lock (this.Model.SyncRoot)
                {
                    if (!this.Model.IsDragging)
                    {
                        return;
                    }
                    change = this.Model.CommitDrag();
                }
                this.EndCapture();
                e.Handled = true;
                if (change != null && change.ChangeKind != MpChangeKind.Reject && change.ChangeKind != MpChangeKind.SetScaleInPrice)
                {
                    this.RunLocked(delegate
                    {
                        string text = this.Model.DescribeChange(change);
                        Action<ChangeRecord, string> action = this.OnChangeRequested;
                        if (action != null)
                        {
                            action(change, text);
                        }
                    });
                }
                else if (change != null && this.OnChangeRequested != null)
                {
                    this.OnChangeRequested(change, null);
                }
                this.Invalidate();
            }
            catch (Exception ex)
            {
                this.ReportError(StringResources.BYP() + ex.Message);
            }
        }

        /// <summary>
        /// mouseY −1 turns the hover hint off; the cursor is kept during a drag because mouse
        /// capture continues to route events here.
        /// </summary>
        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            this.mouseX = -1f;
            this.mouseY = -1f;
            bool flag;
            lock (this.Model.SyncRoot)
            {
                flag = this.Model.IsDragging;
            }
            if (!flag)
            {
                this.RestoreCursor(this.attachedControl);
            }
            this.Invalidate();
        }

        /// <summary>
        /// Reacts only when this renderer holds capture; losing it cancels any drag in progress so
        /// the model does not stay in a drag state.
        /// </summary>
        private void OnLostCapture(object sender, MouseEventArgs e)
        {
            try
            {
                if (!this.mouseCaptured)
                {
                    return;
                }
                this.mouseCaptured = false;
                bool flag;
                lock (this.Model.SyncRoot)
                {
                    flag = this.Model.IsDragging;
                    if (flag)
                    {
                        this.Model.CancelDrag();
                    }
                }
                this.RestoreCursor(this.attachedControl);
                if (flag)
                {
                    this.Invalidate();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Escape cancels a running drag and exits IsScaling mode; either case releases capture,
        /// marks the key handled and repaints. Other keys pass through untouched.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key != Key.Escape)
                {
                    return;
                }
                bool flag;
                lock (this.Model.SyncRoot)
                {
                    flag = this.Model.IsDragging;
                    if (flag)
                    {
                        this.Model.CancelDrag();
                    }
                }
                if (this.IsScaling)
                {
                    this.IsScaling = false;
                    flag = true;
                }
                if (flag)
                {
                    this.EndCapture();
                    e.Handled = true;
                    this.Invalidate();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// When DispatchAction is set, the work is handed to it and SyncRoot is not taken here;
        /// otherwise the work runs at once inside the model lock.
        /// </summary>
        private void RunLocked(Action work)
        {
            Action<Action> action = this.DispatchAction;
            if (action != null)
            {
                action(work);
                return;
            }
            lock (this.Model.SyncRoot)
            {
                work();
            }
        }

        /// <summary>
        /// mouseCaptured stores CaptureMouse's result, so a failed capture leaves the flag false
        /// and OnLostCapture will ignore later events.
        /// </summary>
        private void BeginCapture()
        {
            try
            {
                if (this.attachedControl != null && !this.mouseCaptured)
                {
                    this.mouseCaptured = this.attachedControl.CaptureMouse();
                    this.SetCursor(Cursors.SizeNS);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The flag is cleared and the cursor restored even when releasing capture throws.
        /// </summary>
        private void EndCapture()
        {
            try
            {
                if (this.attachedControl != null && this.mouseCaptured)
                {
                    this.attachedControl.ReleaseMouseCapture();
                }
            }
            catch
            {
            }
            this.mouseCaptured = false;
            this.RestoreCursor(this.attachedControl);
        }

        /// <summary>
        /// The control's own cursor is saved only on the first change, so repeated SetCursor calls
        /// keep the original for RestoreCursor.
        /// </summary>
        private void SetCursor(Cursor cursor)
        {
            if (this.attachedControl == null)
            {
                return;
            }
            if (!this.cursorSaved)
            {
                this.savedCursor = this.attachedControl.Cursor;
                this.cursorSaved = true;
            }
            if (!ReferenceEquals(this.attachedControl.Cursor, cursor))
            {
                this.attachedControl.Cursor = cursor;
            }
        }

        /// <summary>
        /// Takes the control as a parameter because Detach calls it from the dispatcher after
        /// attachedControl has already been cleared.
        /// </summary>
        private void RestoreCursor(ChartControl chartControl)
        {
            if (chartControl == null || !this.cursorSaved)
            {
                return;
            }
            chartControl.Cursor = this.savedCursor;
            this.cursorSaved = false;
        }

        /// <summary>
        /// Asks WPF to repaint the control; does nothing when detached and swallows any exception.
        /// </summary>
        private void Invalidate()
        {
            try
            {
                if (this.attachedControl != null)
                {
                    this.attachedControl.InvalidateVisual();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// An exception thrown by the OnError handler is swallowed so error reporting cannot break
        /// drawing or input handling.
        /// </summary>
        private void ReportError(string message)
        {
            Action<string> action = this.OnError;
            if (action != null)
            {
                try
                {
                    action(message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// RGBA comes from OverlayColorProvider or, when it is unset, throws or returns null, from
        /// OrderLine.OverlayColorToRgba; alpha scales the fourth component, so 0.8 with alpha 0.5
        /// gives 0.4. Each call makes a new brush that is added to the frame list for disposal.
        /// </summary>
        private SolidColorBrush GetBrush(RenderTarget renderTarget, List<SolidColorBrush> brushes, MpOverlayColor color, float alpha)
        {
            float[] cached = null;
            Func<MpOverlayColor, float[]> func = this.OverlayColorProvider;
            if (func != null)
            {
                try
                {
                    cached = func(color);
                }
                catch
                {
                    cached = null;
                }
            }
            if (cached == null)
            {
                cached = OrderLine.OverlayColorToRgba(color);
            }
            SolidColorBrush solidColorBrush = new SolidColorBrush(renderTarget, new Color4(cached[0], cached[1], cached[2], cached[3] * alpha));
            brushes.Add(solidColorBrush);
            return solidColorBrush;
        }

        /// <summary>
        /// Formats never wrap, so each label stays on one line; each is added to the frame list for
        /// disposal.
        /// </summary>
        private TextFormat CreateFormat(List<TextFormat> formats, float size, bool bold)
        {
            TextFormat textFormat = new TextFormat(Globals.DirectWriteFactory, this.FontFamily, bold ? FontWeight.Bold : FontWeight.Regular, FontStyle.Normal, size);
            textFormat.WordWrapping = WordWrapping.NoWrap;
            formats.Add(textFormat);
            return textFormat;
        }

        /// <summary>
        /// Empty or null text gives width 0 and a height of 1.25 × font size (12.5 for a 10-point
        /// font). Otherwise a temporary layout, at least 10 wide and 2000 high, gives the width
        /// with trailing spaces and the layout height.
        /// </summary>
        private static void Measure(string text, TextFormat format, float maxTextWidth, out float width, out float height)
        {
            width = 0f;
            height = format.FontSize * 1.25f;
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            using (TextLayout textLayout = new TextLayout(Globals.DirectWriteFactory, text, format, Math.Max(10f, maxTextWidth), 2000f))
            {
                width = textLayout.Metrics.WidthIncludingTrailingWhitespace;
                height = textLayout.Metrics.Height;
            }
        }

        /// <summary>
        /// Uses the same radius on both axes.
        /// </summary>
        private static void FillRounded(RenderTarget renderTarget, RectangleF rect, float radius, Brush brush)
        {
            renderTarget.FillRoundedRectangle(new RoundedRectangle
            {
                Rect = rect,
                RadiusX = radius,
                RadiusY = radius
            }, brush);
        }

        /// <summary>
        /// Preview events tunnel before the chart's own handlers, so clicks on lines and buttons
        /// can be marked handled before the chart reacts to them.
        /// </summary>
        private void HookEvents()
        {
            try
            {
                this.attachedControl.PreviewMouseLeftButtonDown += this.OnMouseDown;
                this.attachedControl.PreviewMouseMove += this.OnMouseMove;
                this.attachedControl.PreviewMouseLeftButtonUp += this.OnMouseUp;
                this.attachedControl.MouseLeave += this.OnMouseLeave;
                this.attachedControl.PreviewKeyDown += this.OnKeyDown;
                this.attachedControl.LostMouseCapture += this.OnLostCapture;
            }
            catch (Exception ex)
            {
                this.ReportError(StringResources.BYp() + ex.Message + StringResources.aN());
            }
        }

        /// <summary>
        /// Refreshes the scale-in state in the model and passes the result to OnOrderSelected if
        /// one is set.
        /// </summary>
        private void ConfirmScaleIn()
        {
            Trading.ScaleState scaleState = this.Model.RefreshScaleIn();
            Action<Trading.ScaleState> action = this.OnOrderSelected;
            if (action != null)
            {
                action(scaleState);
            }
        }

        private void ResetScaleIn()
        {
            this.Model.ResetScaleIn();
        }

        private void ResetPendingStop()
        {
            this.Model.ResetPendingStopMessage();
        }

        private void ClearPendingStops()
        {
            this.Model.ClearPendingStopPrices();
        }

        /// <summary>
        /// Shared with other code; every read and change of drag and scale state here goes through
        /// its SyncRoot lock.
        /// </summary>
        public readonly OrderLine Model;

        /// <summary>
        /// Corner for DrawSummary: 0 top-left, 1 top-right, 2 bottom-left, 3 bottom-right.
        /// </summary>
        public int LayoutMode;

        public bool RightAlignLabels;

        public Action OnTertiaryAction;

        public Action OnQuaternaryAction;

        /// <summary>
        /// When set, the next click in the panel arms a scale-in at that price and starts dragging
        /// it; Escape clears it.
        /// </summary>
        public bool IsScaling;

        /// <summary>
        /// Together with ApplyScaleValue, turns clicks into price picks while this returns true;
        /// also drives the cross cursor.
        /// </summary>
        public Func<bool> ConfirmScaleFunc;

        public Action<double> ApplyScaleValue;

        /// <summary>
        /// Optional executor for model actions from buttons and for change descriptions; when null
        /// they run directly under SyncRoot.
        /// </summary>
        public Action<Action> DispatchAction;

        public Action<ChangeRecord, string> OnChangeRequested;

        public Action<Trading.ScaleState> OnOrderSelected;

        /// <summary>
        /// The four button callbacks replace the built-in model actions when set: primary for add,
        /// secondary for cancel, tertiary and quaternary for the stop confirm pair.
        /// </summary>
        public Action OnPrimaryAction;

        public Action OnSecondaryAction;

        public Action<string> OnError;

        /// <summary>
        /// Optional color source; must return at least four components, and on null or an exception
        /// the model's mapping is used.
        /// </summary>
        public Func<MpOverlayColor, float[]> OverlayColorProvider;

        /// <summary>
        /// Per-kind styles for RenderDirect; kinds not present use DefaultStyle.
        /// </summary>
        public readonly Dictionary<MpLineKind, PreviewLayout> StyleByKind = new Dictionary<MpLineKind, PreviewLayout>();

        private static readonly PreviewLayout DefaultStyle = new PreviewLayout();

        /// <summary>
        /// Last mouse position in chart pixels; −1 means the mouse is outside, which hides the
        /// hint.
        /// </summary>
        private float mouseX = -1f;

        private float mouseY = -1f;

        /// <summary>
        /// Hit-test entries from the last finished frame, read by the mouse handlers.
        /// </summary>
        private List<PlacedLine> placedLines = new List<PlacedLine>();

        public bool Enabled = true;

        public bool ShowGroups = true;

        public bool ShowLineHint = true;

        public float UiScale = 1f;

        /// <summary>
        /// Pixel distance from a line that still counts as a hit, before UiScale is applied.
        /// </summary>
        public float HitTolerance = 6f;

        public float MarginX = 10f;

        public float MarginY = 40f;

        public float LabelOffset = 70f;

        public string FontFamily = StringResources.atf();

        public bool UseDirectPath = true;

        /// <summary>
        /// Group panel position: 0 default or best fit, 1 top-right, 2 top-left, 3 bottom-right, 4
        /// bottom-left.
        /// </summary>
        public int LabelPlacement;

        public float LabelGap = 12f;

        public float PillWidth = 78f;

        /// <summary>
        /// The three Reserved values feed the group panel's best-fit search; ReservedTop also
        /// widens the right inset for placements 1 and 3.
        /// </summary>
        public float ReservedTop;

        public float ReservedBottom;

        public float ReservedRight;

        public bool LabelsOnLeft = true;

        /// <summary>
        /// Group panel rectangle from the last frame that drew one; it is not cleared when no panel
        /// is drawn.
        /// </summary>
        public WeightedRect LastPanelBounds;

        public float PreviewAlphaScale = 1f;

        public float GroupScale = 1f;

        /// <summary>
        /// Rectangles that labels and the group panel move away from; filled by the caller.
        /// </summary>
        public readonly List<WeightedRect> LeftBounds = new List<WeightedRect>();

        /// <summary>
        /// Rebuilt by each RenderDirect frame with the labels it drew.
        /// </summary>
        public readonly List<WeightedRect> OccupiedRects = new List<WeightedRect>();

        private ChartControl attachedControl;

        private ChartScale currentScale;

        /// <summary>
        /// Blocks a second Attach until Detach runs.
        /// </summary>
        private bool isAttached;

        private bool mouseCaptured;

        /// <summary>
        /// Set by the first drawing error so later errors are not reported again.
        /// </summary>
        private bool errorReported;

        private float panelX;

        private float panelY;

        private float panelWidth;

        private float panelHeight;

        /// <summary>
        /// Distance from the grabbed line to the click point, subtracted on every drag move.
        /// </summary>
        private float dragOffset;

        private Cursor savedCursor;

        private bool cursorSaved;

        /// <summary>
        /// Line under the mouse at the last move, compared by reference to decide when the hint
        /// needs a repaint.
        /// </summary>
        private object hoveredLine;

        /// <summary>
        /// Button rectangles from the last frame; zero width means the button was not drawn and
        /// cannot be clicked.
        /// </summary>
        private RectangleF addButton;

        private RectangleF cancelButton;

        private RectangleF armedButton;

        private RectangleF disarmButton;

        /// <summary>
        /// One drawn line as the input handlers see it: kind and price to start a drag, line Y for
        /// distance, label bounds for direct hits, Hittable to allow dragging, and the hover text.
        /// </summary>
        private sealed class PlacedLine
        {
            public MpLineKind Kind;

            public double Price;

            public float Y;

            public RectangleF Bounds;

            public bool Hittable;

            public string Text = StringResources.B();
        }
    }
}
