/*
 * Builds and refreshes the main window's two header bars: a top row with a two-way section switch
 * and a reset button, and a step bar that shows either clickable step tabs or numbered progress
 * circles, plus a row of status cards. Nearly every choice depends on HasValidInstall, which
 * checks saved settings keyed by a device key; it decides which steps are offered, whether the
 * switch is enabled, and which cards and titles appear. BuildHeader must run before RefreshView,
 * because it creates infoRow, resetButton, topBar and stepBar, which RefreshView then
 * updates on each step change.
 */
using System;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace App;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// When ErrorMessage is set, the result depends only on whether it ends with ea(). Otherwise
    /// the key is the session title, falling back to the HJ() setting. The result is true only when
    /// an aC()+key setting exists and the Dm()+key setting is not Ca(). A null key gives false.
    /// </summary>
    private bool HasValidInstall() => ErrorMessage != null ? !ErrorMessage.EndsWith(Localization.Strings.ea()) : (session?.Title() ?? ConfigFile.ReadSetting(Localization.Strings.HJ())) is { } deviceKey && ConfigFile.ReadSetting(Localization.Strings.aC() + deviceKey) != null && ConfigFile.ReadSetting(Localization.Strings.Dm() + deviceKey) != Localization.Strings.Ca();
    /// <summary>
    /// These six steps are the ones shown as tabs in manage mode; RefreshView uses this test to
    /// choose tabs over progress circles.
    /// </summary>
    private static bool IsMainStep(Step step) => step == Step.Library || step == Step.Routes || step == Step.Activities || step == Step.Beacon || step == Step.Pois || step == Step.Planner;
    /// <summary>
    /// Extends the main steps with Welcome and MyWatch.
    /// </summary>
    private static bool IsNavigableStep(Step step) => step == Step.Welcome || IsMainStep(step) || step == Step.MyWatch;
    private (Control chrome, Control bar) BuildHeader()
    {
        // Only the exact HK() value restores Tactical; a missing or different value leaves
        // currentSection unchanged.
        if (ConfigFile.ReadSetting(Localization.Strings.Hj()) == Localization.Strings.HK())
        {
            currentSection = Section.Tactical;
        }
        // Index 1 means Tactical and index 0 the other section; the brush arrays are indexed the
        // same way, so index 1 is drawn amber.
        infoRow = new(new[] { Localization.Strings.Hk(), Localization.Strings.HL() }, currentSection == Section.Tactical ? 1 : 0, 34, 12) { Width = 230, selectedBackgrounds = new IBrush[] { Palette.Green, Palette.Amber }, selectedForegrounds = new IBrush[] { Palette.Moss, Palette.DarkAmber } };
        infoRow.Refresh();
        infoRow.AddSelectionChanged(OnSectionSelected);
        resetButton = new(Localization.Strings.Hl(), false, 104, null, null, false);
        resetButton.Clicked += Reset;
        // Column 0 holds topBarTitle, column 1 the switch and column 2 the reset button, matching
        // the SetColumn calls below.
        Grid grid = new() { ColumnDefinitions = new(Localization.Strings.HM()), ColumnSpacing = 14, Margin = new(36, 0) };
        grid.Children.Add(topBarTitle);
        Grid.SetColumn(infoRow, 1);
        grid.Children.Add(infoRow);
        Grid.SetColumn(resetButton, 2);
        grid.Children.Add(resetButton);
        topBar = new() { Height = 58, Background = Palette.DeepGreen, BorderBrush = new SolidColorBrush(Color.FromRgb(16, 37, 26)), BorderThickness = new(0, 0, 0, 1), Child = grid };
        stepBar = new() { Height = 46, Background = Palette.Forest, BorderBrush = Palette.BorderSubtle, BorderThickness = new(0, 0, 0, 1), Child = stepBarPanel };
        // Both bars dock to the top, so the caller's insertion order decides which one sits above
        // the other.
        DockPanel.SetDock(topBar, Dock.Top); DockPanel.SetDock(stepBar, Dock.Top);
        return (topBar, stepBar);
    }
    private void SetSection(Section section)
    {
        // Saves the choice so BuildHeader restores it at the next start; it does not redraw, so
        // callers must still refresh the view.
        currentSection = section; ConfigFile.SaveSetting(Localization.Strings.Hj(), section == Section.Tactical ? Localization.Strings.HK() : Localization.Strings.Hm());
    }
    /// <summary>
    /// Without a valid install the section is ignored and five steps are offered. With one,
    /// Tactical offers Planner, Pois, Activities and the other section offers Library, Routes,
    /// Activities, Beacon. Planner is therefore reachable only with a valid install.
    /// </summary>
    private Step[] GetStepsFor(Section section) => !HasValidInstall()
        ? new[] { Step.Library, Step.Routes, Step.Activities, Step.Beacon, Step.Pois }
        : section == Section.Tactical
            ? new[] { Step.Planner, Step.Pois, Step.Activities }
        : new[] { Step.Library, Step.Routes, Step.Activities, Step.Beacon };
    private static string GetStepLabel(Step step) => step switch { Step.Planner => Localization.Strings.fU(), Step.Library => Localization.Strings.g(), Step.Pois => Localization.Strings.Dt(), _ => step.ToString() };
    private void NavigateTo(Step step)
    {
        // With a valid install, a step outside the current section's list switches the section
        // first. For example, going to Routes while on Tactical selects Acquire. Without an
        // install the list ignores the section, so no switch is needed.
        if (HasValidInstall() && Array.IndexOf(GetStepsFor(currentSection), step) < 0)
        {
            SetSection(step == Step.Planner || step == Step.Pois ? Section.Tactical : Section.Acquire);
        }
        // History is reset so Welcome is the only step to go back to from here.
        currentFlow = Flow.Manage; stepHistory.Clear(); stepHistory.Push(Step.Welcome); SetStep(step);
    }
    private void Reset()
    {
        // Ignored while installing, so a running install is not cancelled.
        if (isBusy)
        {
            return;
        }
        cancelSource?.Cancel(); stepHistory.Clear(); currentFlow = Flow.None; hasChanges = false; installPath = null; chosenMap = null; hasPendingCode = isBusy = false; SetStep(Step.Welcome);
    }
    private void RefreshView()
    {
        // Tabs are drawn only for a main step in the Manage flow; every other state falls through
        // to the progress circles or a hidden bar.
        bool inManage = IsMainStep(currentStep) && currentFlow == Flow.Manage;
        topBarTitle.Text = inManage && HasValidInstall() ? currentSection == Section.Tactical ? Localization.Strings.Hn() : Localization.Strings.HN() : Localization.Strings.bb();
        // Amber is chosen by comparing the text just set, so it applies only to the Tactical
        // footer.
        topBarTitle.Foreground = topBarTitle.Text == Localization.Strings.Hn() ? Palette.Amber : Palette.TextPrimary;
        // The switch shows on Welcome, on Choose or with tabs, but stays disabled until an install
        // is valid.
        infoRow.IsVisible = ((currentStep == Step.Welcome) || currentStep == Step.Choose) | inManage;
        infoRow.SetDisabled(!HasValidInstall());
        infoRow.SetSelectedIndex(currentSection == Section.Tactical ? 1 : 0);
        resetButton.IsVisible = currentStep != Step.Welcome;
        stepBarPanel.Children.Clear(); stepBarPanel.Margin = new(inManage && currentFlow == Flow.Manage ? 20 : 36, 0, 0, 0);
        if (inManage)
        {
            stepOrder = GetStepsFor(currentSection);
            // Underlines the current tab in amber only for Tactical with a valid install, and in
            // cyan otherwise.
            IBrush accent = HasValidInstall() && currentSection == Section.Tactical ? Palette.Amber : Palette.AccentCyan;
            foreach (var step in stepOrder)
            {
                var hover = new StepTab { Owner = this, IsCurrent = step == currentStep };
                // Pois gets the HO() suffix while there is no valid install; every other label
                // gets f().
                hover.Label = Palette.CreateText(GetStepLabel(step).ToUpperInvariant() + (step == Step.Pois && !HasValidInstall() ? Localization.Strings.HO() : Localization.Strings.f()), hover.IsCurrent ? Palette.TextPrimary : Palette.TextMuted, 11.5, FontWeight.SemiBold, false);
                hover.Label.LetterSpacing = 2; hover.Label.VerticalAlignment = VerticalAlignment.Center;
                var tab = new Border { Padding = new(16, 0), BorderBrush = hover.IsCurrent ? accent : Brushes.Transparent, BorderThickness = new(0, 0, 0, 3), Background = Brushes.Transparent, Child = hover.Label, Cursor = new Cursor(StandardCursorType.Hand) };
                hover.Step = step;
                // StepTab keeps the tab's step and label, so its release handler knows
                // which step was clicked.
                tab.PointerEntered += hover.OnPointerEnter; tab.PointerExited += hover.OnPointerLeave; tab.PointerReleased += hover.OnPointerReleased;
                stepBarPanel.Children.Add(tab);
            }
            stepBar.IsVisible = true;
        }
        else if (currentFlow != Flow.None && currentFlow != Flow.MyWatch && currentStep != Step.Choose && currentStep != Step.Welcome)
        {
            // Steps before activeIndex count as done and the step at it as active. With
            // activeIndex 1, circle one shows Ho() in green, circle two is cyan with 2, and circle
            // three is muted with 3.
            var steps = GetFlowSteps(); int activeIndex = GetStepIndex();
            for (int index = 0; index < steps.Length; index++)
            {
                bool isActive = index == activeIndex, isDone = index < activeIndex;
                var stepLabel = Palette.CreateText(steps[index], isActive ? Palette.TextPrimary : isDone ? Palette.Green : Palette.TextMuted, 14, FontWeight.SemiBold, false); stepLabel.VerticalAlignment = VerticalAlignment.Center;
                stepBarPanel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new(0, 0, 20, 0), VerticalAlignment = VerticalAlignment.Center, Children = { new Border { Width = 22, Height = 22, CornerRadius = new(11), Background = isActive ? Palette.AccentCyan : isDone ? Palette.Green : Palette.Surface, BorderBrush = isActive ? Palette.AccentCyan : isDone ? Palette.Green : Palette.BorderSubtle, BorderThickness = new(1.4), Child = new TextBlock { Text = isDone ? Localization.Strings.Ho() : (index + 1).ToString(), FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = isActive | isDone ? Palette.TealDeep : Palette.TextDim, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } }, stepLabel } });
            }
            stepBar.IsVisible = true;
        }
        else stepBar.IsVisible = false;
        // The status cards are cleared and rebuilt on every refresh.
        BuildStatusPanel();
        Title = HasValidInstall() ? Localization.Strings.DD() : Localization.Strings.aa();
        if (actionText is not null) actionText.Text = HasValidInstall() ? Localization.Strings.DE() : Localization.Strings.bB();
    }
    private void BuildStatusPanel()
    {
        statusCardsPanel.Children.Clear(); statusCardsPanel.Spacing = 10;
        // The same BrushSet is passed by ref to each BuildCard, so any change BuildCard makes
        // carries over to the following cards.
        var brushes = new BrushSet { PrimaryBrush = new SolidColorBrush(Color.FromArgb(190, 11, 29, 18)), AccentBrush = new SolidColorBrush(Color.FromArgb(60, 162, 189, 168)) };
        var current = session;
        if (current is not null)
        {
            // HasError true gives the green Hp() card; false gives the amber HP() card.
            statusCardsPanel.Children.Add(BuildCard(current.HasError() ? Localization.Strings.Hp() : Localization.Strings.HP(), current.HasError() ? Palette.Green : Palette.Amber, CreateDot(current.HasError() ? Palette.Green : Palette.Amber), null, null, ref brushes));
        }
        // A valid install adds a gold badge with a gradient icon. Otherwise a dim HR() card takes
        // its place.
        if (HasValidInstall())
        {
            var gold = new SolidColorBrush(Color.FromRgb(245, 197, 66));
            var iconFill = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative) };
            iconFill.GradientStops.Add(new GradientStop(Color.FromRgb(255, 224, 138), 0));
            iconFill.GradientStops.Add(new GradientStop(Color.FromRgb(217, 154, 30), 1));
            var icon = new Viewbox { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center, Child = new Canvas { Width = 24, Height = 24, Children = { new Avalonia.Controls.Shapes.Path { Fill = iconFill, Data = Geometry.Parse(Localization.Strings.HQ()) } } } };
            var badgeFill = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative) };
            badgeFill.GradientStops.Add(new GradientStop(Color.FromArgb(42, 245, 197, 66), 0));
            badgeFill.GradientStops.Add(new GradientStop(Color.FromArgb(14, 245, 197, 66), 1));
            statusCardsPanel.Children.Add(BuildCard(Localization.Strings.Hq(), gold, icon, badgeFill, new SolidColorBrush(Color.FromArgb(115, 245, 197, 66)), ref brushes));
        }
        else
        {
            statusCardsPanel.Children.Add(BuildCard(Localization.Strings.HR(), Palette.TextDim, CreateDot(Palette.TextDim), null, null, ref brushes));
        }
        // While ErrorMessage is set, the fixed eM() text replaces the saved version.
        string? version = ErrorMessage != null ? Localization.Strings.eM() : ConfigFile.ReadSetting(Localization.Strings.cw());
        // The label falls back from release to channel, then name, then BQ(), and is Hr() with no
        // session.
        string label = current is not null ? (current.CurrentRelease()?.a ?? current.Channel() ?? current.Name() ?? Localization.Strings.BQ()).ToUpperInvariant() : Localization.Strings.Hr();
        // The version is appended only when a session exists and the version matches the cX()
        // pattern.
        if (current is not null && version is not null && Regex.IsMatch(version, Localization.Strings.cX()))
        {
            label += $"{Localization.Strings.Dg()}{version}";
        }
        statusCardsPanel.Children.Add(BuildCard(label, Palette.TextMuted, null, null, null, ref brushes));
    }
    private (string main, string sub) GetStatusTexts()
    {
        // GetPendingUpdateVersion is called only for a session whose HasError and IsInstalled are both
        // true; every other case gets f().
        string statusText = session is { } current && current.HasError() && current.IsInstalled() ? GetPendingUpdateVersion() : Localization.Strings.f();
        // The checks run in order, so each later branch can assume a session exists, HasError is
        // true and IsInstalled is true.
        if (session == null) return (Localization.Strings.HS(), Localization.Strings.Hs());
        if (!session.HasError()) return (Localization.Strings.HT(), Localization.Strings.Ht());
        if (!session.IsInstalled()) return (Localization.Strings.HT(), Localization.Strings.HU());
        if (statusText.Length > 0) return (Localization.Strings.Hu(), Localization.Strings.HV());
        return (Localization.Strings.Hv(), HasValidInstall() ? Localization.Strings.Hw() : Localization.Strings.HW());
    }
}
