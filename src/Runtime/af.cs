/*
 * Builds the help hub from three parts: a static catalogue of guide topics, a reflection-based
 * theme injector, and a single-instance window that shows one topic at a time. GuideContent.Topics
 * is assembled once from StringResources values through the Topic and Section helpers. FindTopic
 * resolves an id against that array and falls back to its first entry. GuideWindow.Open either
 * reuses the one live window, kept in a static field guarded by a lock, or builds a new one. The
 * constructor makes one sidebar chip per topic and merges the theme through
 * ResourceInjector.ApplyTheme, and ShowTopic rebuilds the header, chip selection and section cards
 * for the chosen topic.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using App.Guard;
using App.Protection;
using Resources;
using VelneFenLib.Auto;

namespace Runtime {
    // ===== Theme + shared brushes/styles for the Help hub (dark, code-defined) =====
    internal static class ResourceInjector {
        /// <summary>
        /// Dark resource dictionary with the Sc* brushes and implicit styles for Button, CheckBox,
        /// TextBox, ComboBoxItem, ComboBox and ToolTip. The styles use StaticResource, which only
        /// resolves keys declared earlier in the same dictionary, so the brushes must stay above
        /// the styles that use them.
        /// </summary>
        internal const string StyleDictionaryXaml =
@"<ResourceDictionary xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
  <SolidColorBrush x:Key=""ScBtnBg"" Color=""#FF1F2229""/>
  <SolidColorBrush x:Key=""ScBtnHover"" Color=""#FF28303C""/>
  <SolidColorBrush x:Key=""ScBtnDown"" Color=""#FF1A1D24""/>
  <SolidColorBrush x:Key=""ScEdge"" Color=""#FF3A404C""/>
  <SolidColorBrush x:Key=""ScEdgeHover"" Color=""#FF586882""/>
  <SolidColorBrush x:Key=""ScInput"" Color=""#FF262A33""/>
  <SolidColorBrush x:Key=""ScFg"" Color=""#FFE2E5EA""/>
  <SolidColorBrush x:Key=""ScDim"" Color=""#FF9298A3""/>
  <SolidColorBrush x:Key=""ScSel"" Color=""#FF1A3258""/>
  <Style TargetType=""{x:Type Button}"">
    <Setter Property=""Background"" Value=""{StaticResource ScBtnBg}""/>
    <Setter Property=""BorderBrush"" Value=""{StaticResource ScEdge}""/>
    <Setter Property=""Foreground"" Value=""{StaticResource ScFg}""/>
    <Setter Property=""BorderThickness"" Value=""1""/>
    <Setter Property=""Padding"" Value=""10,3,10,3""/>
    <Setter Property=""FontWeight"" Value=""SemiBold""/>
    <Setter Property=""Cursor"" Value=""Hand""/>
    <Setter Property=""SnapsToDevicePixels"" Value=""True""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type Button}"">
          <Border x:Name=""bd"" Background=""{TemplateBinding Background}"" BorderBrush=""{TemplateBinding BorderBrush}"" BorderThickness=""{TemplateBinding BorderThickness}"" CornerRadius=""6"" Padding=""{TemplateBinding Padding}"">
            <ContentPresenter HorizontalAlignment=""{TemplateBinding HorizontalContentAlignment}"" VerticalAlignment=""Center"" RecognizesAccessKey=""False""/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""bd"" Property=""Background"" Value=""{StaticResource ScBtnHover}""/><Setter TargetName=""bd"" Property=""BorderBrush"" Value=""{StaticResource ScEdgeHover}""/></Trigger>
            <Trigger Property=""IsPressed"" Value=""True""><Setter TargetName=""bd"" Property=""Background"" Value=""{StaticResource ScBtnDown}""/></Trigger>
            <Trigger Property=""IsEnabled"" Value=""False""><Setter TargetName=""bd"" Property=""Opacity"" Value=""0.5""/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType=""{x:Type CheckBox}"">
    <Setter Property=""Foreground"" Value=""{StaticResource ScFg}""/>
    <Setter Property=""Cursor"" Value=""Hand""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type CheckBox}"">
          <StackPanel Orientation=""Horizontal"" Background=""Transparent"">
            <Border x:Name=""box"" Width=""14"" Height=""14"" CornerRadius=""3"" Background=""{StaticResource ScInput}"" BorderBrush=""{StaticResource ScEdgeHover}"" BorderThickness=""1"" VerticalAlignment=""Center"">
              <Path x:Name=""mark"" Data=""M2,6 L5,9 L10,3"" Stroke=""#FF68A6FA"" StrokeThickness=""2"" Visibility=""Collapsed""/>
            </Border>
            <ContentPresenter Margin=""6,0,0,0"" VerticalAlignment=""Center"" RecognizesAccessKey=""False""/>
          </StackPanel>
          <ControlTemplate.Triggers>
            <Trigger Property=""IsChecked"" Value=""True""><Setter TargetName=""mark"" Property=""Visibility"" Value=""Visible""/><Setter TargetName=""box"" Property=""BorderBrush"" Value=""#FF68A6FA""/></Trigger>
            <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""box"" Property=""BorderBrush"" Value=""#FF68A6FA""/></Trigger>
            <Trigger Property=""IsEnabled"" Value=""False""><Setter Property=""Opacity"" Value=""0.5""/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType=""{x:Type TextBox}"">
    <Setter Property=""Background"" Value=""{StaticResource ScInput}""/>
    <Setter Property=""Foreground"" Value=""{StaticResource ScFg}""/>
    <Setter Property=""BorderBrush"" Value=""{StaticResource ScEdge}""/>
    <Setter Property=""CaretBrush"" Value=""{StaticResource ScFg}""/>
    <Setter Property=""Padding"" Value=""3,1,3,1""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type TextBox}"">
          <Border x:Name=""bd"" Background=""{TemplateBinding Background}"" BorderBrush=""{TemplateBinding BorderBrush}"" BorderThickness=""1"" CornerRadius=""4"">
            <ScrollViewer x:Name=""PART_ContentHost"" Margin=""{TemplateBinding Padding}"" VerticalAlignment=""Center""/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property=""IsKeyboardFocused"" Value=""True""><Setter TargetName=""bd"" Property=""BorderBrush"" Value=""#FF68A6FA""/></Trigger>
            <Trigger Property=""IsEnabled"" Value=""False""><Setter Property=""Opacity"" Value=""0.5""/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType=""{x:Type ComboBoxItem}"">
    <Setter Property=""Foreground"" Value=""{StaticResource ScFg}""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type ComboBoxItem}"">
          <Border x:Name=""bd"" Background=""Transparent"" Padding=""8,3,8,3""><ContentPresenter/></Border>
          <ControlTemplate.Triggers>
            <Trigger Property=""IsHighlighted"" Value=""True""><Setter TargetName=""bd"" Property=""Background"" Value=""{StaticResource ScSel}""/></Trigger>
            <Trigger Property=""IsSelected"" Value=""True""><Setter TargetName=""bd"" Property=""Background"" Value=""#FF22304A""/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType=""{x:Type ComboBox}"">
    <Setter Property=""Foreground"" Value=""{StaticResource ScFg}""/>
    <Setter Property=""Background"" Value=""{StaticResource ScInput}""/>
    <Setter Property=""BorderBrush"" Value=""{StaticResource ScEdge}""/>
    <Setter Property=""MinHeight"" Value=""22""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type ComboBox}"">
          <Grid>
            <ToggleButton Focusable=""False"" ClickMode=""Press"" IsChecked=""{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}"">
              <ToggleButton.Template>
                <ControlTemplate TargetType=""{x:Type ToggleButton}"">
                  <Border x:Name=""bd"" Background=""#FF262A33"" BorderBrush=""#FF3A404C"" BorderThickness=""1"" CornerRadius=""4"">
                    <Path HorizontalAlignment=""Right"" VerticalAlignment=""Center"" Margin=""0,0,8,0"" Data=""M0,0 L4,4 L8,0 Z"" Fill=""#FF9298A3""/>
                  </Border>
                  <ControlTemplate.Triggers>
                    <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""bd"" Property=""BorderBrush"" Value=""#FF586882""/></Trigger>
                  </ControlTemplate.Triggers>
                </ControlTemplate>
              </ToggleButton.Template>
            </ToggleButton>
            <ContentPresenter IsHitTestVisible=""False"" Margin=""8,3,24,3"" VerticalAlignment=""Center"" HorizontalAlignment=""Left"" Content=""{TemplateBinding SelectionBoxItem}"" ContentTemplate=""{TemplateBinding SelectionBoxItemTemplate}""/>
            <Popup IsOpen=""{TemplateBinding IsDropDownOpen}"" Placement=""Bottom"" AllowsTransparency=""True"" Focusable=""False"" PopupAnimation=""None"">
              <Border Background=""#FF1F2229"" BorderBrush=""#FF3A404C"" BorderThickness=""1"" CornerRadius=""4"" MinWidth=""{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}"" MaxHeight=""{TemplateBinding MaxDropDownHeight}"">
                <ScrollViewer VerticalScrollBarVisibility=""Auto""><StackPanel IsItemsHost=""True"" KeyboardNavigation.DirectionalNavigation=""Contained""/></ScrollViewer>
              </Border>
            </Popup>
          </Grid>
          <ControlTemplate.Triggers>
            <Trigger Property=""IsEnabled"" Value=""False""><Setter Property=""Opacity"" Value=""0.5""/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType=""{x:Type ToolTip}"">
    <Setter Property=""Background"" Value=""#FF1F2229""/>
    <Setter Property=""Foreground"" Value=""{StaticResource ScFg}""/>
    <Setter Property=""BorderBrush"" Value=""{StaticResource ScEdge}""/>
  </Style>
</ResourceDictionary>";

        /// <summary>
        /// Counters raised by ApplyTheme: one per dictionary actually merged and one per caught
        /// exception. Early returns for a missing loader, property or list raise neither counter,
        /// and nothing shown resets them.
        /// </summary>
        internal static int InjectedCount;
        internal static int FailureCount;

        /// <summary>
        /// Cache for FindLoaderMethod. loaderResolved records that a search already ran, so a null
        /// loaderMethod after that means the search found nothing and will not be repeated.
        /// </summary>
        private static MethodInfo loaderMethod;
        private static bool loaderResolved;
        private static MethodInfo FindLoaderMethod() {
            // The flag is set before scanning, so the scan happens at most once. Assemblies loaded
            // after the first call are never searched.
            if (loaderResolved) return loaderMethod; loaderResolved = true;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                try {
                    // Each loaded assembly is asked for the type named by BRo() without throwing.
                    // The first one that exposes a public static BRP() method taking a single
                    // string wins, and exceptions from individual assemblies are skipped.
                    Type loaderType = assembly.GetType(StringResources.BRo(), false);
                    if (loaderType != null) { loaderMethod = loaderType.GetMethod(StringResources.BRP(), BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string) }, null); if (loaderMethod != null) break; }
                } catch { }
            }
            return loaderMethod;
        }
        /// <summary>
        /// Merges a dictionary into the element's resources purely through reflection. The loader
        /// is called with BRp(), the BRQ() property is read from the element, and its BRq() value
        /// must be an IList. Each successful call appends another entry, so calling twice on one
        /// element merges two dictionaries.
        /// </summary>
        internal static void ApplyTheme(System.Windows.FrameworkElement element) {
            if (element == null) return;
            try {
                MethodInfo loader = FindLoaderMethod();
                if (loader == null) return;
                object dictionary = loader.Invoke(null, new object[] { StringResources.BRp() });
                PropertyInfo resourcesProperty = element.GetType().GetProperty(StringResources.BRQ());
                object resources = resourcesProperty != null ? resourcesProperty.GetValue(element, null) : null;
                // A missing property or a null value at either step ends the call quietly without
                // counting a failure.
                if (resources == null) return;
                PropertyInfo mergedProperty = resources.GetType().GetProperty(StringResources.BRq());
                System.Collections.IList merged = mergedProperty != null ? mergedProperty.GetValue(resources, null) as System.Collections.IList : null;
                if (merged == null) return;
                merged.Add(dictionary); InjectedCount++;
            } catch (Exception ex) { FailureCount++; LastError = (ex.InnerException ?? ex).Message;
                try { TraceLog.Write(StringResources.UT(), StringResources.aev(), StringResources.BRR(), StringResources.BRr() + LastError); } catch { }
            }
        }
        /// <summary>
        /// Message of the most recent caught failure, starting as the B() value. A later success
        /// does not clear it.
        /// </summary>
        internal static string LastError = StringResources.B();
    }

    /// <summary>
    /// One card of a guide topic: a title, its ordered steps and an optional note shown beneath
    /// them.
    /// </summary>
    public sealed class GuideSection {
        public string Title = StringResources.B();
        public readonly List<string> Steps = new List<string>();
        public string Note = StringResources.B();
    }

    /// <summary>
    /// A guide topic as listed in the sidebar. Id is what FindTopic and the sidebar chips match on.
    /// </summary>
    public sealed class GuideTopic {
        public string Id = StringResources.B();
        public string Title = StringResources.B();
        public string Summary = StringResources.B();
        public readonly List<GuideSection> Sections = new List<GuideSection>();
    }

    public static class GuideContent {
        public const string HomeTopicId = "inicio";
        public const string AutoTopicId = "auto";
        public const string MceTopicId = "mce";
        public const string NqTopicId = "nq";
        public const string CopierTopicId = "copiador";
        public const string LicenseTopicId = "licencia";
        public const string UpdatesTopicId = "actualizaciones";
        public const string ChartsTopicId = "graficos";
        public const string ContextualTutorialsTopicId = "tutoriales.contextuales";

        /// <summary>
        /// Builds a topic and copies its sections in the order given, which is the order ShowTopic
        /// renders them.
        /// </summary>
        private static GuideTopic Topic(string id, string title, string summary, params GuideSection[] parts) {
            GuideTopic topic = new GuideTopic { Id = id, Title = title, Summary = summary };
            topic.Sections.AddRange(parts);
            return topic;
        }

        private static GuideSection Section(string title, string note, params string[] steps) {
            // A null note is turned into the B() value, so ShowTopic can read Note.Length without
            // a null check.
            GuideSection section = new GuideSection { Title = title, Note = note ?? StringResources.B() };
            section.Steps.AddRange(steps);
            return section;
        }

        /// <summary>
        /// Eight topics, built once when the class is first used. The first entry is the fallback
        /// FindTopic returns, so its position matters. The ids returned by ModuleTopicId, BRT(),
        /// BRs() and BRS(), are the ids of the third, fourth and fifth entries here.
        /// </summary>
        public static readonly GuideTopic[] Topics = new[] {
            Topic(StringResources.BRv(), StringResources.BRW(), StringResources.BRw(),
                Section(StringResources.BRX(), null, StringResources.BRx(), StringResources.BRY()),
                Section(StringResources.BRy(), StringResources.BRZ(), StringResources.BRz(), StringResources.BrA(), StringResources.Bra(), StringResources.BrB()),
                Section(StringResources.Brb(), null, StringResources.BrC(), StringResources.Brc()),
                Section(StringResources.BrD(), null, StringResources.Brd())),

            Topic(StringResources.BrE(), StringResources.Bre(), StringResources.BrF(),
                Section(StringResources.Brf(), null, StringResources.BrG(), StringResources.Brg(), StringResources.BrH()),
                Section(StringResources.Brh(), null, StringResources.BrI(), StringResources.Bri()),
                Section(StringResources.BrJ(), null, StringResources.Brj(), StringResources.BrK())),

            Topic(StringResources.BRT(), StringResources.TL(), StringResources.Brk(),
                Section(StringResources.BrL(), null, StringResources.Brl(), StringResources.BrM()),
                Section(StringResources.Brm(), StringResources.BrN(), StringResources.Brn(), StringResources.BrO()),
                Section(StringResources.Bro(), null, StringResources.BrP(), StringResources.Brp())),

            Topic(StringResources.BRs(), StringResources.NZ(), StringResources.BrQ(),
                Section(StringResources.Brq(), StringResources.BrR(), StringResources.Brr(), StringResources.BrS()),
                Section(StringResources.Brs(), null, StringResources.BrT(), StringResources.Brt()),
                Section(StringResources.BrU(), null, StringResources.Bru(), StringResources.BrV()),
                Section(StringResources.Brv(), null, StringResources.BrW())),

            Topic(StringResources.BRS(), StringResources.CF(), StringResources.Brw(),
                Section(StringResources.BrL(), null, StringResources.BrX()),
                Section(StringResources.Brx(), null, StringResources.BrY(), StringResources.Bry())),

            Topic(StringResources.Bns(), StringResources.Yp(), StringResources.BrZ(),
                Section(StringResources.Brz(), StringResources.BSA(), StringResources.BSa(), StringResources.BSB(), StringResources.BSb(), StringResources.BSC()),
                Section(StringResources.BSc(), null, StringResources.BSD(), StringResources.BSd()),
                Section(StringResources.BSE(), null, StringResources.BSe())),

            Topic(StringResources.xg(), StringResources.XO(), StringResources.BSF(),
                Section(StringResources.BSf(), null, StringResources.BSG(), StringResources.BSg()),
                Section(StringResources.BSH(), null, StringResources.BSh())),

            Topic(StringResources.BSI(), StringResources.BGd(), StringResources.BSi(),
                Section(StringResources.BSJ(), StringResources.BSj(), StringResources.BSK(), StringResources.BSk(), StringResources.BSL())),
        };

        /// <summary>
        /// Linear match on Id. Any id with no match, null included, returns the first topic, so
        /// callers always receive a topic.
        /// </summary>
        public static GuideTopic FindTopic(string id) { foreach (GuideTopic topic in Topics) if (topic.Id == id) return topic; return Topics[0]; }

        public static string ModuleTopicId(VelneFenLib.ScSuiteModule module) {
            // MCEPro maps to the BRs() id and Auto to the BRT() id. Every other value, None
            // included, falls through to the BRS() id.
            switch (module) { case VelneFenLib.ScSuiteModule.MCEPro: return StringResources.BRs(); case VelneFenLib.ScSuiteModule.Auto: return StringResources.BRT(); default: return StringResources.BRS(); }
        }
        public static string ModuleLabel(VelneFenLib.ScSuiteModule module) {
            // None gets the fixed BRu() text. Any other module is wrapped as BRt() + its
            // SuiteLabels name + BRU().
            return module == VelneFenLib.ScSuiteModule.None ? StringResources.BRu() : StringResources.BRt() + SuiteLabels.ModuleName(module) + StringResources.BRU();
        }

        /// <summary>
        /// The context is visible unless the BRV() preference equals WV(). If reading the
        /// preference throws, the context counts as visible.
        /// </summary>
        public static bool ContextVisible { get { try { return ScSuiteUi.Pref(StringResources.BRV()) != StringResources.WV(); } catch { return true; } } }
        /// <summary>
        /// Hiding stores WV(), the one value ContextVisible treats as hidden. Showing stores the
        /// B() value instead.
        /// </summary>
        public static void SetContextVisible(bool visible) { ScSuiteUi.SetPref(StringResources.BRV(), visible ? StringResources.B() : StringResources.WV()); }
    }

    // ===== Help hub window =====
    public sealed class GuideWindow : NinjaTrader.Gui.Tools.NTWindow {
        /// <summary>
        /// Lock and static slot that keep at most one registered help window. closed is set by this
        /// window's Closed handler, so a window that has closed is neither reused nor reported by
        /// T_Current.
        /// </summary>
        private static readonly object sync = new object();
        private static GuideWindow current;
        private bool closed;
        /// <summary>
        /// Id of the topic last shown. ShowTopic sets it from the resolved topic, so it holds a
        /// real topic id even when an unknown id was requested.
        /// </summary>
        private string currentTopicId = StringResources.B();
        private readonly System.Windows.Controls.StackPanel topicList = new System.Windows.Controls.StackPanel();
        private readonly System.Windows.Controls.StackPanel contentPanel = new System.Windows.Controls.StackPanel();
        private readonly System.Windows.Controls.TextBlock headerTitle;
        private readonly System.Windows.Controls.TextBlock headerSummary;
        /// <summary>
        /// Sidebar chips keyed by topic id, which lets ShowTopic mark exactly the chip matching the
        /// current topic as selected.
        /// </summary>
        private readonly Dictionary<string, SelectableChip> topicChips = new Dictionary<string, SelectableChip>();

        public static GuideWindow Open(string topicId) {
            GuideWindow window; lock (sync) window = current;
            // An open window is re-targeted and brought to the front instead of creating a second
            // one. Errors here are swallowed and the existing window is still returned.
            if (window != null && !window.closed) { try { window.ShowTopic(topicId); window.Activate(); } catch { } return window; }
            window = new GuideWindow(); lock (sync) current = window;
            // The topic is rendered before Show, so the window first appears with its content
            // already filled. A failing Show is ignored and the window is still returned.
            window.ShowTopic(topicId); try { window.Show(); } catch { }
            return window;
        }

        /// <summary>
        /// Returns the registered window only while it is open, otherwise null.
        /// </summary>
        internal static GuideWindow T_Current { get { lock (sync) return current != null && !current.closed ? current : null; } }

        private GuideWindow() {
            Caption = StringResources.BSl(); Width = 940; Height = 620;
            // LastChildFill makes the last child added, the scrolling content, take the remaining
            // space. So the header (top) and sidebar (left) must be added before it.
            System.Windows.Controls.DockPanel root = new System.Windows.Controls.DockPanel { Background = ScSuiteWindowBase.BackdropBrush, LastChildFill = true };
            System.Windows.Controls.Border header = new System.Windows.Controls.Border {
                Background = ScSuiteWindowBase.HeaderBrush, BorderBrush = ScSuiteWindowBase.CardEdgeBrush, BorderThickness = new System.Windows.Thickness(0, 0, 0, 1),
                Padding = new System.Windows.Thickness(14, 8, 14, 8) };
            System.Windows.Controls.StackPanel headerStack = new System.Windows.Controls.StackPanel();
            header.Child = headerStack;
            headerTitle = new System.Windows.Controls.TextBlock { FontSize = 16, FontWeight = System.Windows.FontWeights.Bold, Foreground = ScSuiteWindowBase.PrimaryTextBrush };
            headerSummary = new System.Windows.Controls.TextBlock {
                FontSize = 11, Foreground = ScSuiteWindowBase.SecondaryTextBrush, TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 2, 0, 0) };
            headerStack.Children.Add(headerTitle); headerStack.Children.Add(headerSummary);
            System.Windows.Controls.DockPanel.SetDock(header, System.Windows.Controls.Dock.Top);
            root.Children.Add(header);
            System.Windows.Controls.Border sidebar = new System.Windows.Controls.Border {
                Background = ScSuiteWindowBase.HeaderBrush, BorderBrush = ScSuiteWindowBase.CardEdgeBrush, BorderThickness = new System.Windows.Thickness(0, 0, 1, 0),
                Padding = new System.Windows.Thickness(10), Width = 220 };
            sidebar.Child = topicList; System.Windows.Controls.DockPanel.SetDock(sidebar, System.Windows.Controls.Dock.Left);
            root.Children.Add(sidebar);
            foreach (GuideTopic topic in GuideContent.Topics) {
                // The id string is copied into a local, so each chip's click delegate opens its
                // own topic.
                string topicId = topic.Id;
                System.Windows.Controls.TextBlock label = new System.Windows.Controls.TextBlock {
                    Text = topic.Title, FontSize = 11.5, FontWeight = System.Windows.FontWeights.SemiBold,
                    TextWrapping = System.Windows.TextWrapping.Wrap };
                SelectableChip chip = new SelectableChip(label, SelectableChip.CompactStyle, delegate { ShowTopic(topicId); }, topic.Summary).AddLabels(new System.Windows.Controls.TextBlock[] { label });
                chip.Frame.Margin = new System.Windows.Thickness(0, 0, 0, 6); chip.Frame.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                // A repeated id would replace the earlier chip in the dictionary, while both
                // frames would stay in the sidebar.
                topicChips[topicId] = chip; topicList.Children.Add(chip.Frame);
            }
            contentPanel.Margin = new System.Windows.Thickness(14, 10, 14, 10);
            root.Children.Add(ScSuiteWindowBase.WrapInScrollViewer(contentPanel));
            Content = root;
            // Applied to the window itself, so the merged styles reach every control placed inside
            // it.
            ResourceInjector.ApplyTheme(this);
            // current is cleared only if it still points at this window, so closing an older
            // window cannot unregister a newer one.
            this.Closed += delegate { closed = true; lock (sync) if (ReferenceEquals(current, this)) current = null; };
        }

        /// <summary>
        /// Rebuilds the whole content panel on each call: the header shows BSM() plus the topic
        /// title, and each section becomes one card. Any exception is swallowed, which can leave
        /// the panel partly rebuilt.
        /// </summary>
        internal void ShowTopic(string topicId) {
            try {
                GuideTopic topic = GuideContent.FindTopic(topicId); currentTopicId = topic.Id;
                foreach (KeyValuePair<string, SelectableChip> entry in topicChips) entry.Value.Selected = entry.Key == currentTopicId;
                headerTitle.Text = StringResources.BSM() + topic.Title;
                headerSummary.Text = topic.Summary;
                contentPanel.Children.Clear();
                foreach (GuideSection section in topic.Sections) {
                    // The card's title is the section title in invariant upper case. Steps are
                    // added to the body panel that the card exposes.
                    System.Windows.Controls.StackPanel body; System.Windows.Controls.Border card = UiFactory.CreateCard(section.Title.ToUpperInvariant(), out body);
                    card.Margin = new System.Windows.Thickness(0, 0, 0, 10);
                    int stepNumber = 0;
                    foreach (string step in section.Steps)
                        body.Children.Add(new System.Windows.Controls.TextBlock {
                            Text = (section.Steps.Count > 1 ? (++stepNumber) + StringResources.BQf() : StringResources.BSm()) + step, Foreground = ScSuiteWindowBase.PrimaryTextBrush, FontSize = 12,
                            TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 2, 0, 2) });
                    // A non-empty note is added after the steps in the warning brush with extra
                    // top margin.
                    if (section.Note.Length > 0) body.Children.Add(new System.Windows.Controls.TextBlock {
                        Text = section.Note, Foreground = ScSuiteWindowBase.WarningBrush, FontSize = 11.5, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 6, 0, 0) });
                    contentPanel.Children.Add(card);
                }
            } catch { }
        }

        /// <summary>
        /// Read-only views of the current topic id, the header text and the number of cards, which
        /// equals the section count of the shown topic.
        /// </summary>
        internal string T_Topic { get { return currentTopicId; } }
        internal string T_Head { get { return headerTitle.Text; } }
        internal int T_Parts { get { return contentPanel.Children.Count; } }
    }
}
