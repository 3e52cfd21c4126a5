/*
 * Builds and runs an update status panel. The constructor lays out three cards inside a scroll
 * viewer: versions and state with action buttons and a step progress area, notes for a newer
 * target release, and the release history. SetVisible reads the shared UpdateManager.Instance and
 * repaints the text, button captions, step colours and bar width. It rebuilds the notes and
 * history lists only when a signature of the release data changes. Button clicks go through
 * host.RunSafely into action methods that call UpdateManager and then force a repaint.
 * installWhenReady carries an install request between calls, so an accepted download is installed
 * when a later repaint sees the Ready phase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using App.Guard;
using Licensing;
using Resources;
using Runtime;
using Trading;

namespace AccountBridge
{
    internal sealed class UpdateStatusView : IRootHost
    {
        /// <summary>
        /// Fixed width of the progress track. The fill width is ContentWidth times the fraction and
        /// T_BarFraction divides by it again, so both must use this one constant. For example, 50%
        /// gives a width of 260.
        /// </summary>
        private const double ContentWidth = 520.0;

        /// <summary>
        /// Green style for the main button. PressedPadding moves the label down one unit (8/6
        /// instead of 7/7) but keeps the same total vertical padding, so the chip does not change
        /// height when pressed.
        /// </summary>
        internal static readonly SelectableChip.ChipStyle DefaultButtonStyle = new SelectableChip.ChipStyle { BaseBackground = ExpiryBanner.BackgroundGreen, HoverBackground = ExpiryBanner.BackgroundGreenHover, PressedBackground = ExpiryBanner.BackgroundGreenPressed, SelectedBackground = ExpiryBanner.BackgroundGreen, BaseBorder = ExpiryBanner.BorderGreen, HoverBorder = ExpiryBanner.BorderGreenHover, SelectedBorder = ExpiryBanner.BorderGreen, TextBrush = ExpiryBanner.ForegroundLight, SelectedTextBrush = ExpiryBanner.ForegroundLight, DisabledTextBrush = ScSuiteWindowBase.DisabledBrush, Padding = new Thickness(16, 7, 16, 7), PressedPadding = new Thickness(16, 8, 16, 6) };

        private readonly ScSuiteWindowBase host;
        private readonly UIElement root;
        private readonly TextBlock messageText;
        private readonly TextBlock waitReasonText;
        private readonly TextBlock resultText;
        private readonly TextBlock installedHeading;
        private readonly TextBlock progressText;
        private readonly TextBlock mainButtonText;
        private readonly TextBlock secondButtonText;
        private readonly Border progressFill;
        private readonly Grid progressTrack;
        private readonly StackPanel stepRow;
        private readonly SelectableChip mainButton;
        private readonly SelectableChip secondButton;
        private readonly SelectableChip checkButton;
        private readonly StackPanel progressPanel;
        /// <summary>
        /// Set from the result of TryStartDownload after the user confirms the report. It is
        /// cleared when an install starts, when a download is cancelled or the staged update is
        /// discarded, or when the phase falls back to Available or Error.
        /// </summary>
        private bool installWhenReady;

        private static TextBlock CreateValueText() { return new TextBlock { FontSize = 18.0, FontWeight = FontWeights.Bold, Foreground = ScSuiteWindowBase.PrimaryTextBrush }; }
        private static TextBlock CreateCaption(string label) { return new TextBlock { Text = label, FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = ScSuiteWindowBase.SecondaryTextBrush, Margin = new Thickness(0, 0, 0, 2) }; }
        /// <summary>
        /// Hands the label back through the out parameter so the caption can be changed later. The
        /// right margin of 10 spaces the buttons in the toolbar.
        /// </summary>
        private static SelectableChip CreateButton(string text, SelectableChip.ChipStyle style, Action onClick, out TextBlock label)
        { label = new TextBlock { Text = text, FontSize = 12.0, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.NoWrap }; var button = new SelectableChip(label, style, onClick, null).AddLabels(new[] { label }); button.Frame.Margin = new Thickness(0, 0, 10, 0); return button; }

        /// <summary>
        /// lastSeq starts at -1, so the first non-forced SetVisible paints unless Seq is also -1.
        /// lastSignature is compared in SetVisible to decide whether the notes and history lists
        /// are rebuilt.
        /// </summary>
        private long lastSeq = -1; private string lastSignature = StringResources.B(); private readonly TextBlock installedVersionText = CreateValueText(), latestVersionText = CreateValueText(), stateText = CreateValueText();
        private readonly List<TextBlock> stepLabels = new List<TextBlock>();
        private readonly StackPanel notesPanel = new StackPanel(), historyPanel = new StackPanel();

        public UpdateStatusView(ScSuiteWindowBase owner)
        {
            host = owner;
            var stack = new StackPanel();

            var gen = UiFactory.CreateCard(StringResources.CIG(), out StackPanel genStack, new UIElement[0]);
            var ver = new WrapPanel { Orientation = Orientation.Horizontal };
            // Each caption sits above its value in a small stack. The right margin of 36 separates
            // the columns, and the WrapPanel moves pairs to a new line when space runs out.
            foreach (var kv in new[] { new KeyValuePair<string, TextBlock>(StringResources.CIg(), installedVersionText), new KeyValuePair<string, TextBlock>(StringResources.CIH(), latestVersionText), new KeyValuePair<string, TextBlock>(StringResources.Uj(), stateText) })
            { var pair = new StackPanel { Margin = new Thickness(0, 0, 36, 8) }; pair.Children.Add(CreateCaption(kv.Key)); pair.Children.Add(kv.Value); ver.Children.Add(pair); }
            genStack.Children.Add(ver);
            var toolBar = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
            mainButton = CreateButton(StringResources.CIh(), DefaultButtonStyle, OnMainClicked, out mainButtonText);
            secondButton = CreateButton(StringResources.BDH(), SelectableChip.DefaultStyle, OnSecondClicked, out secondButtonText);
            checkButton = CreateButton(StringResources.CII(), SelectableChip.DefaultStyle, OnCheckClicked, out _);
            toolBar.Children.Add(mainButton.Frame); toolBar.Children.Add(secondButton.Frame); toolBar.Children.Add(checkButton.Frame); genStack.Children.Add(toolBar);

            // Starts collapsed. SetVisible shows it only while UpdateManager reports Step > 0.
            progressPanel = new StackPanel { Margin = new Thickness(0, 6, 0, 2), Visibility = Visibility.Collapsed };
            stepRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            // One label per entry in UpdateManager.entryNames, numbered from 1. Label index k
            // therefore stands for step k+1, a mapping that SetVisible uses when it colours labels
            // and reads entryNames[step - 1].
            for (int i = 0; i < UpdateManager.entryNames.Length; i++) { var label = new TextBlock { Text = (i + 1) + StringResources.uh() + UpdateManager.entryNames[i], FontSize = 11.0, FontWeight = FontWeights.SemiBold, Foreground = ScSuiteWindowBase.DisabledBrush, Margin = new Thickness(0, 0, 18, 0) }; stepLabels.Add(label); stepRow.Children.Add(label); }
            progressPanel.Children.Add(stepRow);
            // The track is left-aligned with a fixed width, so a fill width of ContentWidth *
            // fraction maps straight to the share of the bar covered.
            progressTrack = new Grid { Height = 8.0, Margin = new Thickness(0, 0, 0, 3), HorizontalAlignment = HorizontalAlignment.Left, Width = ContentWidth };
            progressTrack.Children.Add(new Border { Background = ScSuiteWindowBase.HeaderBrush, BorderBrush = ScSuiteWindowBase.CardEdgeBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4) });
            // The fill shares the grid cell with the track background and is drawn over it. Its
            // width starts at zero.
            progressFill = new Border { Background = ExpiryBanner.ForegroundGreen, CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
            progressTrack.Children.Add(progressFill);
            progressPanel.Children.Add(progressTrack);
            progressText = new TextBlock { Foreground = ScSuiteWindowBase.SecondaryTextBrush, FontSize = 11.0 }; progressPanel.Children.Add(progressText);
            genStack.Children.Add(progressPanel);
            messageText = new TextBlock { Foreground = ScSuiteWindowBase.PrimaryTextBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), FontSize = 12.5 }; genStack.Children.Add(messageText);
            // Stays collapsed unless the WaitingSafe phase supplies a wait reason.
            waitReasonText = new TextBlock { Foreground = ScSuiteWindowBase.WarningBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0), Visibility = Visibility.Collapsed }; genStack.Children.Add(waitReasonText);
            resultText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), FontWeight = FontWeights.SemiBold, Visibility = Visibility.Collapsed }; genStack.Children.Add(resultText);
            stack.Children.Add(gen);

            var notesCard = UiFactory.CreateCard(StringResources.CIi(), out StackPanel notesStack, new UIElement[0]);
            installedHeading = new TextBlock { Foreground = ScSuiteWindowBase.PrimaryTextBrush, FontWeight = FontWeights.Bold, FontSize = 13.0, Margin = new Thickness(0, 0, 0, 4), TextWrapping = TextWrapping.Wrap };
            notesStack.Children.Add(installedHeading); notesStack.Children.Add(notesPanel);
            stack.Children.Add(notesCard);

            var hist = UiFactory.CreateCard(StringResources.CIJ(), out StackPanel historyStack, new UIElement[0]); historyStack.Children.Add(historyPanel);
            stack.Children.Add(hist);

            root = ScSuiteWindowBase.WrapInScrollViewer(stack);
        }

        public UIElement Root { get { return root; } }
        public bool IsVisible() { return true; }
        public void Refresh() { }
        /// <summary>
        /// Starts a check without repainting. The display catches up on a later SetVisible call.
        /// </summary>
        internal void CheckForUpdates() { UpdateManager.Instance.BeginCheck(true); }

        private void ExecuteMainAction()
        {
            var up = UpdateManager.Instance;
            switch (up.Phase)
            {
                case VelneFenLib.ScUpdPhase.Available: case VelneFenLib.ScUpdPhase.Error:
                    // With no Target, the main click checks again. Otherwise the report is shown
                    // for confirmation; on Yes the flag records whether the download started, so
                    // the install follows automatically. On No the flag is left unchanged.
                    if (up.Target == null) up.BeginCheck(true);
                    else if (host.ShowMessage(up.BuildReport(), MessageBoxButton.YesNo) == MessageBoxResult.Yes) installWhenReady = up.TryStartDownload();
                    break;
                case VelneFenLib.ScUpdPhase.Ready: case VelneFenLib.ScUpdPhase.WaitingSafe:
                    // In Ready or WaitingSafe, the user is asked first only when the phase is
                    // Ready and no install was requested earlier. The flag is cleared before
                    // TryInstallStaged so that SetVisible does not start the install a second
                    // time.
                    if (installWhenReady || up.Phase != VelneFenLib.ScUpdPhase.Ready || host.ShowMessage(up.BuildReport(), MessageBoxButton.YesNo) == MessageBoxResult.Yes) { installWhenReady = false; up.TryInstallStaged(); } break;
                default: up.BeginCheck(true); break;
            }
            // Forces a repaint whatever the sequence number, so the result of the action shows at
            // once.
            SetVisible(true);
        }
        private void ExecuteSecondAction()
        {
            var up = UpdateManager.Instance;
            // Cancelling or discarding also drops the install request, so a later Ready does not
            // install automatically. In other phases this only repaints.
            if (up.Phase == VelneFenLib.ScUpdPhase.Downloading) { installWhenReady = false; up.CancelDownload(); }
            else if (up.Phase == VelneFenLib.ScUpdPhase.Ready || up.Phase == VelneFenLib.ScUpdPhase.WaitingSafe) { installWhenReady = false; up.DiscardStaged(); }
            SetVisible(true);
        }

        internal static string PhaseText(VelneFenLib.ScUpdPhase p)
        {
            // UpToDate and Success share one caption. Any phase not listed falls back to the
            // default text.
            switch (p) { case VelneFenLib.ScUpdPhase.Checking: return StringResources.CIj(); case VelneFenLib.ScUpdPhase.UpToDate: return StringResources.CIK(); case VelneFenLib.ScUpdPhase.Available: return StringResources.BTN(); case VelneFenLib.ScUpdPhase.LocalNewer: return StringResources.CIk(); case VelneFenLib.ScUpdPhase.Offline: return StringResources.adG(); case VelneFenLib.ScUpdPhase.Downloading: return StringResources.CIL(); case VelneFenLib.ScUpdPhase.Verifying: return StringResources.CIl(); case VelneFenLib.ScUpdPhase.Ready: return StringResources.BTo(); case VelneFenLib.ScUpdPhase.WaitingSafe: return StringResources.BTn(); case VelneFenLib.ScUpdPhase.Installing: return StringResources.CIM(); case VelneFenLib.ScUpdPhase.Error: return StringResources.Bsg(); case VelneFenLib.ScUpdPhase.DevInstall: return StringResources.CIm(); case VelneFenLib.ScUpdPhase.Success: return StringResources.CIK(); default: return StringResources.It(); } }
        /// <summary>
        /// Assigns Visibility only when it actually changes.
        /// </summary>
        private static void SetShown(UIElement u, bool visible) { var v = visible ? Visibility.Visible : Visibility.Collapsed; if (u.Visibility != v) u.Visibility = v; }

        public void SetVisible(bool wakeUp)
        {
            var up = UpdateManager.Instance; long seq = up.Seq;
            // A non-forced call does nothing when Seq has not moved. For example, with lastSeq 7
            // and Seq 7 it returns; with Seq 8 it repaints and stores 8.
            if (!wakeUp && seq == lastSeq) return; lastSeq = seq;

            VelneFenLib.ScUpdPhase phase = up.Phase; ReleaseEntry info = up.Info;
            // When UpdateManager has no Target, the note of the fetched release info stands in for
            // it.
            ChangeNote target = up.Target ?? (info != null ? info.Note : null);
            installedVersionText.Text = VersionParser.NormalizeVersion(up.installedVersion);
            // Three cases: the normalized note version when info has a note, one fallback text
            // when info exists without a note, and another when there is no info at all.
            latestVersionText.Text = info != null && info.Note != null ? VersionParser.NormalizeVersion(info.Note.Version) : info != null ? StringResources.kp() : StringResources.It();
            stateText.Text = PhaseText(phase);
            // Green for Available, Ready and Success; negative for Error; warning for WaitingSafe;
            // primary for UpToDate; secondary for every other phase.
            stateText.Foreground = phase == VelneFenLib.ScUpdPhase.Available || phase == VelneFenLib.ScUpdPhase.Ready || phase == VelneFenLib.ScUpdPhase.Success ? ExpiryBanner.ForegroundGreen
                : phase == VelneFenLib.ScUpdPhase.Error ? ScSuiteWindowBase.NegativeBrush : phase == VelneFenLib.ScUpdPhase.WaitingSafe ? ScSuiteWindowBase.WarningBrush : phase == VelneFenLib.ScUpdPhase.UpToDate ? ScSuiteWindowBase.PrimaryTextBrush : ScSuiteWindowBase.SecondaryTextBrush;
            int pct = up.Percent;
            string msg = up.Message;
            // During step 2 of a download, the message is replaced by a resource text plus the
            // percentage. A negative percent adds no number.
            if (phase == VelneFenLib.ScUpdPhase.Downloading && up.Step == 2) msg = StringResources.CIN() + (pct >= 0 ? pct + StringResources.aWJ() : StringResources.B());
            if (phase == VelneFenLib.ScUpdPhase.WaitingSafe) msg = StringResources.CIn();
            messageText.Text = msg;
            // The wait reason is read only in WaitingSafe. The reason line is shown only when why
            // has a length above zero.
            string why = phase == VelneFenLib.ScUpdPhase.WaitingSafe ? up.WaitReason : StringResources.B();
            waitReasonText.Text = why.Length > 0 ? StringResources.CIO() + why + StringResources.F() : StringResources.B();
            SetShown(waitReasonText, why.Length > 0);
            string result = up.LastResult;
            resultText.Text = result; SetShown(resultText, result.Length > 0);
            // Results that start with a particular resource prefix are coloured as negative; all
            // others are green.
            resultText.Foreground = result.StartsWith(StringResources.CIo()) ? ScSuiteWindowBase.NegativeBrush : ExpiryBanner.ForegroundGreen;
            bool autoUpdatable = up.AutoUpdatable;
            string mainText = null, secondText = null;
            // A null caption hides its button. Available shows the main button only when
            // auto-updatable. Error offers the main action only with a Target and auto-update.
            // Downloading shows only the second button. Phases not listed hide both.
            switch (phase)
            {
                case VelneFenLib.ScUpdPhase.Available: mainText = autoUpdatable ? StringResources.CIh() : null; break;
                case VelneFenLib.ScUpdPhase.Error: mainText = up.Target != null && autoUpdatable != false ? StringResources.CIP() : null; break;
                case VelneFenLib.ScUpdPhase.Downloading: secondText = StringResources.BDH(); break;
                case VelneFenLib.ScUpdPhase.Ready: mainText = StringResources.CIp(); secondText = StringResources.Ban(); break;
                case VelneFenLib.ScUpdPhase.WaitingSafe: mainText = StringResources.CIQ(); secondText = StringResources.Ban(); break;
            }
            SetShown(mainButton.Frame, mainText != null);
            // The caption is written only when it differs, so repeated repaints leave the label
            // untouched.
            if (mainText != null && mainButtonText.Text != mainText) mainButtonText.Text = mainText;
            SetShown(secondButton.Frame, secondText != null);
            if (secondText != null && secondButtonText.Text != secondText) secondButtonText.Text = secondText;
            // The check button is hidden while a download, verification, staged update or install
            // is in progress.
            bool act = phase == VelneFenLib.ScUpdPhase.Downloading || phase == VelneFenLib.ScUpdPhase.Verifying || phase == VelneFenLib.ScUpdPhase.Ready
                || phase == VelneFenLib.ScUpdPhase.WaitingSafe || phase == VelneFenLib.ScUpdPhase.Installing;
            SetShown(checkButton.Frame, !act);
            // Check is disabled only while a check runs. The main button is disabled whenever
            // UpdateManager reports Busy, even when it is visible.
            checkButton.Enabled = phase != VelneFenLib.ScUpdPhase.Checking; mainButton.Enabled = !up.Busy;
            int step = up.Step; SetShown(progressPanel, step > 0);
            if (step > 0)
            {
                // Steps before the current one are green, the current one is light and later ones
                // are disabled. With step 2, label 0 is green, label 1 is light and the rest are
                // grey.
                for (int k = 0; k < stepLabels.Count; k++) { var c = k + 1 < step ? ExpiryBanner.ForegroundGreen : k + 1 == step ? ExpiryBanner.ForegroundLight : ScSuiteWindowBase.DisabledBrush; if (stepLabels[k].Foreground != c) stepLabels[k].Foreground = c; }
                // Step 1 shows an empty bar and steps beyond 2 a full one. Step 2 clamps the
                // percent to 0–100, treating negative as 0. For example, 37 gives 0.37, a fill
                // width of 192.4.
                double frac = step == 2 ? Math.Max(0, Math.Min(100, pct < 0 ? 0 : pct)) / 100.0 : step == 1 ? 0 : 1; progressFill.Width = ContentWidth * frac;
                progressText.Text = UpdateManager.entryNames[step - 1] + (step == 2 && pct >= 0 ? StringResources.a() + pct + StringResources.aWJ() : StringResources.B());
            }
            // A deferred install runs here on whichever SetVisible call first sees Ready while not
            // Busy. The flag is cleared first so the install is requested only once.
            if (installWhenReady && phase == VelneFenLib.ScUpdPhase.Ready && !up.Busy) { installWhenReady = false; up.TryInstallStaged(); }
            // Falling back to Available or Error, such as after a failed download, drops the
            // request. A later download then asks for confirmation again.
            if (installWhenReady && (phase == VelneFenLib.ScUpdPhase.Available || phase == VelneFenLib.ScUpdPhase.Error)) installWhenReady = false;
            var entries = info != null ? info.Notes : new List<ChangeNote>();
            // The signature joins the target version, the installed version, whether info exists,
            // and each note's version and item count. An edit to an item's text that keeps the
            // count the same does not change it.
            string signature = (target != null ? target.Version : StringResources.B()) + StringResources.p() + up.installedVersion + StringResources.p() + (info != null) + StringResources.p() + string.Join(StringResources.BS(), entries.Select(NoteSignature).ToArray());
            // Only the list rebuild below is skipped here. Everything above has already been
            // repainted.
            if (signature == lastSignature && !wakeUp) return; lastSignature = signature;
            notesPanel.Children.Clear(); historyPanel.Children.Clear();
            // Target notes are shown only when the target is strictly newer than the installed
            // version (CompareVersions > 0). Otherwise the heading shows an alternative text and
            // no items.
            var installed = target != null && VersionParser.CompareVersions(target.Version, up.installedVersion) > 0 ? target : null;
            installedHeading.Text = installed != null ? StringResources.CIR() + VersionParser.NormalizeVersion(installed.Version) + (installed.Heading.Length > 0 ? StringResources.a() + installed.Heading : StringResources.B()) : StringResources.CIq();
            if (installed != null) foreach (var note2 in installed.Items) notesPanel.Children.Add(new TextBlock { Text = StringResources.CIr() + note2, Foreground = ScSuiteWindowBase.PrimaryTextBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6, 1, 0, 1) });
            // An empty history gets one text when no release info was fetched and another when the
            // info has no notes.
            if (entries.Count == 0) historyPanel.Children.Add(new TextBlock { Text = info == null ? StringResources.CIs() : StringResources.CIS(), Foreground = ScSuiteWindowBase.SecondaryTextBrush });
            foreach (var release2 in entries)
            {
                // The entry matching the installed version is drawn green with an extra suffix.
                bool cur = VersionParser.CompareVersions(release2.Version, up.installedVersion) == 0;
                // The Tag marks version header rows so that T_History can pick them out from
                // heading and item rows.
                historyPanel.Children.Add(new TextBlock { Tag = StringResources.CIT(), Text = VersionParser.NormalizeVersion(release2.Version) + (release2.DateText.Length > 0 ? StringResources.a() + release2.DateText : StringResources.B()) + (cur ? StringResources.CIt() : StringResources.B()), Foreground = cur ? ExpiryBanner.ForegroundGreen : ScSuiteWindowBase.PrimaryTextBrush, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 2) });
                if (release2.Heading.Length > 0) historyPanel.Children.Add(new TextBlock { Text = release2.Heading, Foreground = ScSuiteWindowBase.PrimaryTextBrush, Margin = new Thickness(6, 0, 0, 1), TextWrapping = TextWrapping.Wrap });
                foreach (var note in release2.Items) historyPanel.Children.Add(new TextBlock { Text = StringResources.CIr() + note, Foreground = ScSuiteWindowBase.SecondaryTextBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6, 0, 0, 0) });
            }
        }

        /// <summary>
        /// The T_ accessors read back what is on screen. Hidden buttons and lines report a fallback
        /// resource text instead of stale content.
        /// </summary>
        internal string T_Main { get { return mainButton.Frame.Visibility == Visibility.Visible ? mainButtonText.Text : StringResources.B(); } }
        internal string T_Second { get { return secondButton.Frame.Visibility == Visibility.Visible ? secondButtonText.Text : StringResources.B(); } }
        internal bool T_CheckVisible { get { return checkButton.Frame.Visibility == Visibility.Visible; } }
        internal string T_State { get { return stateText.Text; } }
        internal string T_Last { get { return latestVersionText.Text; } }
        internal string T_Msg { get { return messageText.Text; } }
        internal string T_Why { get { return waitReasonText.Visibility == Visibility.Visible ? waitReasonText.Text : StringResources.B(); } }
        internal string T_Result { get { return resultText.Visibility == Visibility.Visible ? resultText.Text : StringResources.B(); } }
        internal bool T_Progress { get { return progressPanel.Visibility == Visibility.Visible; } }
        internal string T_ProgressText { get { return progressText.Text; } }
        /// <summary>
        /// Reverses the width calculation in SetVisible. For example, a width of 192.4 reads back
        /// as 0.37.
        /// </summary>
        internal double T_BarFraction { get { return progressFill.Width / ContentWidth; } }
        internal List<string> T_History { get { return historyPanel.Children.OfType<TextBlock>().Where(IsHistoryRow).Select(GetHistoryText).ToList(); } }
        internal List<string> T_Notes { get { return notesPanel.Children.OfType<TextBlock>().Select(GetNoteText).ToList(); } }
        internal void InvokeMain() { mainButton.SimulateClick(); }
        internal void InvokeSecond() { secondButton.SimulateClick(); }
        internal void InvokeCheck() { checkButton.SimulateClick(); }
        /// <summary>
        /// Each click goes through host.RunSafely, which receives the action method, instead of
        /// calling it directly.
        /// </summary>
        private void OnMainClicked() { host.RunSafely(new Action(ExecuteMainAction)); }
        private void OnSecondClicked() { host.RunSafely(new Action(ExecuteSecondAction)); }
        private void OnCheckClicked() { host.RunSafely(new Action(RunCheck)); }
        /// <summary>
        /// Starts a check and then forces a repaint, so the Checking state shows at once.
        /// </summary>
        private void RunCheck() { UpdateManager.Instance.BeginCheck(true); SetVisible(true); }
        /// <summary>
        /// Combines a release's version with its item count. These are the pieces that feed the
        /// list signature in SetVisible.
        /// </summary>
        private static string NoteSignature(ChangeNote rel) { return rel.Version + StringResources.LA() + rel.Items.Count; }
        /// <summary>
        /// object.Equals compares the tag with the resource string by value, not by reference.
        /// </summary>
        private static bool IsHistoryRow(TextBlock tb) { return object.Equals(tb.Tag, StringResources.CIT()); }
        private static string GetHistoryText(TextBlock tb) { return tb.Text; }
        private static string GetNoteText(TextBlock tb) { return tb.Text; }
    }
}
