/*
 * Builds a scrollable WPF page that shows licence activation, licence status, a service card and
 * telemetry consent, and refills its two dynamic cards from reports supplied by LicenseManager and
 * LicenseService. SetVisible is the refresh entry point: it reads LicenseManager.BuildReport,
 * builds a state key, and lets licenseCache decide whether the licence card is rebuilt or only
 * updated. It then calls RefreshService, which does the same for the service card through
 * serviceCache. Every button, chip and link handler goes through owner.RunSafely. The telemetry
 * checkbox is shared by ToggleTelemetry, OnTelemetrySaved and RefreshService through
 * telemetryPending, so a consent save that is still running is not overwritten by an older cached
 * value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Analysis;
using App.Guard;
using App.Protection;
using Licensing;
using Licensing2;
using Resources;
using Runtime;
using Trading;
using LicenseManager = Licensing2.LicenseManager;

namespace AccountsView
{
    /// <summary>
    /// Exposes the finished control tree through Root as an IRootHost. The T_ members and the Set
    /// and Click methods let callers drive the view without the mouse.
    /// </summary>
    internal sealed class LicenseView : IRootHost
    {
        /// <summary>
        /// Supplies the message boxes, the Compact layout flag and RunSafely, which wraps every
        /// user action.
        /// </summary>
        private readonly ScSuiteWindowBase owner;
        private readonly StackPanel licensePanel = new StackPanel();
        /// <summary>
        /// The BeginSection state key decides whether licensePanel is cleared and rebuilt on a pass
        /// or keeps its existing elements.
        /// </summary>
        private readonly CachedElementFactory licenseCache = new CachedElementFactory();
        private readonly UIElement root;
        /// <summary>
        /// licenceBox and keyBox feed SubmitLogin. keyBox is cleared after each activation attempt
        /// and on every IsVisible call.
        /// </summary>
        private readonly TextBox licenceBox = new TextBox { Width = 200 };
        private readonly PasswordBox keyBox = new PasswordBox { Width = 240 };
        /// <summary>
        /// Shows an activation error in the negative brush, or the report comment in a brush chosen
        /// by DaysLeft.
        /// </summary>
        private readonly TextBlock statusText;
        /// <summary>
        /// Kept so SetVisible can collapse the activation card once the licence is both active and
        /// enabled.
        /// </summary>
        private readonly Border    activationCard;
        private readonly TextBlock copiedText;
        private readonly StackPanel servicePanel = new StackPanel();
        /// <summary>
        /// Works like licenseCache, but for servicePanel and with RefreshService's own state key.
        /// </summary>
        private readonly CachedElementFactory serviceCache = new CachedElementFactory();
        /// <summary>
        /// Assigned only when the licence card is rebuilt in the active-and-enabled state, so it
        /// can stay null. ClickRestoreChip checks for that.
        /// </summary>
        private SelectableChip restoreChip;
        private readonly CheckBox  telemetryCheck;
        /// <summary>
        /// True from ToggleTelemetry until the OnTelemetrySaved callback runs. While it is true,
        /// RefreshService does not copy the cached opt-out value into the checkbox.
        /// </summary>
        private bool telemetryPending;

        public LicenseView(ScSuiteWindowBase owner)
        {
            this.owner = owner;

            // The order of children sets the page order. The two cached panels sit above the
            // static activation, status and telemetry cards and start empty until SetVisible fills
            // them.
            var root = new StackPanel();
            root.Children.Add(licensePanel);
            root.Children.Add(servicePanel);

            // Activation.
            StackPanel actPanel; var act = UiFactory.CreateCard("Activation", out actPanel);
            var actBox = UiFactory.CreateHorizontalPanel();
            actBox.Children.Add(new TextBlock { Text = "Licence", Foreground = ScSuiteWindowBase.SecondaryTextBrush, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
            actBox.Children.Add(licenceBox);
            actBox.Children.Add(new TextBlock { Text = "Key", Foreground = ScSuiteWindowBase.SecondaryTextBrush, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
            actBox.Children.Add(keyBox);
            var act1 = new Button { Content = "Activate", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(10, 0, 0, 0), FontWeight = FontWeights.Bold };
            var act2 = new Button { Content = "Check", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(10, 0, 0, 0) };
            // Activate runs SubmitLogin and Check runs ConfirmReset, both through RunSafely.
            act1.Click += OnActivateClick;
            act2.Click += OnCheckClick;
            actBox.Children.Add(act1);
            actBox.Children.Add(act2);
            actPanel.Children.Add(actBox);
            statusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), FontWeight = FontWeights.SemiBold, Foreground = ScSuiteWindowBase.PrimaryTextBrush };
            actPanel.Children.Add(statusText);
            actPanel.Children.Add(new TextBlock { Foreground = ScSuiteWindowBase.SecondaryTextBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), FontSize = 11,
                Text = "Enter your licence and key, then click Activate. Each machine activates once; re-activating the same machine only consumes the 3-per-30-days quota." });
            root.Children.Add(act);
            activationCard = act;
            // The status panel is built once here and is not part of either cached section.
            root.Children.Add(DashboardPanelFactory.BuildStatusPanel(owner));

            // Telemetry & Privacy.
            StackPanel telPanel; var tel = UiFactory.CreateCard("Telemetry & Privacy", out telPanel);
            telPanel.Children.Add(new TextBlock { Text = "This is what keeps the suite safe for you and its operator: the settings below decide if and how much we hear from you", Foreground = ScSuiteWindowBase.PrimaryTextBrush, FontSize = 13, TextWrapping = TextWrapping.Wrap });
            var linkRow = UiFactory.CreateHorizontalPanel(); linkRow.Margin = new Thickness(0, 6, 0, 0);
            var linkText = new TextBlock { Text = "Read the full Privacy Policy online", Foreground = ScSuiteWindowBase.InfoBrush, FontSize = 16, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand, ToolTip = "https://vendor.example/privacy-policy/" };
            copiedText = new TextBlock { Foreground = ScSuiteWindowBase.PositiveBrush, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            // Clicking the privacy text copies a string to the clipboard instead of opening a
            // browser. copiedText reports the result.
            linkText.MouseLeftButtonUp += OnPrivacyLinkClick;
            linkRow.Children.Add(linkText);
            linkRow.Children.Add(copiedText);
            telPanel.Children.Add(linkRow);
            root.Children.Add(tel);

            StackPanel pulsePanel; var pulse = UiFactory.CreateCard("What we collect", out pulsePanel);
            // Starts checked. RefreshService later overwrites this from
            // TelemetryConsent.OptOutCached once that value is non-negative and no save is
            // pending.
            telemetryCheck = new CheckBox
            {
                Content = "Share anonymous product telemetry",
                IsChecked = true,
                Foreground = ScSuiteWindowBase.PrimaryTextBrush,
                Margin = new Thickness(0, 2, 0, 4),
            };
            telemetryCheck.Click += OnTelemetryClick;
            pulsePanel.Children.Add(telemetryCheck);
            pulsePanel.Children.Add(new TextBlock { Foreground = ScSuiteWindowBase.SecondaryTextBrush, TextWrapping = TextWrapping.Wrap, FontSize = 11,
                Text = "Ask anything by email: you can request & erase all info we have about you through the secure portal of License Server; e.g. product, version, edition, OS, NinjaTrader build, activation result" });
            var net = new TextBlock { Text = "Machine Status",
                Foreground = ScSuiteWindowBase.InfoBrush, FontSize = 11, Margin = new Thickness(0, 6, 0, 0), Cursor = Cursors.Hand, TextWrapping = TextWrapping.Wrap };
            // Opens a fixed link through LicenseService.OpenLink.
            net.MouseLeftButtonUp += OnMachineStatusClick;
            pulsePanel.Children.Add(net);
            root.Children.Add(pulse);

            // Loads the consent state that RefreshService later reads through OptOutCached. Until
            // a value is known, the checkbox keeps its default.
            TelemetryConsent.Load();
            this.root = ScSuiteWindowBase.WrapInScrollViewer(root);
        }

        public UIElement Root { get { return root; } }

        /// <summary>
        /// Despite the name, this clears the key box as a side effect and returns true on every
        /// call.
        /// </summary>
        public bool IsVisible()
        {
            keyBox.Password = StringResources.B();
            return true;
        }

        public void Refresh()
        {
        }

        internal void Acknowledge()
        {
        }

        /// <summary>
        /// Clipboard.SetText can throw when another process holds the clipboard. Any exception is
        /// swallowed, and copiedText then shows the string that was meant to be copied, so the user
        /// can still read it.
        /// </summary>
        internal void CopyToClipboard()
        {
            try
            {
                Clipboard.SetText(StringResources.CeD());
                copiedText.Text = StringResources.Ced();
            }
            catch
            {
                copiedText.Text = StringResources.CeD();
            }
        }

        /// <summary>
        /// Trims the licence text but passes the key unchanged. LicenseManager.Activate returns
        /// null on success or an error message on failure.
        /// </summary>
        internal void SubmitLogin()
        {
            var licence = (licenceBox.Text ?? StringResources.B()).Trim();
            var secret  = keyBox.Password ?? StringResources.B();
            var err     = LicenseManager.Activate(licence, secret);
            // Clears the key box before the result is checked, so it is emptied whether or not
            // activation succeeded.
            keyBox.Password = StringResources.B();
            secret = null;
            // On failure the licence text is kept so the user can correct it, and the error
            // replaces the status text.
            if (err != null) { statusText.Text = err; statusText.Foreground = ScSuiteWindowBase.NegativeBrush; return; }
            licenceBox.Text = StringResources.B();
            // Passing true clears both cached keys, so both cards are fully rebuilt for the new
            // licence state.
            SetVisible(true);
        }

        internal void ConfirmReset()
        {
            // Any answer other than Yes shows a message in the secondary brush and leaves the
            // licence untouched.
            if (owner.ShowMessage(StringResources.CeE(), MessageBoxButton.YesNo) != MessageBoxResult.Yes) { statusText.Text = StringResources.Cee(); statusText.Foreground = ScSuiteWindowBase.SecondaryTextBrush; return; }
            var dir = MarketDataCache.BaseDir;
            // After deactivation, SetVisible(true) rebuilds both cards, and the activation card
            // can reappear.
            LicenseManager.Deactivate();
            SetVisible(true);
        }

        /// <summary>
        /// Shows the first 8 characters of the machine id in upper case between a prefix and a
        /// suffix. For example, id a1b2c3d4e5 becomes A1B2C3D4. A null id, one shorter than 8
        /// characters, or a thrown exception all give the CeF fallback text.
        /// </summary>
        private static string DescribeMachine()
        {
            try
            {
                var machine = Licensing.MachineId.GetMachineId() ?? StringResources.B();
                return machine.Length >= 8 ? StringResources.Cef() + machine.Substring(0, 8).ToUpperInvariant() + StringResources.Bpi() : StringResources.CeF();
            }
            catch
            {
                return StringResources.CeF();
            }
        }

        /// <summary>
        /// Refreshes both cached cards. forceRestart clears the cached keys, so the cards are
        /// rebuilt even when their state key has not changed.
        /// </summary>
        public void SetVisible(bool forceRestart)
        {
            var licensing = LicenseManager.BuildReport();
            statusText.Text = licensing.Comment;
            // The text colour follows the report's DaysLeft level.
            statusText.Foreground = ScSuiteWindowBase.GetLevelBrush(licensing.DaysLeft);

            var act = licensing.Profile;
            var now = DateTime.UtcNow;
            // Subscription rows are used only when a profile exists and is active. Otherwise Valid
            // and Maintenance fall back to the lifetime or placeholder text.
            var isSubscription = act != null && act.IsActive;
            var daysLeft = LicenseReporter.DaysRemaining(act, now);
            // Only these values decide whether the card layout is rebuilt. Values outside the key,
            // such as the token, dates or day counts, are still passed to the Create calls on
            // every pass.
            var stateKey = StringResources.StringAt6205() + licensing.IsEnabled + StringResources.p() +
                           licensing.IsActive + StringResources.p() +
                           isSubscription + StringResources.p() +
                           licensing.Features.Count + StringResources.p() +
                           (owner.Compact ? StringResources.CCK() : StringResources.B()) + StringResources.p() +
                           (licensing.IsActive && licensing.Comment.Length > 0);
            if (forceRestart) licenseCache.ClearKey();
            // When the key differs from the previous pass, the old card is removed before
            // Rebuilding passes add a new one.
            if (licenseCache.BeginSection(stateKey)) licensePanel.Children.Clear();

            StackPanel body = null;
            // section and body are created only on a rebuild pass. On other passes they stay null
            // and no new card reaches licensePanel.
            var section = licenseCache.Rebuilding ? UiFactory.CreateCard(StringResources.CeG(), out body) : null;
            var fields = new List<UIElement>();
            // The third argument of CreateLabeledValue is a level that picks the value's colour.
            // Licence uses level 3 when the licence is not enabled.
            fields.Add(licenseCache.CreateLabeledValue("Licence", licensing.IsEnabled ? licensing.Token : StringResources.adF(), licensing.IsEnabled ? licensing.Seats : 3, LayoutMetrics.GetSpacing(owner.Compact) - 4));
            // The Phone field is shown as the machine id unless it is empty or equals the It()
            // placeholder.
            fields.Add(licenseCache.CreateLabeledValue("Machine ID", licensing.Phone.Length > 0 && licensing.Phone != StringResources.It() ? licensing.Phone : StringResources.It(), licensing.SeatsUsed, LayoutMetrics.GetPadding(owner.Compact) - 4));
            // For a subscription, Valid shows LastCheckedOn in the am() format with the invariant
            // culture. Its level becomes 3 when GetLicenseKind reports Expired.
            fields.Add(licenseCache.CreateLabeledValue("Valid", isSubscription ? act.LastCheckedOn.ToString(StringResources.am(), CultureInfo.InvariantCulture) : licensing.IsActive ? "Lifetime — fully activated" : StringResources.It(), isSubscription && LicenseReporter.GetLicenseKind(act) == VelneFenLib.ScLicenseKind.Expired ? 3 : 0, LayoutMetrics.GetPadding(owner.Compact) - 4));
            // Subscription levels follow the days left. For example, 2 days gives 3, 7 days gives
            // 2 and 20 days gives 1. A non-subscription active licence gives 1 and an inactive one
            // gives 5. A value of 1 takes the adg() suffix and any other number takes TI().
            fields.Add(licenseCache.CreateLabeledValue("Maintenance", isSubscription ? daysLeft.ToString(CultureInfo.InvariantCulture) + (daysLeft == 1 ? StringResources.adg() : StringResources.TI()) : licensing.IsActive ? "Active" : StringResources.It(), isSubscription ? (daysLeft <= 3 ? 3 : daysLeft <= 10 ? 2 : 1) : licensing.IsActive ? 1 : 5, LayoutMetrics.GetSpacing(owner.Compact) - 4));
            // Four columns normally, two in compact mode.
            if (licenseCache.Rebuilding) body.Children.Add(UiFactory.CreateWrapGrid(fields, owner.Compact ? 2 : 4));
            if (!licensing.IsEnabled) CachedElementFactory.AddChild(body, licenseCache.CreateTextBlock(StringResources.CeI(), 2, 13, true));

            Grid grid = null;
            // The grid exists only on rebuild passes. AddLabeledRow receives null otherwise and
            // works through licenseCache alone.
            if (licenseCache.Rebuilding) UiFactory.CreateTwoColumnGrid(out grid, 170);
            UiFactory.AddLabeledRow(grid, licenseCache, "Status", DescribeFeatures(licensing), licensing.IsActive ? 1 : 5);
            UiFactory.AddLabeledRow(grid, licenseCache, "This machine", DescribeMachine(), 0);
            UiFactory.AddLabeledRow(grid, licenseCache, "Activated on", licensing.Email, 0);
            // The suffix is unlimited for a trial, the same-name text for an expired licence, and
            // B() otherwise.
            UiFactory.AddLabeledRow(grid, licenseCache, "Activation limit", licensing.LicenseKey + (licensing.IsTrial ? "unlimited" : licensing.IsExpired ? "two machines with the same name" : StringResources.B()), 0);
            UiFactory.AddLabeledRow(grid, licenseCache, "Maintenance purchased", licensing.Website + "d", 0);
            // The row gets level 4 when Locale starts with the Cem() prefix, using an ordinal
            // comparison.
            UiFactory.AddLabeledRow(grid, licenseCache, "Maintenance until", licensing.Locale, licensing.Locale.StartsWith(StringResources.Cem(), StringComparison.Ordinal) ? 4 : 0);
            // Adds one row per connected device. Features.Count is part of the state key, so
            // adding or removing a device rebuilds the card.
            foreach (var device in licensing.Features) UiFactory.AddLabeledRow(grid, licenseCache, "Connected Device", device + " (required by the server, but not used on this computer)", 2);
            CachedElementFactory.AddChild(body, grid);

            // An active and enabled licence hides the activation card and adds the comment text
            // and the restore chip.
            var noticeStandalone = licensing.IsActive && licensing.IsEnabled;
            {
                activationCard.Visibility = noticeStandalone ? Visibility.Collapsed : Visibility.Visible;
                // The comment is coloured with the same DaysLeft level as statusText.
                if (noticeStandalone && licensing.Comment.Length > 0) CachedElementFactory.AddChild(body, licenseCache.CreateTextBlock(licensing.Comment, licensing.DaysLeft, 12, true));

                if (licenseCache.Rebuilding)
                {
                    if (noticeStandalone)
                    {
                        var standalonePage = new TextBlock { Text = "How to restore", FontSize = 10.5, TextWrapping = TextWrapping.NoWrap };
                        // The chip runs ConfirmReset through OnRestoreClick. It is replaced on
                        // every rebuild in this state.
                        restoreChip = new SelectableChip(standalonePage, SelectableChip.CompactStyle, OnRestoreClick, "Plugins, Secure Copier & Configure").AddLabels(new[] { standalonePage });
                        restoreChip.Frame.Margin = new Thickness(0, 8, 0, 0);
                        restoreChip.Frame.HorizontalAlignment = HorizontalAlignment.Left;
                        body.Children.Add(restoreChip.Frame);
                    }
                    // The card is added only after its body is complete.
                    licensePanel.Children.Add(section);
                }
                // The service card is refreshed on every SetVisible call, and forceRestart is
                // passed on to it.
                RefreshService(licensing, forceRestart);
            }
        }

        /// <summary>
        /// Click has already toggled the checkbox, so IsChecked is the new value. Only turning
        /// telemetry off asks for confirmation, and a refusal puts the check back.
        /// </summary>
        private void ToggleTelemetry()
        {
            var on = telemetryCheck.IsChecked == true;
            if (!on && owner.ShowMessage(StringResources.Ceo(), MessageBoxButton.YesNo) != MessageBoxResult.Yes) { telemetryCheck.IsChecked = true; return; }
            // Set before SetOptOut so a RefreshService pass in the meantime cannot reset the
            // checkbox. OnTelemetrySaved clears it again.
            telemetryPending = true;
            TelemetryConsent.SetOptOut(!on, OnTelemetrySaved);
            TraceLog.Write(StringResources.UT(), StringResources.aev(), StringResources.CeP(), on ? StringResources.CeQ() : StringResources.Cep());
        }

        /// <summary>
        /// Needs two Yes answers before LicenseService.ActivateAsync starts. The trace entry is
        /// written only after both are given.
        /// </summary>
        private void ConfirmActivation()
        {
            if (owner.ShowMessage(StringResources.Ceq(), MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            if (owner.ShowMessage(StringResources.CeR(), MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            TraceLog.Write(StringResources.UT(), StringResources.Xn(), StringResources.XO(), StringResources.Cer());
            LicenseService.ActivateAsync();
        }

        /// <summary>
        /// One confirmation, then a trace entry, then the purchase flow starts.
        /// </summary>
        private void ConfirmPurchase()
        {
            if (owner.ShowMessage(StringResources.CeS(), MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            TraceLog.Write(StringResources.UT(), StringResources.Xn(), StringResources.XO(), StringResources.Ces());
            LicenseService.StartPurchase();
        }

        /// <summary>
        /// Wraps op in owner.RunSafely, so chip actions get the same handling as the buttons. The
        /// right and top margins space chips that sit in one row.
        /// </summary>
        private SelectableChip CreateActionChip(string text, Action op, string tooltip)
        {
            var label = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap, Margin = new Thickness(6, 2, 6, 2) };
            var w = new SelectableChip(label, SelectableChip.DefaultStyle, delegate { owner.RunSafely(op); }, tooltip).AddLabels(new[] { label });
            w.Frame.Margin = new Thickness(0, 8, 8, 0);
            return w;
        }

        /// <summary>
        /// Syncs the telemetry checkbox, picks a layout string from the service state, and rebuilds
        /// or updates servicePanel through serviceCache.
        /// </summary>
        private void RefreshService(LicenseSettings licensing, bool forceRestart)
        {
            var untilOptOut = TelemetryConsent.OptOutCached;
            // OptOutCached 0 means telemetry on and any positive value means off. A negative value
            // counts as unknown and leaves the checkbox alone.
            if (!telemetryPending && untilOptOut >= 0)
            {
                var on = untilOptOut == 0;
                if (telemetryCheck.IsChecked != on) telemetryCheck.IsChecked = on;
            }

            // The service is queried only when the licence is enabled. Refresh runs before
            // GetCachedInfo so the cache can be renewed first, and hasOutcome stays false
            // otherwise.
            var standalone = licensing != null && licensing.IsEnabled;
            var hasOutcome = false;
            if (standalone) LicenseService.Refresh(forceRestart);
            var result = standalone ? LicenseService.GetCachedInfo(out hasOutcome) : null;

            string detail;
            int detailLevel;
            // The status detail is read on every pass, even when the licence is not enabled.
            LicenseService.GetStatus(out detail, out detailLevel);
            // Four cases in order: licence not enabled, no cached result, result not saved, or
            // otherwise result.Owner used directly as the layout string.
            var layout = !standalone
                ? StringResources.ajR()
                : result == null
                    ? StringResources.Cet()
                    : !result.IsSaved
                        ? StringResources.CeT()
                        : result.Owner;

            // Joined Warnings and the item count are part of the key, so a change in actions or
            // rows rebuilds the card.
            var stateKey = StringResources.CeU() + layout + StringResources.p() +
                           (result != null ? result.Items.Count : -1) + StringResources.p() +
                           (result != null ? string.Join(StringResources.BS(), result.Warnings.ToArray()) : StringResources.B()) + StringResources.p() +
                           (result != null && result.IsValid) + StringResources.p() +
                           (result != null && result.IsEnabled) + StringResources.p() +
                           (detail.Length > 0) + StringResources.p() +
                           (owner.Compact ? StringResources.CCK() : StringResources.B());
            if (forceRestart) serviceCache.ClearKey();
            if (serviceCache.BeginSection(stateKey)) servicePanel.Children.Clear();
            // For the Ceu() layout no card is shown. The panel has already been cleared if the key
            // changed.
            if (layout == StringResources.Ceu()) return;

            StackPanel body = null;
            // The card title depends on whether the licence is enabled at all.
            var panel = serviceCache.Rebuilding
                ? UiFactory.CreateCard(layout == StringResources.ajR()
                      ? StringResources.Cev()
                      : StringResources.CeV(), out body) : null;
            if (layout == StringResources.ajR())
            {
                CachedElementFactory.AddChild(body, serviceCache.CreateTextBlock(StringResources.CeW(), 0, 12.5, false));
                if (serviceCache.Rebuilding)
                {
                    var actions = UiFactory.CreateHorizontalPanel();
                    actions.Children.Add(CreateActionChip(StringResources.Cew(), OpenPrimaryLink, StringResources.CeX()).Frame);
                    actions.Children.Add(CreateActionChip(StringResources.Cex(), OpenSecondaryLink, StringResources.CeX()).Frame);
                    body.Children.Add(actions);
                }
            }
            else if (layout == StringResources.Cet())
            {
                // The text depends on whether GetCachedInfo reported an earlier outcome.
                CachedElementFactory.AddChild(body, serviceCache.CreateSubtleText(hasOutcome ? StringResources.Cey() : StringResources.CeY(), 11.5));
            }
            else if (layout == StringResources.CeT())
            {
                CachedElementFactory.AddChild(body, serviceCache.CreateSubtleText(StringResources.CeZ() + result.Title + StringResources.Cez(), 11.5));
            }
            else
            {
                // Summary is URL-escaped before being appended. The download chip's delegate
                // captures the finished link.
                var downloadLink = StringResources.CFA() + Uri.EscapeDataString(result.Summary);
                // The CFa() marker is matched case-sensitively and the CFB() marker
                // case-insensitively. Either match counts as restricted.
                var restricted = result.Label.IndexOf(StringResources.CFa(), StringComparison.Ordinal) >= 0 ||
                                 result.Label.IndexOf(StringResources.CFB(), StringComparison.OrdinalIgnoreCase) >= 0;
                // Layouts without an entry show the layout string itself as the state.
                var state = layout == StringResources.CFb() ? StringResources.CFE()
                    : layout == StringResources.alg() ? (result.IsEnabled ? StringResources.CFd() : StringResources.cI())
                    : layout == StringResources.CFC() ? StringResources.CFD()
                    : layout == StringResources.CFc() ? StringResources.aEW()
                    : layout == StringResources.abp() ? StringResources.adh()
                    : layout;
                // For example, alg() with IsEnabled gives 2 and without it gives 1. CFb() and
                // CFc() give 2, and every other layout gives 3.
                var level = layout == StringResources.CFb() ? 2
                    : layout == StringResources.alg() ? (result.IsEnabled ? 2 : 1)
                    : layout == StringResources.CFc() ? 2
                    : 3;
                var width = LayoutMetrics.GetPadding(owner.Compact) - 4;

                var platformTabs = new List<UIElement>();
                platformTabs.Add(serviceCache.CreateLabeledValue(StringResources.Uj(), state, level, width));
                if (layout == StringResources.CFb())
                {
                    // A negative Revision shows the Ba() placeholder. The level is 3 for any
                    // Revision up to 3, negatives included, and 2 above that. For example, 5 shows
                    // 5 with the TI() suffix at level 2.
                    platformTabs.Add(serviceCache.CreateLabeledValue(StringResources.CFe(), result.Revision >= 0 ? result.Revision.ToString(CultureInfo.InvariantCulture) + (result.Revision == 1 ? StringResources.adg() : StringResources.TI()) : StringResources.Ba(), result.Revision <= 3 ? 3 : 2, width));
                    platformTabs.Add(serviceCache.CreateLabeledValue(StringResources.CFF(), LicenseService.FormatDate(result.Group), 0, width));
                }
                else
                {
                    platformTabs.Add(serviceCache.CreateLabeledValue(StringResources.BWP(), result.Location.Length > 0 ? result.Location : StringResources.Ba(), 0, width - 2));
                    // An alg() layout that is not enabled counts as pending. It shows the Status
                    // date and the optional Code instead of the Notes date.
                    var pending = layout == StringResources.alg() && !result.IsEnabled;
                    platformTabs.Add(serviceCache.CreateLabeledValue(pending ? StringResources.CFg() : layout == StringResources.CFC() ? StringResources.CFG() : StringResources.CFf(),
                        pending ? LicenseService.FormatDate(result.Status) + (result.Code.Length > 0 ? StringResources.a() + result.Code : StringResources.B())
                            : layout == StringResources.CFC() ? LicenseService.FormatDate(result.Identifier) : LicenseService.FormatDate(result.Notes),
                        layout == StringResources.CFC() ? 3 : 0, width));
                }
                // Three columns here, against four on the licence card, and two in compact mode.
                if (serviceCache.Rebuilding) body.Children.Add(UiFactory.CreateWrapGrid(platformTabs, owner.Compact ? 2 : 3));

                if (result.IsValid)
                {
                    // The badge is only positioned on rebuild passes. On other passes it goes
                    // through AddChild like every other element.
                    var badge = serviceCache.CreateBadge(StringResources.CFH(), 1);
                    if (serviceCache.Rebuilding) { badge.HorizontalAlignment = HorizontalAlignment.Left; badge.Margin = new Thickness(0, 8, 0, 0); }
                    CachedElementFactory.AddChild(body, badge);
                }

                // The note text depends on the layout. Only the pending alg() case uses
                // restricted, to pick between CFL() and CFk().
                var snippetNote = layout == StringResources.CFb()
                    ? StringResources.CFM()
                    : layout == StringResources.alg() && !result.IsEnabled
                        ? StringResources.CFK() + (restricted ? StringResources.CFL() : StringResources.CFk()) + StringResources.CFl()
                        : layout == StringResources.alg() || layout == StringResources.CFc()
                            ? StringResources.CFJ() + LicenseService.FormatDate(result.Notes) + StringResources.CFj()
                            : layout == StringResources.CFC()
                                ? StringResources.CFI() + LicenseService.FormatDate(result.Identifier) + StringResources.CFi()
                                : StringResources.CFh();
                CachedElementFactory.AddChild(body, serviceCache.CreateTextBlock(snippetNote, 0, 12, false));
                // Each Warnings marker adds one chip. The row is attached only when at least one
                // chip was added.
                if (serviceCache.Rebuilding)
                {
                    var actions = UiFactory.CreateHorizontalPanel();
                    var acted = false;
                    if (result.Warnings.Contains(StringResources.CFm()))
                    {
                        // The same download action gets a different label for the CFC(), CFb() and
                        // other layouts.
                        actions.Children.Add(CreateActionChip(layout == StringResources.CFC() ? StringResources.CFO() : layout == StringResources.CFb() ? StringResources.CFn() : StringResources.CFN(), delegate { LicenseService.OpenLink(downloadLink); }, StringResources.CFo()).Frame);
                        acted = true;
                    }
                    if (result.Warnings.Contains(StringResources.CFP()))
                    {
                        actions.Children.Add(CreateActionChip(StringResources.CFp(), ConfirmPurchase, StringResources.CFQ()).Frame);
                        acted = true;
                    }
                    if (result.Warnings.Contains(StringResources.CFq()))
                    {
                        actions.Children.Add(CreateActionChip(StringResources.CFR(), ConfirmActivation, StringResources.CFr()).Frame);
                        acted = true;
                    }
                    if (acted) body.Children.Add(actions);
                }

                // Each item becomes one row: Key or its formatted Category, then Title, then Value
                // with a prefix or a fallback.
                if (result.Items.Count > 0)
                {
                    var heading = serviceCache.CreateSubtleText(StringResources.CFS(), 10.5);
                    if (serviceCache.Rebuilding) { heading.Margin = new Thickness(0, 12, 0, 2); heading.FontWeight = FontWeights.SemiBold; }
                    CachedElementFactory.AddChild(body, heading);
                    foreach (var item in result.Items)
                    {
                        // row is null on passes that don't rebuild. The text blocks are still
                        // requested from serviceCache, but only rebuild passes place them.
                        var row = serviceCache.Rebuilding ? UiFactory.CreateHorizontalPanel() : null;
                        if (row != null) row.Margin = new Thickness(0, 3, 0, 0);
                        var who  = serviceCache.CreateTextBlock(item.Key.Length > 0 ? item.Key : LicenseService.FormatDate(item.Category), 0, 12, true);
                        var what = serviceCache.CreateTextBlock(item.Title, 0, 12, false);
                        var when = serviceCache.CreateSubtleText(item.Value.Length > 0 ? StringResources.CFT() + item.Value : StringResources.CFs(), 11);
                        if (row != null)
                        {
                            // Fixed widths keep the three text columns lined up from row to row.
                            who.Width = 130; what.Width = 80; when.Width = 190;
                            who.VerticalAlignment = what.VerticalAlignment = when.VerticalAlignment = VerticalAlignment.Center;
                            row.Children.Add(who); row.Children.Add(what); row.Children.Add(when);
                            if (item.Description.Length > 0)
                            {
                                // Each row's delegate captures its own Description as the link
                                // target.
                                var target = item.Description;
                                var link = CreateActionChip(StringResources.CFt(), delegate { LicenseService.OpenLink(target); }, StringResources.CFU());
                                link.Frame.Margin = new Thickness(0);
                                row.Children.Add(link.Frame);
                            }
                            body.Children.Add(row);
                        }
                    }
                }
            }

            if (detail.Length > 0)
            {
                // The detail from GetStatus is coloured by detailLevel and appears in every layout
                // that reaches this point.
                var note = serviceCache.CreateTextBlock(detail, detailLevel, 12, true);
                if (serviceCache.Rebuilding) note.Margin = new Thickness(0, 8, 0, 0);
                CachedElementFactory.AddChild(body, note);
            }

            // The card is added last, after all of its content.
            if (serviceCache.Rebuilding) servicePanel.Children.Add(panel);
        }

        internal string DetailsText() { return serviceCache.ToText(); }

        /// <summary>
        /// Runs the same path as a user click, so setting false still asks for confirmation.
        /// </summary>
        internal void SetTelemetry(bool value) { telemetryCheck.IsChecked = value; owner.RunSafely(ToggleTelemetry); }

        internal bool T_TelemetryChecked { get { return telemetryCheck.IsChecked == true; } }
        internal bool T_EntryVisible { get { return activationCard.Visibility == Visibility.Visible; } }
        internal string T_Copied { get { return copiedText.Text; } }
        /// <summary>
        /// Does nothing until a standalone rebuild has created the chip.
        /// </summary>
        internal void ClickRestoreChip() { if (restoreChip != null) restoreChip.SimulateClick(); }

        /// <summary>
        /// Returns the It() placeholder unless the licence is active with a profile. Otherwise it
        /// sorts the features by the fixed order list and maps the known ones to display names.
        /// </summary>
        private static string DescribeFeatures(LicenseSettings licensing)
        {
            if (!licensing.IsActive || licensing.Profile == null) return StringResources.It();
            var tiers = new List<string>();
            var order = new List<string> { StringResources.xB(), StringResources.BRS(), StringResources.CFu(), StringResources.BRT(), StringResources.CFV(), StringResources.CFv(), StringResources.TE() };
            var features = new List<string>(licensing.Profile.Features);
            features.Sort(delegate(string left, string right)
            {
                var ri = order.IndexOf(left); var rj = order.IndexOf(right);
                // Features missing from the order list rank 99 and sort after all known ones,
                // ordinally among themselves. For example, X, order[2] and order[0] sort to
                // order[0], order[2], X.
                ri = ri < 0 ? 99 : ri; rj = rj < 0 ? 99 : rj;
                return ri == rj ? String.CompareOrdinal(left, right) : ri.CompareTo(rj);
            });
            foreach (var tier in features)
            {
                var name = tier == StringResources.xB() ? StringResources.CFx()
                    : tier == StringResources.BRS() ? StringResources.CFX()
                    : tier == StringResources.CFu() ? StringResources.NZ()
                    : tier == StringResources.BRT() ? StringResources.afH()
                    : tier == StringResources.CFV() ? StringResources.BEX()
                    : tier == StringResources.CFv() ? StringResources.CFw()
                    : tier == StringResources.TE() ? StringResources.CFW()
                    : tier;
                tiers.Add(StringResources.yi() + name);
            }
            return String.Join(StringResources.bHi(), tiers.ToArray());
        }

        internal string GetSummary() { return licenseCache.ToText() + ", " + statusText.Text + StringResources.CFY(); }

        /// <summary>
        /// A null argument becomes B(). The credentials then go through SubmitLogin, exactly like
        /// the Activate button.
        /// </summary>
        internal void SetCredentials(string licence, string key)
        {
            licenceBox.Text = licence ?? StringResources.B();
            keyBox.Password = key ?? StringResources.B();
            owner.RunSafely(SubmitLogin);
        }

        internal string T_Pending { get { return statusText.Text; } }
        internal string T_KeyBox { get { return keyBox.Password; } }

        /// <summary>
        /// Every handler routes through owner.RunSafely.
        /// </summary>
        private void OnActivateClick(object sender, RoutedEventArgs e) { owner.RunSafely(SubmitLogin); }
        private void OnCheckClick(object sender, RoutedEventArgs e) { owner.RunSafely(ConfirmReset); }
        private void OnPrivacyLinkClick(object sender, MouseButtonEventArgs e) { owner.RunSafely(CopyToClipboard); }
        private void OnTelemetryClick(object sender, RoutedEventArgs e) { owner.RunSafely(ToggleTelemetry); }
        private void OnMachineStatusClick(object sender, MouseButtonEventArgs e) { owner.RunSafely(OpenMachineStatus); }
        private static void OpenMachineStatus() { LicenseService.OpenLink(StringResources.CFy()); }
        /// <summary>
        /// The restore chip leads to the same confirmation and deactivation as the Check button.
        /// </summary>
        private void OnRestoreClick() { owner.RunSafely(ConfirmReset); }
        /// <summary>
        /// Clearing the flag lets the next RefreshService copy the saved opt-out state back into
        /// the checkbox.
        /// </summary>
        private void OnTelemetrySaved() { telemetryPending = false; }
        private static void OpenPrimaryLink() { LicenseService.OpenLink(StringResources.CFZ()); }
        private static void OpenSecondaryLink() { LicenseService.OpenLink(StringResources.CFz()); }
    }
}
