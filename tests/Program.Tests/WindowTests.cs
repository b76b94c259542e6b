/*
 * Drives MainWindow in the headless application. The helpers open a fresh window, click the middle
 * of a control, and find a control by the exact text of a TextBlock inside it. The tests read and
 * set private fields through the Window extension helpers to check how the steps and the flow
 * change.
 */
using System.Linq;
using App;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Xunit;

namespace Program.Tests;

public class WindowTests
{
    /// <summary>
    /// Holds the window of the test before, so the next Open can close it.
    /// </summary>
    private static MainWindow last;

    /// <summary>A new window on Welcome; the window of the test before is closed, so its timers stop.</summary>
    internal static MainWindow Open()
    {
        last?.Close();
        // Clearing the stored user name keeps a name saved by an earlier test out of this window's
        // greeting.
        ConfigFile.SaveSetting(Localization.Strings.UserNameKey(), null);
        last = new MainWindow();
        last.Show();
        return last;
    }

    /// <summary>Presses and releases the left button over the middle of the control, as a user's click.</summary>
    internal static void Click(MainWindow window, Control control)
    {
        // TranslatePoint returns null for a control outside the window's tree; the ! assumes the
        // control is shown in it.
        Point centre = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
    }

    /// <summary>
    /// Returns the first T that contains a TextBlock with exactly this text; First throws when none
    /// exists.
    /// </summary>
    internal static T Find<T>(Control root, string text) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().First(c => c.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    [AvaloniaFact]
    public void StartsOnWelcomeWithTheDashboard()
    {
        var window = Open();
        Assert.Equal(Step.Welcome, window.Get<Step>("currentStep"));
        var content = (Control)window.Get<ContentControl>("contentHost").Content!;
        // The dashboard on Welcome holds eight option cards and a single action card.
        Assert.Equal(8, content.GetLogicalDescendants().OfType<OptionCard>().Count());
        Assert.Single(content.GetLogicalDescendants().OfType<ActionCard>());
    }

    [AvaloniaFact]
    public void InstallTileLeadsToOnboardAndBackReturnsToWelcome()
    {
        var window = Open();
        var content = (Control)window.Get<ContentControl>("contentHost").Content!;
        Click(window, Find<OptionCard>(content, Localization.Strings.db()));
        Assert.Equal(Step.Onboard, window.Get<Step>("currentStep"));
        Assert.Equal(Flow.Install, window.Get<Flow>("currentFlow"));
        Click(window, window.Get<Control>("backButton"));
        Assert.Equal(Step.Welcome, window.Get<Step>("currentStep"));
    }

    [AvaloniaFact]
    public void TheStepListOfTheManageFlowGoesToTheClickedPage()
    {
        var window = Open();
        window.Call("NavigateTo", Step.Routes);
        var steps = window.Get<StepIndicator>("progressHost");
        Assert.True(steps.IsVisible);
        // The third entry of the manage flow's step list leads to Activities.
        Click(window, (Control)steps.Children[2]);
        Assert.Equal(Step.Activities, window.Get<Step>("currentStep"));
    }

    [AvaloniaFact]
    public void NameGivenOnOnboardIsStoredAndGreetsAfterARestart()
    {
        var window = Open();
        window.Call("StartInstallFlow");
        var box = window.Get<TextBox>("userNameBox");
        box.Text = "Ana";
        box.Focus();
        // Enter in the name box moves on from Onboard to Connect and stores the name.
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Assert.Equal(Step.Connect, window.Get<Step>("currentStep"));
        window.Close();

        // This window is made directly rather than through Open, so the stored name is not cleared
        // before it is shown.
        var again = new MainWindow();
        again.Show();
        var card = ((Control)again.Get<ContentControl>("contentHost").Content!).GetLogicalDescendants().OfType<ActionCard>().Single();
        // The greeting shows the stored name in upper case.
        Assert.Contains(card.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text != null && t.Text.Contains("ANA"));
        again.Close();
    }

    [AvaloniaFact]
    public void InstallFlowStepsDependOnOnboardingAndTheChosenMap()
    {
        var window = Open();
        window.Set("currentFlow", Flow.Install);
        window.Set("currentStep", Step.ChooseMap);
        // Fields are set directly, with no navigation, so only the step list logic is involved.
        Assert.Equal(6, window.Call<string[]>("GetFlowSteps").Length);
        Assert.Equal(2, window.Call<int>("GetStepIndex"));

        window.Set("hasChanges", true);
        window.Set("isOnboarding", true);
        // Onboarding with changes adds one step, and ChooseMap moves from index 2 to index 3.
        Assert.Equal(7, window.Call<string[]>("GetFlowSteps").Length);
        Assert.Equal(3, window.Call<int>("GetStepIndex"));

        window.Set("installPath", "update");
        Assert.Equal(6, window.Call<string[]>("GetFlowSteps").Length);
        // With installPath set to update, ChooseMap is not in the list, so its index is -1.
        Assert.Equal(-1, window.Call<int>("GetStepIndex"));
        window.Set("currentStep", Step.Done);
        // Done gets index 6, equal to the number of steps rather than the last index, 5.
        Assert.Equal(6, window.Call<int>("GetStepIndex"));
    }
}
