/*
 * Builds a scrollable WPF tab for editing per-account drawdown and target rules, with a live
 * readout for the picked account and a text summary of every account whose rule is active. Picking
 * an account loads its saved DrawdownRule into five amount boxes, a mode combo and a check box.
 * The save button validates all five amounts, asks for confirmation and writes the rule through
 * SettingsFile; the second button, after confirmation, stores null for the account. Both actions
 * end in SetVisible, which re-syncs the account list, the badge, the readout and the throttled
 * summary. The fields lastKnownAccount and lastTableRefresh decide when the form is reloaded and
 * when the summary is rebuilt.
 */
namespace AccountBridge
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using Analysis;
    using App.Guard;
    using App.Protection;
    using App.Trading.Zones;
    using Indicators;
    using Resources;
    using Runtime;
    using Trading;

    // -----------------------------------------------------------------------------
    // The account limits tab: a Root UIElement with per-account limits, a live
    // readout for the picked account and a summary of every account with limits.
    // -----------------------------------------------------------------------------
    internal sealed class AccountRiskPanel : IRootHost
    {
        // -- the host + root -------------------------------------------
        private readonly ScSuiteWindowBase myHost;
        /// <summary>
        /// The scroll-wrapped stack built by the constructor and handed out through Root.
        /// </summary>
        private readonly UIElement myRoot;
        /// <summary>
        /// Status line under the buttons, coloured by ShowStatus; PopulateFields also resets its
        /// text whenever it loads an account.
        /// </summary>
        private readonly TextBlock myMessage;
        /// <summary>
        /// Summary of every account with an active rule, rebuilt by SetVisible when forced or after
        /// more than five seconds.
        /// </summary>
        private readonly TextBlock eachAccount;

        // -- number box factory (shared) --
        private static System.Windows.Controls.TextBox CreateAmountBox()
        {
            // Every amount box gets the same size limits and margins so the form's value column
            // lines up; the boxes start empty until PopulateFields fills them.
            return new System.Windows.Controls.TextBox
            {
                MinWidth = 110,
                MaxWidth = 160,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 2, 0, 2),
                Padding = new Thickness(4, 1, 4, 1),
            };
        }

        // -- controls --------------------------------
        private readonly System.Windows.Controls.ComboBox cbAccount = new System.Windows.Controls.ComboBox
            { MinWidth = 220, Margin = new Thickness(8, 0, 12, 0) };
        /// <summary>
        /// The boxes map to rule fields by position: this one to AccountDrawdown, then
        /// DrawdownLimit, DayTarget, EvaluationTarget and TrailingFloor, the same order
        /// PopulateFields writes and SaveSettings reads.
        /// </summary>
        private readonly System.Windows.Controls.TextBox tDailyDollar = CreateAmountBox();
        private readonly System.Windows.Controls.TextBox tTrailingDollar = CreateAmountBox();
        private readonly System.Windows.Controls.TextBox tTrailingPct = CreateAmountBox();
        private readonly System.Windows.Controls.TextBox tDailyLock = CreateAmountBox();
        private readonly System.Windows.Controls.TextBox tDailyLimit = CreateAmountBox();
        /// <summary>
        /// The selected index is cast straight to and from the drawdown mode enum, so the three
        /// items added in the constructor line up with enum values 0, 1 and 2.
        /// </summary>
        private readonly System.Windows.Controls.ComboBox cbDrawdown = new System.Windows.Controls.ComboBox { MinWidth = 220 };
        /// <summary>
        /// Mirrors DrawdownRule.Enabled: PopulateFields sets it from the rule and SaveSettings
        /// reads it back.
        /// </summary>
        private readonly CheckBox cApproximateOnly = new CheckBox { Foreground = ScSuiteWindowBase.PrimaryTextBrush };
        private readonly StatusPanel myReadout = new StatusPanel();

        // -- live section --
        private readonly Border liveAccountBadge;
        private readonly TextBlock liveAccountBadgeText;
        private string lastKnownAccount; // which account's dial-in the fields currently show

        // -- misc state --
        private string memberAccount = StringResources.B();
        /// <summary>
        /// Starting at MinValue makes the first SetVisible call rebuild the summary, because the
        /// elapsed time is far above five seconds.
        /// </summary>
        private DateTime lastTableRefresh = DateTime.MinValue;
        /// <summary>
        /// Stacks three cards top to bottom: the account picker with badge and readout, the rule
        /// form with its buttons and status line, and the summary. It then hooks the picker so a
        /// new selection loads that account's rule.
        /// </summary>
        public AccountRiskPanel(ScSuiteWindowBase host)
        {
            // ---- top: the dial-in panel ----
            this.myHost = host;
            StackPanel stack = new StackPanel();

            Border dialIn = UiFactory.CreateNotedCard(StringResources.BGD(), StringResources.CjX(), out StackPanel dialInInner, new UIElement[0]);
            var accountRow = UiFactory.CreateHorizontalPanel();
            // The badge starts blank; SetVisible sets its text and level through UpdateBadge.
            this.liveAccountBadge = UiHelpers.CreateBadge(out this.liveAccountBadgeText);
            accountRow.Children.Add(this.liveAccountBadge);
            accountRow.Children.Add(new TextBlock
            {
                Text = StringResources.tC(),
                Foreground = ScSuiteWindowBase.SecondaryTextBrush,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
            });
            accountRow.Children.Add(this.cbAccount);
            dialInInner.Children.Add(accountRow);
            dialInInner.Children.Add(this.myReadout.Container);
            stack.Children.Add(dialIn);

            Border dialIns = UiFactory.CreateNotedCard(StringResources.Cjx(), StringResources.CjY(), out StackPanel dialInsInner, new UIElement[0]);
            foreach (var item in new[]
            {
                StringResources.Cjy(), StringResources.CjZ(), StringResources.Cjz()
            })
            {
                // Item order fixes which mode each index means, since the index is cast to the
                // mode enum.
                this.cbDrawdown.Items.Add(item);
            }
            var form = new System.Windows.Controls.Grid();
            form.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1.3, System.Windows.GridUnitType.Star) });
            form.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1.0, System.Windows.GridUnitType.Star) });

            // Appends one auto-height grid row per call, with the label in column 0 and the
            // control in column 1. The detail text is passed to the label and also becomes the
            // control's tooltip.
            System.Action<string, System.Windows.FrameworkElement, string> dialRow = (label, control, dialDetail) =>
            {
                int r = form.RowDefinitions.Count;
                form.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
                TextBlock lab = SettingsForm.CreateLabel(label, dialDetail);
                control.ToolTip = dialDetail;
                System.Windows.Controls.Grid.SetRow(lab, r);
                System.Windows.Controls.Grid.SetRow(control, r);
                System.Windows.Controls.Grid.SetColumn(control, 1);
                form.Children.Add(lab);
                form.Children.Add(control);
            };

            // The call order here is the row order on screen.
            dialRow(StringResources.CKA(), this.tDailyDollar, StringResources.CKa());
            dialRow(StringResources.CKB(), this.cbDrawdown, StringResources.CKb());
            dialRow(StringResources.CKC(), this.tTrailingDollar, StringResources.CKc());
            dialRow(StringResources.CKD(), this.tTrailingPct, StringResources.CKd());
            dialRow(StringResources.CKE(), this.tDailyLock, StringResources.CKe());
            dialRow(StringResources.CKF(), this.tDailyLimit, StringResources.CKf());
            dialRow(StringResources.CKG(), this.cApproximateOnly, StringResources.CKg());

            dialInsInner.Children.Add(form);
            var buttons = UiFactory.CreateHorizontalPanel();
            // Both handlers are wrapped in the host's RunSafely, the same wrapper the picker's
            // selection handler uses.
            foreach (var btn in new[] {
                UiHelpers.CreateButton(StringResources.CKH(), delegate { this.myHost.RunSafely(this.SaveSettings); }, StringResources.CKh(), true),
                UiHelpers.CreateButton(StringResources.CKI(), delegate { this.myHost.RunSafely(this.SendToEngine); }, StringResources.CKi(), false)
            })
            {
                buttons.Children.Add(btn);
            }
            dialInsInner.Children.Add(buttons);
            this.myMessage = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0) };
            dialInsInner.Children.Add(this.myMessage);
            stack.Children.Add(dialIns);

            Border myTab = UiFactory.CreateCard(StringResources.CKJ(), out StackPanel myTabInner, new UIElement[0]);
            this.eachAccount = new TextBlock { Foreground = ScSuiteWindowBase.PrimaryTextBrush, TextWrapping = TextWrapping.Wrap };
            myTabInner.Children.Add(this.eachAccount);
            stack.Children.Add(myTab);

            // Passing false means a selection that lands on the account already shown does not
            // reload it, so unsaved edits stay; SendToEngine and SetVisible force reloads where
            // needed.
            this.cbAccount.SelectionChanged += (s, args) => this.myHost.RunSafely(delegate { this.PopulateFields(false); });
            this.myRoot = ScSuiteWindowBase.WrapInScrollViewer(stack);
        }
        public UIElement Root
        {
            get { return this.myRoot; }
        }
        public bool IsVisible()
        {
            return true;
        }
        public void Refresh()
        {
        }
        // The account currently picked in the dial-in panel, or null if none is picked.
        private string Acct
        {
            get { return this.cbAccount.SelectedItem as string; }
        }
        // Format a cap number for a text box.
        private static string FormatAmount(double v)
        {
            // Formats with the same invariant culture TryReadAmount parses with, so a value
            // written into a box reads back under the same separators.
            return v.ToString(StringResources.Eo(), cult);
        }
        /// <summary>
        /// Sets SettingsFile.RootDirectory only when it is still null or empty, then points
        /// FundedSourceCache at a path built from the NinjaTrader user data directory. Any
        /// exception from that second step is ignored. Loads and saves in this class call it first.
        /// </summary>
        private static void EnsureStorage()
        {
            if (string.IsNullOrEmpty(SettingsFile.RootDirectory))
            {
                SettingsFile.RootDirectory = UiHelpers.GetSettingsPath();
            }
            try
            {
                FundedSourceCache.SetStoreRoot(FundedSourceCache.BuildFilePath(global::NinjaTrader.Core.Globals.UserDataDir));
            }
            catch
            {
            }
        }
        /// <summary>
        /// Loads the picked account's saved rule into the form. Without force it returns when the
        /// account equals lastKnownAccount: picking A, then B, then A reloads each time, but a
        /// later unforced call while A is shown does nothing. With no saved rule the form shows
        /// AccountDrawdown 0, trailing mode and the check box ticked.
        /// </summary>
        private void PopulateFields(bool force)
        {
            string account = this.Acct;
            if (account == null)
            {
                return;
            }
            if (!force && account == this.lastKnownAccount)
            {
                return;
            }
            // Recorded before loading, so a later unforced call for this account is skipped even
            // if the load below throws.
            this.lastKnownAccount = account;
            EnsureStorage();
            DrawdownRule settings = SettingsFile.LoadSettings(account) ?? new DrawdownRule { AccountDrawdown = 0.0, Mode = VelneFenLib.ScDrawdownMode.Trailing, Enabled = true };
            this.tDailyDollar.Text = FormatAmount(settings.AccountDrawdown);
            this.tTrailingDollar.Text = FormatAmount(settings.DrawdownLimit);
            this.tTrailingPct.Text = FormatAmount(settings.DayTarget);
            this.tDailyLock.Text = FormatAmount(settings.EvaluationTarget);
            this.tDailyLimit.Text = FormatAmount(settings.TrailingFloor);
            // The stored mode value becomes the combo index directly.
            this.cbDrawdown.SelectedIndex = (int)settings.Mode;
            this.cApproximateOnly.IsChecked = settings.Enabled;
            // Clears any status left over from the previously shown account.
            this.myMessage.Text = StringResources.B();
        }
        /// <summary>
        /// Treats null Text like empty, trims it, applies two substitutions, and uses a fixed
        /// replacement text when nothing is left, then parses with the invariant culture. Only
        /// finite values of zero or more pass: "-5" fails the sign test, and "NaN" parses but fails
        /// v &gt;= 0.0 because any comparison with NaN is false.
        /// </summary>
        private static bool TryReadAmount(System.Windows.Controls.TextBox g, out double v)
        {
            string text = (g.Text ?? StringResources.B()).Trim().Replace(StringResources.Bs(), StringResources.B()).Replace(StringResources.BS(), StringResources.F());
            if (text.Length == 0)
            {
                text = StringResources.BR();
            }
            return double.TryParse(text, NumberStyles.Float, cult, out v) && v >= 0.0 && !double.IsInfinity(v);
        }
        /// <summary>
        /// Without an account it shows a level 2 status and stops. All five boxes must parse, or a
        /// level 3 status is shown and nothing is written. A rule with nothing active (Any false)
        /// goes to SendToEngine instead. Otherwise it asks for confirmation, saves, updates the
        /// cache minimum and refreshes the tab.
        /// </summary>
        private void SaveSettings()
        {
            string account = this.Acct;
            if (account == null)
            {
                this.ShowStatus(StringResources.CjD(), 2);
                return;
            }

            double trailingDollar, trailingPct, dailyLock, dailyLimit;
            // Evaluation stops at the first box that fails, and the out values are used only when
            // every box succeeds.
            if (!TryReadAmount(this.tDailyDollar, out trailingDollar) ||
                !TryReadAmount(this.tTrailingDollar, out trailingPct) ||
                !TryReadAmount(this.tTrailingPct, out dailyLock) ||
                !TryReadAmount(this.tDailyLock, out dailyLimit) ||
                !TryReadAmount(this.tDailyLimit, out var v))
            {
                this.ShowStatus(StringResources.CKj(), 3);
                return;
            }

            // Math.Max turns SelectedIndex -1 (nothing picked) into mode 0, and a null IsChecked
            // counts as unchecked.
            var settings = new DrawdownRule { AccountDrawdown = trailingDollar, DrawdownLimit = trailingPct, DayTarget = dailyLock, EvaluationTarget = dailyLimit, TrailingFloor = v, Mode = ((VelneFenLib.ScDrawdownMode)Math.Max(0, this.cbDrawdown.SelectedIndex)), Enabled = (this.cApproximateOnly.IsChecked == true) };
            // A rule with nothing active is not saved here; SendToEngine asks its own question and
            // stores null for the account.
            if (!settings.Any)
            {
                this.SendToEngine();
                return;
            }

            // The confirmation text includes only the parts whose amounts are above zero; any
            // answer other than Yes returns with nothing written.
            if (this.myHost.ShowMessage(StringResources.CKK() + account + StringResources.CKk()
                                            + (trailingDollar > 0.0 ? StringResources.CKL() + FormatAmount(trailingDollar) + StringResources.aRQ() + DrawdownRule.ModeLabel(settings.Mode) + StringResources.CKl() : StringResources.B())
                                            + (dailyLock > 0.0 ? StringResources.CKM() + FormatAmount(dailyLock) + StringResources.CKm() : StringResources.B())
                                            + (dailyLimit > 0.0 ? StringResources.CKN() + FormatAmount(dailyLimit) + StringResources.CKm() : StringResources.B())
                                            + StringResources.CKn(), MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;

            EnsureStorage();
            // A null result means the write succeeded; any other string is shown after a fixed
            // prefix as a level 3 status.
            string saveFailure = SettingsFile.SaveSettings(account, settings);
            if (saveFailure != null)
            {
                this.ShowStatus(StringResources.Chc() + saveFailure, 3);
                return;
            }

            // Only a positive TrailingFloor is pushed into FundedSourceCache as the account's
            // minimum, stamped with the current UTC time. Its failure text and any exception are
            // discarded, so the saved rule stands even if this step fails.
            if (v > 0.0)
            {
                try
                {
                    string minimumFailure;
                    FundedSourceCache.TryUpdateMinimum(account, v, DateTime.UtcNow, out minimumFailure);
                }
                catch
                {
                }
            }
            TraceLog.Write(StringResources.UT(), StringResources.CKO(), StringResources.aGa(), StringResources.acy() + account + StringResources.a() + settings.ToSettingsText());
            this.ShowStatus(StringResources.CKo() + account + StringResources.CKP(), 1);
            // Passing true forces the summary rebuild, so the new rule shows at once instead of
            // after the five-second throttle.
            this.SetVisible(true);
        }
        /// <summary>
        /// Returns silently without an account and shows a level 0 status when the account has no
        /// saved rule. Otherwise, after a Yes, it passes null to SettingsFile.SaveSettings and
        /// reports success at level 0 or failure at level 3. It then clears lastKnownAccount and
        /// forces PopulateFields, so the form shows whatever LoadSettings now returns, or the
        /// defaults when that is null.
        /// </summary>
        private void SendToEngine()
        {
            string account = this.Acct;
            if (account == null)
            {
                return;
            }
            if (SettingsFile.LoadSettings(account) == null)
            {
                this.ShowStatus(StringResources.CKp(), 0);
                return;
            }
            if (this.myHost.ShowMessage(StringResources.CKQ() + account + StringResources.CKq(), MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;
            EnsureStorage();
            string failure = SettingsFile.SaveSettings(account, null);
            this.ShowStatus(failure == null ? StringResources.CKr() + account + StringResources.F()
                                        : StringResources.CKR() + failure,
                failure == null ? 0 : 3);
            this.lastKnownAccount = null;
            this.PopulateFields(true);
            this.SetVisible(true);
        }
        /// <summary>
        /// kind is a level passed to GetLevelBrush to choose the text colour; this class uses
        /// levels 0 to 3. A null text is replaced before display.
        /// </summary>
        private void ShowStatus(string text, int kind)
        {
            this.myMessage.Text = text ?? StringResources.B();
            this.myMessage.Foreground = ScSuiteWindowBase.GetLevelBrush(kind);
        }

        // Refresh the account badge (live status), rebuild the account pickers, and re-read the live session view.
        public void SetVisible(bool forceRestore)
        {
            EnsureStorage();
            List<string> accounts = UiHelpers.GetAccountNames();
            // RefreshComboItems receives memberAccount by reference; when it returns true, the
            // fields are reloaded with force.
            if (UiHelpers.RefreshComboItems(this.cbAccount, accounts, ref this.memberAccount))
            {
                this.PopulateFields(true);
            }
            // On the first call nothing has been loaded yet; the unforced load still runs for any
            // picked account, because null never equals a picked account.
            if (this.lastKnownAccount == null)
            {
                this.PopulateFields(false);
            }

            string account = this.Acct;
            DrawdownRule selected = account != null ? SettingsFile.LoadSettings(account) : null;
            // Badge level 5 with no account, 4 when the account's rule is active, otherwise 0; the
            // same tests pick its text.
            UiHelpers.UpdateBadge(this.liveAccountBadge, this.liveAccountBadgeText,
                account == null ? StringResources.bAX() : (selected != null && selected.Any ? StringResources.ayx() : StringResources.CKS()),
                account == null ? 5 : (selected != null && selected.Any ? 4 : 0));

            if (selected != null && selected.Any)
            {
                FundingState service = null;
                // An exception from the lookup leaves service null, and the values below then fall
                // back to NaN.
                try { service = FundedSourceCache.FindRecord(account); } catch { }
                // The floor comes from ComputeBaseLimit and the balance from the record's
                // MaxFinite(floor), or NaN without a record. The drawdown level is computed only
                // when AccountDrawdown is above zero and the balance is known, otherwise it is
                // NaN. The third of the four stats is shown at level 2, the rest at 0.
                double floor = LimitEvaluator.ComputeBaseLimit(selected, service);
                double balance = service != null ? service.MaxFinite(floor) : double.NaN;
                double frozenFloor = selected.AccountDrawdown > 0.0 && !double.IsNaN(balance)
                    ? LimitEvaluator.ComputeDrawdownLevel(selected.Mode, selected.AccountDrawdown, balance, floor) : double.NaN;
                this.myReadout.SetStat(StringResources.CKs(), UiHelpers.FormatSignedNumber(floor), 0);
                this.myReadout.SetStat(StringResources.CKT(), UiHelpers.FormatSignedNumber(balance), 0);
                this.myReadout.SetStat(StringResources.CKt(), UiHelpers.FormatSignedNumber(frozenFloor), 2);
                this.myReadout.SetStat(StringResources.CKU(), UiHelpers.FormatSignedNumber(service != null ? service.LowWaterMark : double.NaN), 0);
            }
            else
            {
                // Without an active rule the readout is emptied, so numbers from a previously
                // picked account disappear.
                this.myReadout.Clear();
            }

            // Rebuild the account summary when forced or at most every 5 seconds.
            if (forceRestore || (DateTime.UtcNow - this.lastTableRefresh).TotalSeconds > 5.0)
            {
                // Stamped before the rebuild: calls at 0 s and 6 s rebuild, while a call at 3 s
                // skips unless forceRestore is true.
                this.lastTableRefresh = DateTime.UtcNow;
                var lines = new List<string>();
                // Walks the full account list, loading each rule and listing only active ones; the
                // mode label appears only when AccountDrawdown is above zero.
                foreach (var acct in accounts)
                {
                    var settings = SettingsFile.LoadSettings(acct);
                    if (settings != null && settings.Any)
                    {
                        lines.Add(acct + StringResources.a()
                                + (settings.AccountDrawdown > 0 ? StringResources.ayz() + FormatAmount(settings.AccountDrawdown) + StringResources.Baq() + DrawdownRule.ModeLabel(settings.Mode) : StringResources.ayZ())
                                + (settings.DayTarget > 0 ? StringResources.aZa() + FormatAmount(settings.DayTarget) + StringResources.Ls() : StringResources.B())
                                + (settings.EvaluationTarget > 0 ? StringResources.CKu() + FormatAmount(settings.EvaluationTarget) + StringResources.Ls() : StringResources.B()));
                    }
                }
                // When no account qualifies, one fixed message replaces the list.
                this.eachAccount.Text = lines.Count == 0 ? StringResources.CKV() : string.Join(StringResources.BL(), lines.ToArray());
            }
        }

        /// <summary>
        /// Shared by FormatAmount and TryReadAmount so box text is formatted and parsed the same
        /// way whatever the user's locale.
        /// </summary>
        private static readonly System.Globalization.CultureInfo cult = System.Globalization.CultureInfo.InvariantCulture;
    }
}
