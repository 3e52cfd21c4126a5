/*
 * Builds a scrollable WPF panel where the user picks an account, views figures GuardianBridge
 * reports for it, and edits and pushes that account's settings. The constructor builds the layout
 * once: a status card with badges, the account combo, stats and a note, then an install card, then
 * a settings card whose fields come from one SettingsForm. SetVisible drives every refresh. It
 * shows either the install card or the settings card depending on GuardianBridge.Present, rebuilds
 * the account list, and loads the selected account. LoadAccount caches the fetched settings in
 * loadedSettings and loadedAccount, and ApplySettings copies that cache, fills it from the form,
 * pushes it and reloads. Button and selection handlers run their work through host.RunSafely.
 */
namespace AccountBridge
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using App.Guard;
    using App.Protection;
    using Indicators;
    using Licensing;
    using Licensing2;
    using Resources;
    using Runtime;
    using Trading;

    /// <summary>
    /// Refresh does nothing and IsVisible always returns true, so all updates to this panel come
    /// through SetVisible.
    /// </summary>
    internal sealed class AccountPanel : IRootHost
    {
        /// <summary>
        /// Used for RunSafely around every handler and for the confirmation prompt in
        /// ApplySettings.
        /// </summary>
        private readonly ScSuiteWindowBase host;
        private readonly UIElement root;
        private readonly System.Windows.Controls.Border guardianBadge;
        private readonly TextBlock guardianBadgeText;
        private readonly System.Windows.Controls.Border autoBadge;
        private readonly TextBlock autoBadgeText;
        /// <summary>
        /// Holds plain strings; Acct reads SelectedItem back as a string, so the selected item
        /// decides which account every other method works on.
        /// </summary>
        private readonly System.Windows.Controls.ComboBox accountCombo = new System.Windows.Controls.ComboBox
        {
            MinWidth = 220.0,
            Margin = new Thickness(8.0, 0.0, 12.0, 0.0)
        };
        private readonly TextBlock profileNote;
        private readonly TextBlock statusText;
        private readonly TextBlock profileText;
        private readonly SettingsForm settingsForm = new SettingsForm();
        private readonly StatusPanel statsPanel = new StatusPanel();
        private readonly TextBlock installText;
        private readonly System.Windows.Controls.Border installCard;
        private readonly System.Windows.Controls.Border settingsCard;
        private readonly System.Windows.Controls.Button applyButton;
        private readonly System.Windows.Controls.Button revertButton;
        /// <summary>
        /// Passed by ref to RefreshComboItems, so the chosen name carries over when SetVisible
        /// rebuilds the item list.
        /// </summary>
        private string selectedAccount = StringResources.B();
        /// <summary>
        /// Name whose settings are held in loadedSettings; null means nothing is loaded.
        /// LoadAccount compares against it to skip repeat loads, and SetVisible loads when it is
        /// null.
        /// </summary>
        private string loadedAccount;
        /// <summary>
        /// Dictionary returned by GetLicenseInfo. ApplySettings works on a shallow copy, so a
        /// rejected or cancelled apply leaves this cached instance unchanged.
        /// </summary>
        private Dictionary<string, object> loadedSettings;

        /// <summary>
        /// Only builds the visual tree and stores the parts SetVisible later toggles; no data is
        /// fetched until SetVisible or a handler runs.
        /// </summary>
        public AccountPanel(ScSuiteWindowBase j)
        {
            host = j;
            StackPanel stackPanel = new StackPanel();
            UIElement element;
            StackPanel body;
            // CreateNotedCard returns the card and hands back its inner panel through body, which
            // receives the badge row, the combo row, the stats and the note.
            element = UiFactory.CreateNotedCard(StringResources.CIW(), StringResources.CIw(), out body, new UIElement[0]);
            StackPanel stackPanel2 = UiFactory.CreateHorizontalPanel();
            // Both badges are created without content; SetVisible supplies their text and level on
            // every call.
            guardianBadge = UiHelpers.CreateBadge(out guardianBadgeText);
            autoBadge = UiHelpers.CreateBadge(out autoBadgeText);
            stackPanel2.Children.Add(guardianBadge);
            stackPanel2.Children.Add(autoBadge);
            body.Children.Add(stackPanel2);
            StackPanel stackPanel3 = UiFactory.CreateHorizontalPanel();
            stackPanel3.Margin = new Thickness(0.0, 6.0, 0.0, 0.0);
            stackPanel3.Children.Add(new TextBlock
            {
                Text = StringResources.tC(),
                Foreground = ScSuiteWindowBase.SecondaryTextBrush,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            });
            stackPanel3.Children.Add(accountCombo);
            // Reload goes through OnReloadClick, which forces LoadAccount to fetch again even for
            // the account already loaded.
            stackPanel3.Children.Add(UiHelpers.CreateButton(StringResources.CIX(), new Action(OnReloadClick), StringResources.CIx(), false));
            // The lambda reads Acct when the button is clicked, not when it is built, so the
            // monitor opens for whatever is selected at that moment.
            stackPanel3.Children.Add(UiHelpers.CreateButton(Loc.Accounts_OrderMonitor, () => host.RunSafely(() => OrderMonitorWindow.Open(Acct)), null, false));
            body.Children.Add(stackPanel3);
            body.Children.Add(statsPanel.Container);
            profileNote = new TextBlock
            {
                Foreground = ScSuiteWindowBase.SecondaryTextBrush,
                FontSize = 11.0,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0.0, 2.0, 0.0, 0.0)
            };
            body.Children.Add(profileNote);
            stackPanel.Children.Add(element);
            StackPanel stackPanel4;
            // Shown only while GuardianBridge.Present is false; SetVisible switches between this
            // card and settingsCard.
            installCard = UiFactory.CreateCard(StringResources.CIY(), out stackPanel4, new UIElement[0]);
            stackPanel4.Children.Add(new TextBlock
            {
                Foreground = ScSuiteWindowBase.PrimaryTextBrush,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                Text = StringResources.CIy()
            });
            // Its text is chosen in SetVisible from GuardianInstaller.InstallStatus and is only
            // rewritten when it differs.
            installText = new TextBlock
            {
                Foreground = ScSuiteWindowBase.WarningBrush,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0.0, 8.0, 0.0, 4.0)
            };
            stackPanel4.Children.Add(installText);
            stackPanel4.Children.Add(UiHelpers.CreateButton(StringResources.CIZ(), new Action(OnInstallClick), StringResources.CeX(), true));
            stackPanel.Children.Add(installCard);
            StackPanel child = new StackPanel();
            // Plain Border around the settings stack, so SetVisible can hide or show every setting
            // row and the Apply and Revert buttons together.
            settingsCard = new System.Windows.Controls.Border
            {
                Child = child
            };
            // Two columns of equal star width split the setting groups into left and right halves
            // of the same size.
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });
            StackPanel stackPanel5 = new StackPanel();
            StackPanel stackPanel6 = new StackPanel();
            Grid.SetColumn(stackPanel5, 0);
            Grid.SetColumn(stackPanel6, 1);
            grid.Children.Add(stackPanel5);
            grid.Children.Add(stackPanel6);
            child.Children.Add(grid);
            
            // Left Column
            stackPanel5.Children.Add(settingsForm.BuildSettingsRow(StringResources.CIz(), null, new object[]
            {
                SettingsForm.CreateBooleanItem(StringResources.buV(), StringResources.CiA(), StringResources.Cia()),
                SettingsForm.CreateBooleanItem(StringResources.CiB(), StringResources.Cib(), StringResources.CiC()),
                SettingsForm.CreateDoubleItem(StringResources.Cic(), StringResources.CiD(), StringResources.Cid())
            }));
            stackPanel5.Children.Add(settingsForm.BuildSettingsRow(StringResources.CiE(), StringResources.Cie(), new object[]
            {
                SettingsForm.CreateDoubleItem(StringResources.buv(), StringResources.CiF(), StringResources.Cif()),
                SettingsForm.CreateDoubleItem(StringResources.CiG(), StringResources.Cig(), StringResources.CiH()),
                SettingsForm.CreateIntegerItem(StringResources.Cih(), StringResources.CiI(), StringResources.Cii()),
                SettingsForm.CreateIntegerItem(StringResources.CiJ(), StringResources.Cij(), StringResources.Cii()),
                SettingsForm.CreateIntegerItem(StringResources.CiK(), StringResources.Cik(), StringResources.CiL()),
                SettingsForm.CreateDoubleItem(StringResources.Cil(), StringResources.CiM(), StringResources.Cim()),
                SettingsForm.CreateDoubleItem(StringResources.CiN(), StringResources.Cin(), StringResources.Cii())
            }));
            stackPanel5.Children.Add(settingsForm.BuildSettingsRow(StringResources.CiO(), null, new object[]
            {
                SettingsForm.CreateDoubleItem(StringResources.Cio(), StringResources.CiP(), StringResources.Cip()),
                SettingsForm.CreateDoubleItem(StringResources.CiQ(), StringResources.Ciq(), StringResources.CiR())
            }));

            // Right Column
            stackPanel6.Children.Add(settingsForm.BuildSettingsRow(StringResources.Cir(), null, new object[]
            {
                SettingsForm.CreateChoiceItem(StringResources.buW(), StringResources.CiS(), StringResources.Cis(), new string[] { StringResources.CiT(), StringResources.Cit(), StringResources.CiU(), StringResources.Ciu() }),
                SettingsForm.CreateDoubleItem(StringResources.buw(), StringResources.CiV(), StringResources.Civ()),
                SettingsForm.CreateDoubleItem(StringResources.buX(), StringResources.CiW(), StringResources.Ciw()),
                SettingsForm.CreateBooleanItem(StringResources.bux(), StringResources.CiX(), StringResources.Cix()),
                SettingsForm.CreateDoubleItem(StringResources.buY(), StringResources.CiY(), StringResources.Ciy())
            }));
            
            stackPanel6.Children.Add(settingsForm.BuildSettingsRow(StringResources.CiZ(), null, new object[]
            {
                SettingsForm.CreateDoubleItem(StringResources.buy(), StringResources.Ciz(), StringResources.CJA()),
                SettingsForm.CreateIntegerItem(StringResources.CJa(), StringResources.CJB(), StringResources.CJb()),
                SettingsForm.CreateIntegerItem(StringResources.buZ(), StringResources.CJC(), StringResources.Cii()),
                SettingsForm.CreateIntegerItem(StringResources.buz(), StringResources.CJc(), StringResources.Cii()),
                SettingsForm.CreateIntegerItem(StringResources.bVA(), StringResources.CJD(), StringResources.Cii()),
                SettingsForm.CreateBooleanItem(StringResources.bVa(), StringResources.CJd(), StringResources.CJE()),
                SettingsForm.CreateBooleanItem(StringResources.CJe(), StringResources.CJF(), StringResources.CJf())
            }));
            
            stackPanel6.Children.Add(settingsForm.BuildSettingsRow(StringResources.CJG(), StringResources.CJg(), new object[]
            {
                SettingsForm.CreateBooleanItem(StringResources.CJH(), StringResources.CJh(), StringResources.CJI()),
                SettingsForm.CreateTimeItem(StringResources.CJi(), StringResources.CJJ(), StringResources.IF()),
                SettingsForm.CreateTimeItem(StringResources.CJj(), StringResources.CJK(), StringResources.IF()),
                SettingsForm.CreateBooleanItem(StringResources.CJk(), StringResources.CJL(), StringResources.CJl()),
                SettingsForm.CreateBooleanItem(StringResources.CJM(), StringResources.CJm(), StringResources.CJN()),
                SettingsForm.CreateBooleanItem(StringResources.CJn(), StringResources.CJO(), StringResources.CJo()),
                SettingsForm.CreateIntegerItem(StringResources.CJP(), StringResources.CJp(), StringResources.CJQ()),
                SettingsForm.CreateIntegerItem(StringResources.CJq(), StringResources.CJR(), StringResources.CJQ()),
                SettingsForm.CreateBooleanItem(StringResources.CJr(), StringResources.CJS(), StringResources.CJs())
            }));
            
            // Added to child instead of a column, so this group sits below the two-column grid
            // across the full width.
            child.Children.Add(settingsForm.BuildSettingsRow(StringResources.CJT(), StringResources.CJt(), new object[]
            {
                SettingsForm.CreateDoubleItem(StringResources.CJU(), StringResources.CJu(), StringResources.CJV()),
                SettingsForm.CreateBooleanItem(StringResources.CJv(), StringResources.CJW(), StringResources.CJw()),
                SettingsForm.CreateDoubleItem(StringResources.CJX(), StringResources.CJx(), StringResources.CJY()),
                SettingsForm.CreateIntegerItem(StringResources.CJy(), StringResources.CJZ(), StringResources.B()),
                SettingsForm.CreateDoubleItem(StringResources.CJz(), StringResources.CjA(), StringResources.B())
            }));
            StackPanel stackPanel7 = UiFactory.CreateHorizontalPanel();
            // The enabled state set here is overwritten in SetVisible, which requires edit rights
            // and a selected account.
            applyButton = UiHelpers.CreateButton(StringResources.Cja(), new Action(OnApplyClick), StringResources.CjB(), true);
            revertButton = UiHelpers.CreateButton(StringResources.Cjb(), new Action(OnRevertClick), StringResources.CjC(), false);
            stackPanel7.Children.Add(applyButton);
            stackPanel7.Children.Add(revertButton);
            child.Children.Add(stackPanel7);
            // LoadAccount sets this from whether GetLicenseDetails returns anything for the
            // account.
            profileText = new TextBlock
            {
                Foreground = ScSuiteWindowBase.WarningBrush,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0.0, 6.0, 0.0, 0.0)
            };
            child.Children.Add(profileText);
            // Written through SetStatus and reset by LoadAccount; SetVisible checks its current
            // text to decide whether to add or clear a notice.
            statusText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0.0, 4.0, 0.0, 10.0)
            };
            child.Children.Add(statusText);
            stackPanel.Children.Add(settingsCard);
            // Subscribed after the layout is built. Any selection change, including ones made by
            // RefreshComboItems, calls LoadAccount(false), which does nothing if that account is
            // already loaded.
            accountCombo.SelectionChanged += OnAccountChanged;
            
            root = ScSuiteWindowBase.WrapInScrollViewer(stackPanel);
        }

        public UIElement Root => root;

        public bool IsVisible() => true;

        public void Refresh()
        {
        }

        /// <summary>
        /// Null when nothing is selected or the selected item is not a string.
        /// </summary>
        private string Acct => accountCombo.SelectedItem as string;

        /// <summary>
        /// With no selection it drops the cache but leaves the form, profile text and status as
        /// they are. Without force, reselecting the loaded account returns early and keeps unsaved
        /// edits. Otherwise it fetches settings, fills the form, sets profileText and clears the
        /// status. For example, if "A" is loaded, switching back to "A" changes nothing, but Revert
        /// passes true and refetches, which discards edits.
        /// </summary>
        private void LoadAccount(bool force)
        {
            string k = Acct;
            if (k == null)
            {
                loadedSettings = null;
                loadedAccount = null;
                return;
            }
            if (!force && k == loadedAccount)
            {
                return;
            }
            loadedSettings = GuardianBridge.GetLicenseInfo(k);
            loadedAccount = k;
            // The form is filled from the same dictionary instance that is cached in
            // loadedSettings.
            settingsForm.LoadValues(loadedSettings);
            System.Collections.Generic.Dictionary<string, object> prof = GuardianBridge.GetLicenseDetails(k);
            profileText.Text = (prof != null ? StringResources.Cjc() : StringResources.B());
            statusText.Text = StringResources.B();
        }

        /// <summary>
        /// Runs a chain of guards, and each one stops with a status: no account, bridge absent, no
        /// edit rights after a ping, or a form error. A declined confirmation stops silently. Past
        /// the guards it pushes the settings, logs the result and reports it.
        /// </summary>
        private void ApplySettings()
        {
            string k = Acct;
            if (k == null)
            {
                SetStatus(StringResources.CjD(), 2);
                return;
            }
            if (!GuardianBridge.Present)
            {
                SetStatus(StringResources.Cjd(), 3);
                return;
            }
            // The ping runs just before CanEdit is read, in the same order SetVisible uses.
            GuardianBridge.PingBridge();
            if (!GuardianBridge.CanEdit)
            {
                SetStatus(GuardianBridge.SuiteAware ? StringResources.Cje() : StringResources.CjE(), 2);
                return;
            }
            // Starting from a copy of the cached settings keeps keys the bridge returned in the
            // dictionary sent back. With no cache, only what ReadValues writes is pushed.
            Dictionary<string, object> dictionary = ((loadedSettings != null) ? new Dictionary<string, object>(loadedSettings) : new Dictionary<string, object>());
            // A non-null result counts as an error message. It is shown at level 3 and nothing is
            // pushed.
            string l = settingsForm.ReadValues(dictionary);
            if (l != null)
            {
                SetStatus(l, 3);
                return;
            }
            // Only an explicit Yes continues; any other answer returns without touching the status
            // line.
            if (host.ShowMessage(StringResources.CjF() + k + StringResources.Cjf(), System.Windows.MessageBoxButton.YesNo) != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }
            // The returned string is compared against two known results. Any other value is shown
            // as the status, and the method returns without reloading, so the form keeps the
            // user's edits.
            string m = GuardianBridge.PushSettings(k, dictionary);
            // The log entry includes both the account name and the raw push result.
            TraceLog.Write(StringResources.UT(), StringResources.BtQ(), StringResources.aGa(), StringResources.acy() + k + StringResources.a() + m);
            if (m == StringResources.aqX())
            {
                SetStatus(StringResources.CjG() + k + StringResources.F(), 1);
            }
            else if (m == StringResources.Bwl())
            {
                SetStatus(StringResources.Cjg(), 2);
            }
            else
            {
                SetStatus(m, 3);
                return;
            }
            // Reached only for the two recognised results; the forced reload refetches, so the
            // form shows what the bridge now holds.
            LoadAccount(true);
            // Set again after the reload because LoadAccount cleared the message written for these
            // results a few lines above.
            if (m == StringResources.Bwl())
            {
                SetStatus(StringResources.CjH(), 2);
            }
            else
            {
                SetStatus(StringResources.CjG() + k + StringResources.F(), 1);
            }
        }

        /// <summary>
        /// A null message is replaced before display, and k is turned into a text colour by
        /// GetLevelBrush; this file passes 0, 1, 2 and 3.
        /// </summary>
        private void SetStatus(string j, int k)
        {
            statusText.Text = j ?? StringResources.B();
            statusText.Foreground = ScSuiteWindowBase.GetLevelBrush(k);
        }

        /// <summary>
        /// Despite its name this is the full refresh: it switches cards, updates badges, rebuilds
        /// the account list, loads the selection and fills the stats. The force flag only affects
        /// loading.
        /// </summary>
        public void SetVisible(bool force)
        {
            bool nd = GuardianBridge.Present;
            if (nd)
            {
                GuardianBridge.PingBridge();
            }
            else
            {
                string installStatus = GuardianInstaller.InstallStatus;
                // Maps the install status to a message: bVU gives Cjj, yC gives Cji plus
                // GuardianInstaller.InstallMessage plus CjJ, bVp gives CjI, and any other status
                // gives Cjh. Only yC includes the installer's own message.
                string text2 = ((!(installStatus == StringResources.bVU())) ? ((!(installStatus == StringResources.yC())) ? ((!(installStatus == StringResources.bVp())) ? StringResources.Cjh() : StringResources.CjI()) : (StringResources.Cji() + GuardianInstaller.InstallMessage + StringResources.CjJ())) : StringResources.Cjj());
                // Assigning only on change, like the visibility checks below, avoids redundant
                // property writes when this runs repeatedly.
                if (installText.Text != text2)
                {
                    installText.Text = text2;
                }
            }
            Visibility visibility;
            Visibility visibility2;
            // The two visibilities are always opposite, so exactly one of the install and settings
            // cards is shown.
            visibility = ((!nd) ? Visibility.Visible : Visibility.Collapsed);
            if (installCard.Visibility != visibility)
            {
                installCard.Visibility = visibility;
            }
            visibility2 = (nd ? Visibility.Visible : Visibility.Collapsed);
            if (settingsCard.Visibility != visibility2)
            {
                settingsCard.Visibility = visibility2;
            }
            if (!nd)
            {
                // The badge shows Cjk for status bVU or bVp and CjK otherwise, at level 3 for yC
                // and level 2 for anything else.
                UiHelpers.UpdateBadge(guardianBadge, guardianBadgeText, (!(GuardianInstaller.InstallStatus == StringResources.bVU()) && !(GuardianInstaller.InstallStatus == StringResources.bVp())) ? StringResources.CjK() : StringResources.Cjk(), (GuardianInstaller.InstallStatus == StringResources.yC()) ? 3 : 2);
                autoBadge.Visibility = Visibility.Collapsed;
                // Without the bridge, the combo is disabled and the stats and note are cleared.
                // The method returns before the list rebuild, so loadedAccount and loadedSettings
                // keep their last values.
                accountCombo.IsEnabled = false;
                statsPanel.Clear();
                profileNote.Text = StringResources.B();
                return;
            }
            accountCombo.IsEnabled = true;
            autoBadge.Visibility = Visibility.Visible;
            bool running = GuardianBridge.Running;
            UiHelpers.UpdateBadge(guardianBadge, guardianBadgeText, running ? StringResources.Cjl() : StringResources.CjL(), running ? 1 : 2);
            // Names come first from the product flag keys, whose flag arrays are kept per name,
            // and then from GetAccountNames for any name not already listed.
            System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
            Dictionary<string, bool[]> dictionary = new Dictionary<string, bool[]>();
            foreach (System.Collections.Generic.KeyValuePair<string, bool[]> keyValuePair in GuardianBridge.GetProductFlags())
            {
                list.Add(keyValuePair.Key);
                dictionary[keyValuePair.Key] = keyValuePair.Value;
            }
            foreach (string text3 in UiHelpers.GetAccountNames())
            {
                if (!list.Contains(text3))
                {
                    list.Add(text3);
                }
            }
            list.Sort(StringComparer.OrdinalIgnoreCase);
            // LoadAccount runs when the combo reports a change or force is set, but it is forced
            // only if nothing is loaded. For example, SetVisible(true) with "A" loaded calls
            // LoadAccount(false), which keeps the edits on "A" if it is still selected.
            if (UiHelpers.RefreshComboItems(accountCombo, list, ref selectedAccount) || force)
            {
                LoadAccount(force && loadedAccount == null);
            }
            // Covers the case where nothing is loaded yet, such as the first call or after the
            // selection was empty.
            if (loadedAccount == null)
            {
                LoadAccount(false);
            }
            bool canEdit = GuardianBridge.CanEdit;
            settingsForm.SetEnabled(canEdit);
            // Apply needs both edit rights from the bridge and a selected account.
            applyButton.IsEnabled = canEdit && Acct != null;
            string acctName = Acct;
            // The null account is swapped for a non-null key because Dictionary throws on a null
            // key; when the name is missing, state stays null.
            dictionary.TryGetValue(acctName ?? StringResources.B(), out var state);
            Dictionary<string, object> profile = ((acctName != null) ? GuardianBridge.GetUserInfo(acctName) : null);
            // Auto is read from the second flag of the account's flag array.
            bool auto = state != null && state[1];
            bool needsPaths = profile != null && JsonReader.GetBoolValue(profile, StringResources.bVB());
            // With no account the badge shows bAX at level 5. Otherwise the needsPaths check comes
            // before the auto flag: CjN at 3, then Cjm at 1 when auto, else CjM at 2.
            UiHelpers.UpdateBadge(autoBadge, autoBadgeText, (acctName == null) ? StringResources.bAX() : (needsPaths ? StringResources.CjN() : (auto ? StringResources.Cjm() : StringResources.CjM())), (acctName == null) ? 5 : (needsPaths ? 3 : (auto ? 1 : 2)));
            
            if (profile != null)
            {
                // NaN is the default for a missing value, so FormatSignedNumber receives NaN in
                // that case, and the level checks below treat NaN as level 5.
                double num = JsonWriter.GetDouble(profile, StringResources.Cjn(), double.NaN);
                double num2 = JsonWriter.GetDouble(profile, StringResources.CjO(), double.NaN);
                double num3 = JsonWriter.GetDouble(profile, StringResources.bVC(), double.NaN);
                double num4 = JsonWriter.GetDouble(profile, StringResources.bVc(), double.NaN);
                double num5 = JsonWriter.GetDouble(profile, StringResources.bVD(), double.NaN);
                statsPanel.SetStat(StringResources.afr(), UiHelpers.FormatSignedNumber(num), 0);
                // Level 5 when missing, 1 when zero or positive, 3 when negative; for example,
                // -12.5 gives 3 and 0 gives 1.
                statsPanel.SetStat(StringResources.Cjo(), UiHelpers.FormatSignedNumber(num2), double.IsNaN(num2) ? 5 : ((num2 >= 0.0) ? 1 : 3));
                // Zero or below gives 3 and above zero gives 0, so a value of exactly 0 gives 3;
                // the next line applies the same rule to num4.
                statsPanel.SetStat(StringResources.CjP(), UiHelpers.FormatSignedNumber(num3), double.IsNaN(num3) ? 5 : ((num3 <= 0.0) ? 3 : 0));
                statsPanel.SetStat(StringResources.Cjp(), UiHelpers.FormatSignedNumber(num4), double.IsNaN(num4) ? 5 : ((num4 <= 0.0) ? 3 : 0));
                statsPanel.SetStat(StringResources.CjQ(), UiHelpers.FormatSignedNumber(num5), 0);
                // Both numbers are cut to int and formatted with the invariant culture. The second
                // number is appended after dL only when above zero: 4 and 10 show 4, then dL, then
                // 10, while 4 and 0 show just 4.
                statsPanel.SetStat(StringResources.Cjq(), ((int)JsonWriter.GetDouble(profile, StringResources.CjR(), 0.0)).ToString(System.Globalization.CultureInfo.InvariantCulture) + (((int)JsonWriter.GetDouble(profile, StringResources.Cih(), 0.0) > 0) ? (StringResources.dL() + ((int)JsonWriter.GetDouble(profile, StringResources.Cih(), 0.0)).ToString(System.Globalization.CultureInfo.InvariantCulture)) : StringResources.B()), 0);
                string text4 = JsonReader.GetStringValue(profile, StringResources.bVb()) ?? StringResources.B();
                string text5 = JsonReader.GetStringValue(profile, StringResources.Cjr()) ?? StringResources.B();
                // Joins up to four optional parts in a fixed order. The first part needs both
                // needsPaths and a non-empty text4, and the last needs a non-empty text5.
                profileNote.Text = ((needsPaths && text4.Length > 0) ? (StringResources.CjS() + text4 + StringResources.a()) : StringResources.B()) + (JsonReader.GetBoolValue(profile, StringResources.Cjs()) ? StringResources.CjT() : StringResources.B()) + (JsonReader.GetBoolValue(profile, StringResources.Cjt()) ? StringResources.CjU() : StringResources.B()) + ((text5.Length > 0) ? (StringResources.Cju() + text5) : StringResources.B());
            }
            else
            {
                // No profile clears the stats; the CjV note appears only when an account is
                // actually selected.
                statsPanel.Clear();
                profileNote.Text = ((acctName != null) ? StringResources.CjV() : StringResources.B());
            }
            // Without edit rights, a notice is added only when the status line is empty, so a
            // message from an earlier apply stays visible. With edit rights, only a status
            // beginning with Cjw is cleared.
            if (!canEdit && statusText.Text.Length == 0)
            {
                SetStatus(GuardianBridge.SuiteAware ? StringResources.CjW() : StringResources.Cjv(), 2);
            }
            else if (canEdit && statusText.Text.StartsWith(StringResources.Cjw()))
            {
                SetStatus(StringResources.B(), 0);
            }
        }

        /// <summary>
        /// Does the same as OnRevertClick: a forced reload of the selected account.
        /// </summary>
        private void OnReloadClick()
        {
            host.RunSafely(new Action(() => LoadAccount(true)));
        }

        /// <summary>
        /// Static and not wrapped in RunSafely, unlike the other handlers.
        /// </summary>
        private static void OnInstallClick()
        {
            LicenseService.OpenLink(StringResources.BtR());
        }

        private void OnApplyClick()
        {
            host.RunSafely(new Action(ApplySettings));
        }

        private void OnRevertClick()
        {
            host.RunSafely(new Action(() => LoadAccount(true)));
        }

        /// <summary>
        /// The event arguments are ignored. Because force is false, the reload runs only when the
        /// selection differs from loadedAccount.
        /// </summary>
        private void OnAccountChanged(object j, System.Windows.Controls.SelectionChangedEventArgs k)
        {
            host.RunSafely(new Action(() => LoadAccount(false)));
        }
    }
}
