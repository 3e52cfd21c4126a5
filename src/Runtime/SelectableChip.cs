/*
 * Implements a clickable chip: a rounded Border whose background, border, padding, opacity and
 * label colors follow four flags (hovered, pressed, selected, enabled) through one ChipStyle. Each
 * input path, whether the mouse handlers wired in the constructor or the SimulateClick,
 * SetHoverState and Press entry points, updates those flags and reapplies the visuals through
 * ApplyVisualState, which derives them from the State priority. A click needs a press followed by
 * a release while the chip is still pressed and enabled. Leaving the chip or disabling it clears
 * the press, so the action does not run. Three ready styles are built once in the static
 * constructor.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Guard;
using Resources;
#endregion

namespace Runtime
{
    /// <summary>
    /// A clickable bordered chip with hover, pressed, selected and disabled visual states.
    /// The click action runs on mouse release after a press on the chip.
    /// </summary>
    internal sealed class SelectableChip
    {
        /// <summary>
        /// Shared style presets built by the static constructor; DangerStyle alone sets a 2.0
        /// border thickness, and the other two keep the ChipStyle default of 1.0.
        /// </summary>
        internal static readonly ChipStyle DefaultStyle;
        internal static readonly ChipStyle CompactStyle;
        internal static readonly ChipStyle DangerStyle;

        /// <summary>
        /// The chip's visual root and the element callers place in their layout; its Child is the
        /// content passed to the constructor.
        /// </summary>
        internal readonly Border Frame;
        private readonly ChipStyle style;
        private readonly Action onClick;
        /// <summary>
        /// Text blocks registered through AddLabels; only these get their Foreground recolored, and
        /// any other content keeps its own brushes.
        /// </summary>
        private readonly List<TextBlock> labels = new List<TextBlock>();
        /// <summary>
        /// State reduces these four flags to one visual state; enabled starts true so a new chip is
        /// clickable.
        /// </summary>
        private bool hovered;
        private bool pressed;
        private bool selected;
        private bool enabled = true;
        /// <summary>
        /// Counts Invoke calls and is incremented before the action runs, so it includes calls with
        /// no action and calls whose action throws.
        /// </summary>
        internal int invokeCount;

        /// <summary>
        /// Each preset's PressedPadding moves padding from bottom to top, which shifts the content
        /// down while keeping the total height. Default goes from 5/5 to 6/4 and Danger from 4/4 to
        /// 6/2, so a pressed chip looks pushed without resizing its row.
        /// </summary>
        static SelectableChip()
        {
            DefaultStyle = new ChipStyle
            {
                BaseBackground = ScSuiteWindowBase.PanelBrush,
                HoverBackground = Rgb(40, 46, 58),
                PressedBackground = Rgb(26, 29, 36),
                SelectedBackground = ScSuiteWindowBase.InfoTintBrush,
                BaseBorder = Rgb(58, 64, 76),
                HoverBorder = Rgb(88, 104, 130),
                SelectedBorder = ScSuiteWindowBase.InfoBrush,
                TextBrush = ScSuiteWindowBase.PrimaryTextBrush,
                SelectedTextBrush = Rgb(255, 255, 255),
                DisabledTextBrush = ScSuiteWindowBase.DisabledBrush,
                Padding = new Thickness(12.0, 5.0, 12.0, 5.0),
                PressedPadding = new Thickness(12.0, 6.0, 12.0, 4.0)
            };
            CompactStyle = new ChipStyle
            {
                BaseBackground = ScSuiteWindowBase.PanelBrush,
                HoverBackground = Rgb(36, 43, 56),
                PressedBackground = Rgb(26, 29, 36),
                SelectedBackground = ScSuiteWindowBase.InfoTintBrush,
                BaseBorder = Rgb(46, 51, 62),
                HoverBorder = Rgb(58, 84, 120),
                SelectedBorder = Rgb(70, 120, 190),
                TextBrush = Rgb(170, 176, 188),
                SelectedTextBrush = Rgb(255, 255, 255),
                DisabledTextBrush = ScSuiteWindowBase.DisabledBrush,
                Padding = new Thickness(10.0, 3.0, 10.0, 3.0),
                PressedPadding = new Thickness(10.0, 4.0, 10.0, 2.0)
            };
            DangerStyle = new ChipStyle
            {
                BaseBackground = Rgb(112, 18, 24),
                HoverBackground = Rgb(150, 26, 32),
                PressedBackground = Rgb(78, 10, 14),
                SelectedBackground = Rgb(112, 18, 24),
                BaseBorder = Rgb(232, 70, 70),
                HoverBorder = Rgb(255, 120, 120),
                SelectedBorder = Rgb(232, 70, 70),
                TextBrush = Rgb(255, 244, 244),
                SelectedTextBrush = Rgb(255, 244, 244),
                DisabledTextBrush = Rgb(150, 120, 122),
                Padding = new Thickness(10.0, 4.0, 16.0, 4.0),
                PressedPadding = new Thickness(10.0, 6.0, 16.0, 2.0),
                BorderThickness = 2.0
            };
        }

        /// <summary>
        /// The style is dereferenced at once for BorderThickness, so it must not be null. The
        /// border thickness is fixed here, while brushes and padding are reapplied on every state
        /// change. The closing ApplyVisualState gives the new chip its base look before any mouse
        /// event arrives; a null onClick is allowed because Invoke checks it.
        /// </summary>
        internal SelectableChip(UIElement content, ChipStyle style, Action onClick, string toolTip)
        {
            this.style = style;
            this.onClick = onClick;
            Frame = new Border
            {
                Child = content,
                CornerRadius = new CornerRadius(6.0),
                BorderThickness = new Thickness(style.BorderThickness),
                Cursor = Cursors.Hand,
                ToolTip = toolTip,
                VerticalAlignment = VerticalAlignment.Center
            };
            Frame.MouseEnter += OnMouseEnter;
            Frame.MouseLeave += OnMouseLeave;
            Frame.MouseLeftButtonDown += OnMouseLeftButtonDown;
            Frame.MouseLeftButtonUp += OnMouseLeftButtonUp;
            ApplyVisualState();
        }

        /// <summary>
        /// Shorthand used only by the static constructor for the fixed preset colors.
        /// </summary>
        private static Brush Rgb(byte red, byte green, byte blue)
        {
            return ScSuiteWindowBase.BrushFromRgb(red, green, blue);
        }

        // Registers text blocks whose foreground follows the chip state.
        internal SelectableChip AddLabels(params TextBlock[] textBlocks)
        {
            // Null entries are skipped. The state is reapplied afterwards so newly added labels
            // take the current foreground at once, and returning this lets CreateChip chain the
            // call onto the constructor.
            foreach (TextBlock textBlock in textBlocks)
            {
                if (textBlock != null) { labels.Add(textBlock); }
            }
            ApplyVisualState();
            return this;
        }

        internal bool Selected
        {
            get { return selected; }
            set
            {
                // Only a real change repaints; selection affects background, border and label
                // color but not padding.
                if (selected != value)
                {
                    selected = value;
                    ApplyVisualState();
                }
            }
        }

        internal bool Enabled
        {
            get { return enabled; }
            set
            {
                if (enabled != value)
                {
                    enabled = value;
                    // Disabling drops any press in progress, so a chip that is disabled and then
                    // re-enabled before the button is released does not fire on that release.
                    if (!value) { pressed = false; }
                    ApplyVisualState();
                }
            }
        }

        /// <summary>
        /// The checks run in priority order, so a disabled chip reports disabled whatever its other
        /// flags are, and a pressed chip reports pressed even while selected and hovered.
        /// ApplyVisualState compares against these same StringResources values.
        /// </summary>
        internal string State
        {
            get
            {
                if (!enabled) { return StringResources.BNG(); }
                if (pressed) { return StringResources.BNf(); }
                if (selected) { return StringResources.BNF(); }
                if (hovered) { return StringResources.BNe(); }
                return StringResources.Fd();
            }
        }

        private void BeginPress()
        {
            // A disabled chip ignores the press, so the following Release sees no press and skips
            // the action.
            if (!enabled) { return; }
            pressed = true;
            ApplyVisualState();
        }

        private void Release()
        {
            // The press flag is read before it is cleared, and the visuals are reset before the
            // action runs, so the action sees the chip already out of its pressed look. A release
            // without an earlier press on the chip, such as a button pressed elsewhere and
            // released over it, does nothing.
            bool wasPressed = pressed;
            pressed = false;
            ApplyVisualState();
            if (wasPressed && enabled) { Invoke(); }
        }

        private void Invoke()
        {
            // Any exception from the action is caught and dropped, so it does not leave the
            // mouse-up handler.
            try
            {
                invokeCount++;
                if (onClick != null) { onClick(); }
            }
            catch
            {
            }
        }

        private void ApplyVisualState()
        {
            // Background and border come from the State string, while the text color comes from
            // the flags directly. For a chip that is both pressed and selected, State is the
            // pressed value, so the background is PressedBackground and the border is HoverBorder,
            // yet the labels keep SelectedTextBrush.
            string state = State;
            Brush background = state == StringResources.BNf() ? style.PressedBackground
                : state == StringResources.BNF() ? style.SelectedBackground
                : state == StringResources.BNe() ? style.HoverBackground
                : style.BaseBackground;
            // Pressed shares the hover border, so pressing a hovered chip changes its background
            // and padding but not its border color.
            Brush border = state == StringResources.BNe() || state == StringResources.BNf() ? style.HoverBorder
                : state == StringResources.BNF() ? style.SelectedBorder
                : style.BaseBorder;
            Brush foreground = !enabled ? style.DisabledTextBrush : selected ? style.SelectedTextBrush : style.TextBrush;
            // Each property is assigned only when it differs, with brushes compared by reference,
            // which skips repeated writes on every mouse event.
            if (Frame.Background != background) { Frame.Background = background; }
            if (Frame.BorderBrush != border) { Frame.BorderBrush = border; }
            Thickness padding = state == StringResources.BNf() ? style.PressedPadding : style.Padding;
            if (!Frame.Padding.Equals(padding)) { Frame.Padding = padding; }
            // A disabled chip is dimmed to 60 percent opacity in addition to taking its disabled
            // text color.
            double opacity = enabled ? 1.0 : 0.6;
            if (Frame.Opacity != opacity) { Frame.Opacity = opacity; }
            foreach (TextBlock label in labels)
            {
                if (label.Foreground != foreground) { label.Foreground = foreground; }
            }
        }

        /// <summary>
        /// Runs the same press-then-release path as the mouse, so a disabled chip does not invoke
        /// and invokeCount stays unchanged.
        /// </summary>
        internal void SimulateClick()
        {
            BeginPress();
            Release();
        }

        /// <summary>
        /// With false this acts like OnMouseLeave and clears any press, cancelling the action; with
        /// true it sets hover without touching the press.
        /// </summary>
        internal void SetHoverState(bool hover)
        {
            hovered = hover;
            if (!hover) { pressed = false; }
            ApplyVisualState();
        }

        /// <summary>
        /// Sets the pressed look without releasing; the action runs only when a later Release
        /// arrives while the chip is still pressed and enabled.
        /// </summary>
        internal void Press()
        {
            if (enabled)
            {
                pressed = true;
                ApplyVisualState();
            }
        }

        private void OnMouseEnter(object sender, MouseEventArgs e)
        {
            hovered = true;
            ApplyVisualState();
        }

        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the chip cancels a press, so dragging off before releasing the button does
            // not click.
            hovered = false;
            pressed = false;
            ApplyVisualState();
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BeginPress();
        }

        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Release();
        }

        /// <summary>
        /// A plain set of brushes and paddings read by ApplyVisualState; BorderThickness keeps 1.0
        /// when an initializer omits it.
        /// </summary>
        internal sealed class ChipStyle
        {
            public Brush BaseBackground;
            public Brush HoverBackground;
            public Brush PressedBackground;
            public Brush SelectedBackground;
            public Brush BaseBorder;
            public Brush HoverBorder;
            public Brush SelectedBorder;
            public Brush TextBrush;
            public Brush SelectedTextBrush;
            public Brush DisabledTextBrush;
            public Thickness Padding;
            public Thickness PressedPadding;
            public double BorderThickness = 1.0;
        }
    }
}
