/*
 * Builds three Avalonia controls for guided screens, each assembling its visual tree in code from
 * Theme brushes, icons and text helpers. StepIndicator rebuilds one row per label whenever
 * SetSteps is called and, when interactive, passes the clicked zero-based index to its step
 * handlers. OptionCard is fixed at construction, swaps its border brush on pointer enter and exit,
 * and runs its activation handlers on release. StatusBadge keeps a current state, redraws its
 * circle on each ApplyState call and runs a timer that rotates the busy arc only while Running.
 * Handlers are added and removed through lock-free compare-and-swap loops rather than events.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Localization;
using System;
using System.Collections.Generic;
using System.Threading;

namespace App;

// Step indicator: numbered circles, green when complete, cyan when current.
internal sealed class StepIndicator : Avalonia.Controls.StackPanel
{
    /// <summary>
    /// Multicast list of step-click handlers; null until the first handler is added, and null again
    /// after the last one is removed.
    /// </summary>
    private Action<int>? stepSelected;
    /// <summary>
    /// Read only inside SetSteps, so it must be set before SetSteps is called; changing it later
    /// takes effect only on the next rebuild.
    /// </summary>
    public bool IsInteractive;
    /// <summary>
    /// Combines the handler onto the snapshot last read and retries when another thread replaced
    /// the list in between, so no concurrent add is lost. On the first add the snapshot is null and
    /// Delegate.Combine simply returns the handler.
    /// </summary>
    public void AddStepSelected(Action<int> handler)
    {
        Action<int>? current = stepSelected;
        Action<int> expected;
        do
        {
            expected = current!;
            Action<int> combined = (Action<int>)Delegate.Combine(expected, handler);
            current = Interlocked.CompareExchange(ref stepSelected, combined, expected);
        } while (current != expected);
    }

    /// <summary>
    /// Mirror of AddStepSelected using Delegate.Remove; removing the last handler leaves the field
    /// null, and removing a handler that was never added leaves the list unchanged.
    /// </summary>
    public void RemoveStepSelected(Action<int> handler)
    {
        Action<int>? current = stepSelected;
        Action<int> expected;
        do
        {
            expected = current!;
            Action<int> removed = (Action<int>)Delegate.Remove(expected, handler);
            current = Interlocked.CompareExchange(ref stepSelected, removed, expected);
        } while (current != expected);
    }

    public StepIndicator()
    {
        Spacing = 2;
    }

    /// <summary>
    /// Discards all previous rows and builds one per label. Steps before currentStep count as done,
    /// the one equal to it as current, the rest as pending. With four labels and currentStep 2,
    /// steps 0 and 1 show a check, step 2 shows a cyan "3" on a tinted row, and step 3 a muted "4".
    /// A currentStep at or past the label count marks every step done; a negative one marks none.
    /// </summary>
    public void SetSteps(string[] labels, int currentStep)
    {
        Children.Clear();
        for (int index = 0; index < labels.Length; index++)
        {
            int step = index;
            bool isDone = step < currentStep;
            bool isCurrent = step == currentStep;
            Avalonia.Controls.Border item;
            // Done circles show a white check instead of the one-based number; only the current
            // step gets the dark number on a cyan fill.
            Avalonia.Controls.Border circle = new()
            {
                Width = 24,
                Height = 24,
                CornerRadius = new Avalonia.CornerRadius(12),
                Background = ((isDone ? Palette.Green : isCurrent ? Palette.AccentCyan : Palette.Surface)),
                BorderBrush = ((isDone ? Palette.Green : isCurrent ? Palette.AccentCyan : Palette.BorderSubtle)),
                BorderThickness = new Avalonia.Thickness(1.5),
                Child = isDone ? Palette.CreateIcon(Palette.Ico.Check, 14, Avalonia.Media.Brushes.White, 3) :
                                            new Avalonia.Controls.TextBlock
                                            {
                                                Text = (index + 1).ToString(),
                                                FontSize = 11.5,
                                                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                                                Foreground = (isCurrent ? Palette.TealDeep : Palette.TextMuted),
                                                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                                                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                                            }
            };
            Avalonia.Controls.Border container = new()
            {
                Padding = new Avalonia.Thickness(8, 6),
                CornerRadius = new Avalonia.CornerRadius(8),
                Background = (isCurrent ? Palette.TealSurface : Avalonia.Media.Brushes.Transparent)
            };
            Avalonia.Controls.StackPanel row = new()
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 12,
                Children =
                {
                    circle,
                    new Avalonia.Controls.TextBlock(){ Text = labels[index], FontSize = 13.5, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        FontWeight = isCurrent ? Avalonia.Media.FontWeight.SemiBold : Avalonia.Media.FontWeight.Normal, Foreground = (isCurrent ? Palette.TextPrimary : isDone ? Palette.TextPrimary : Palette.TextMuted) }
                }
            };
            container.Child = row;
            item = container;
            // Per-iteration copy, so each click handler reports its own zero-based index rather
            // than the loop's final value.
            int selectedIndex = step;
            if (IsInteractive)
            {
                item.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
                // The lambda reads the field at click time, so handlers added after SetSteps still
                // receive clicks; rows made by a later SetSteps are new elements with their own
                // subscriptions.
                item.PointerReleased += (sender, e) => stepSelected?.Invoke(selectedIndex);
            }
            Children.Add(item);
        }
    }
}

/// <summary>
/// Clickable card with an icon badge, upper-cased title, caption and round arrow badge laid out in
/// a three-column grid. The highlighted variant gets a diagonal gradient, a cyan-tinted border and
/// a filled arrow badge. Handlers added through AddActivated run when a pointer button is released
/// over the card.
/// </summary>
internal sealed class OptionCard : Avalonia.Controls.Border
{
    private Action? activated;
    /// <summary>
    /// Same compare-and-swap registration as the step indicator: combine onto the last read
    /// snapshot and retry until no other thread replaced it in between.
    /// </summary>
    public void AddActivated(Action handler)
    {
        Action? current = activated;
        Action expected;
        do
        {
            expected = current!;
            Action combined = (Action)Delegate.Combine(expected, handler);
            current = Interlocked.CompareExchange(ref activated, combined, expected);
        } while (current != expected);
    }

    /// <summary>
    /// Removes the handler the same way; the field returns to null once the last handler is gone.
    /// </summary>
    public void RemoveActivated(Action handler)
    {
        Action? current = activated;
        Action expected;
        do
        {
            expected = current!;
            Action removed = (Action)Delegate.Remove(expected, handler);
            current = Interlocked.CompareExchange(ref activated, removed, expected);
        } while (current != expected);
    }

    public OptionCard(Palette.Ico icon, string title, string caption, bool highlighted = false)
    {
        Avalonia.Media.IBrush background;
        Avalonia.Controls.Border iconBadge;
        Avalonia.Controls.StackPanel textColumn;
        Avalonia.Controls.Border arrowBadge;
        Avalonia.Controls.Grid layout;
        Avalonia.Media.IBrush brush;
        if (highlighted)
        {
            // Both points are in relative units, so the gradient runs from the card's top-left to
            // its bottom-right corner whatever its size.
            Avalonia.Media.LinearGradientBrush gradient = new()
            {
                StartPoint = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Relative),
                EndPoint = new Avalonia.RelativePoint(1, 1, Avalonia.RelativeUnit.Relative),
                GradientStops =
                {
                    new Avalonia.Media.GradientStop(Avalonia.Media.Color.FromRgb(22, 52, 50), 0),
                    new Avalonia.Media.GradientStop(Avalonia.Media.Color.FromRgb(14, 33, 26), 1)
                }
            };
            brush = gradient;
        }
        else
        {
            brush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(12, 23, 17), 1.0);
        }
        background = brush;
        // Despite its name this is the resting border colour; PointerExited restores it, while
        // PointerEntered sets a stronger cyan border.
        Avalonia.Media.IBrush hoverBrush = highlighted ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(100, 34, 211, 238), 1.0) : new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(34, 162, 189, 168), 1.0);
        base.Background = background;
        base.BorderBrush = hoverBrush;
        base.BorderThickness = new Avalonia.Thickness(1);
        base.CornerRadius = new Avalonia.CornerRadius(16);
        base.Padding = new Avalonia.Thickness(20, 14);
        base.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
        base.MinHeight = 84;
        Avalonia.Controls.Border iconBorder = new()
        {
            Width = 40,
            Height = 40,
            CornerRadius = new Avalonia.CornerRadius(12),
            Background = Palette.TealSurface,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Child = Palette.CreateIcon(icon, 20, Palette.AccentCyan, 2)
        };
        iconBadge = iconBorder;
        Avalonia.Controls.TextBlock titleText = new()
        {
            Text = title.ToUpperInvariant(),
            FontFamily = UiFonts.UiFont,
            FontSize = 26,
            Foreground = Palette.TextPrimary,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
        };
        Avalonia.Controls.StackPanel column = new()
        {
            Spacing = 2,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Children = { titleText, Palette.CreateText(caption, Palette.TextMuted, 12.5, FontWeight.Normal, true) }
        };
        textColumn = column;
        Avalonia.Controls.Border arrowBorder = new()
        {
            Width = 36,
            Height = 36,
            CornerRadius = new Avalonia.CornerRadius(18),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Background = (highlighted ? Palette.AccentCyan : Avalonia.Media.Brushes.Transparent),
            BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(60, 162, 189, 168), 1.0),
            BorderThickness = new Avalonia.Thickness(highlighted ? 0 : 1),
            Child = new Avalonia.Controls.TextBlock(){ Text = Strings.IN(), FontSize = 17, Foreground = (highlighted ? Palette.TealDeep : Palette.TextPrimary), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }
        };
        arrowBadge = arrowBorder;
        // Children are placed by column: the icon badge stays in the default column 0, and the two
        // SetColumn calls below move the text and arrow into columns 1 and 2.
        Avalonia.Controls.Grid grid = new()
        {
            ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions(Strings.DK()),
            ColumnSpacing = 16,
            Children =
            {
                iconBadge,
                textColumn,
                arrowBadge
            }
        };
        Avalonia.Controls.Grid.SetColumn(textColumn, 1);
        Avalonia.Controls.Grid.SetColumn(arrowBadge, 2);
        layout = grid;
        base.Child = layout;
        // A new brush is created on every enter; exiting puts back the brush chosen for this
        // card's variant.
        base.PointerEntered += (sender, e) => BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(140, 34, 211, 238), 1.0);
        base.PointerExited += (sender, e) => BorderBrush = hoverBrush;
        // Invokes whatever handlers are registered at the moment of release; with none registered,
        // nothing runs.
        base.PointerReleased += (sender, e) => activated?.Invoke();
    }
}

// Small status badge: waiting ring, spinner while running, check or cross when finished.
internal sealed class StatusBadge : Avalonia.Controls.Grid
{
    /// <summary>
    /// Visual states of the badge; ApplyState maps each one to a look for the indicator circle.
    /// </summary>
    public enum StatusBadgeState
    {
        Waiting,
        Running,
        Done,
        Failed
    }

    /// <summary>
    /// The 30-pixel circle whose fill, border and child change with state; in Running its child is
    /// the rotating arc.
    /// </summary>
    private readonly Avalonia.Controls.Border indicator;
    private readonly Avalonia.Controls.TextBlock titleText;
    private readonly Avalonia.Controls.TextBlock subtitleText;
    private readonly Avalonia.Threading.DispatcherTimer spinTimer;
    /// <summary>
    /// Rotation in degrees, kept from 0 to 359 by the tick handler and not reset between runs, so a
    /// restarted spinner resumes from where it stopped.
    /// </summary>
    private double spinAngle;
    private StatusBadgeState state;
    public void SetSubtitle(string text)
    {
        subtitleText.Text = text;
    }

    public StatusBadgeState GetState()
    {
        return state;
    }

    /// <summary>
    /// Private, so the stored state changes only through ApplyState, which keeps it in step with
    /// the drawn indicator.
    /// </summary>
    private void SetState(StatusBadgeState value)
    {
        state = value;
    }

    public StatusBadge(string title)
    {
        Avalonia.Controls.Border circle = new()
        {
            Width = 30,
            Height = 30,
            CornerRadius = new Avalonia.CornerRadius(15),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top
        };
        indicator = circle;
        // The circle stays in the default column 0; the text column is moved to column 1 below.
        base.ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions(Strings.dp());
        base.ColumnSpacing = 14;
        titleText = Palette.CreateText(title, Palette.TextPrimary, 14, FontWeight.SemiBold, true);
        subtitleText = Palette.CreateText(Strings.f(), Palette.TextMuted, 12.5, FontWeight.Normal, true);
        Avalonia.Controls.StackPanel column = new()
        {
            Spacing = 2,
            Children = { titleText, subtitleText }
        };
        Avalonia.Controls.StackPanel textColumn = column;
        Children.Add(indicator);
        Avalonia.Controls.Grid.SetColumn(textColumn, 1);
        Children.Add(textColumn);
        // Each 40 ms tick adds 12 degrees, so one full turn takes 30 ticks, or 1.2 seconds; from
        // 348 the next tick gives 360 % 360 = 0.
        spinTimer = new Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(40)
        };
        spinTimer.Tick += (sender, e) =>
        {
            spinAngle = (spinAngle + 12) % 360;
            // Rotates whatever control sits in the circle; because the timer runs only in Running,
            // that is the arc placed there.
            if (indicator!.Child is Avalonia.Controls.Control spinner)
            {
                spinner.RenderTransform = new Avalonia.Media.RotateTransform(spinAngle);
            }
        };
        // Starts in Waiting, so the circle shows an empty ring before any caller sets a state.
        ApplyState(StatusBadgeState.Waiting);
    }

    /// <summary>
    /// Stores the new state, then redraws the circle for it. The timer is stopped first, so only
    /// the Running branch, which restarts it, leaves the spinner ticking; calling it twice with
    /// Running replaces the arc and keeps spinning from the saved angle.
    /// </summary>
    public void ApplyState(StatusBadgeState value)
    {
        SetState(value);
        spinTimer.Stop();
        subtitleText.Foreground = Palette.TextMuted;
        switch (value)
        {
            case StatusBadgeState.Waiting:
                {
                    indicator.Background = Avalonia.Media.Brushes.Transparent;
                    indicator.BorderBrush = Palette.BorderSubtle;
                    indicator.BorderThickness = new Avalonia.Thickness(2);
                    // Clearing the child removes any arc, check or cross left by an earlier state.
                    indicator.Child = null;
                    break;
                }
            case StatusBadgeState.Running:
                {
                    indicator.Background = Avalonia.Media.Brushes.Transparent;
                    indicator.BorderThickness = new Avalonia.Thickness(0);
                    Avalonia.Controls.Border target = indicator;
                    Avalonia.Controls.Shapes.Arc arc = new()
                    {
                        Width = 30,
                        Height = 30,
                        Stroke = Palette.AccentCyan,
                        StrokeThickness = 3,
                        StartAngle = 0,
                        SweepAngle = 270,
                        StrokeLineCap = Avalonia.Media.PenLineCap.Round
                    };
                    target.Child = arc;
                    spinTimer.Start();
                    break;
                }
            case StatusBadgeState.Done:
                {
                    indicator.Background = Palette.Green;
                    indicator.BorderThickness = new Avalonia.Thickness(0);
                    indicator.Child = Palette.CreateIcon(Palette.Ico.Check, 18, Avalonia.Media.Brushes.White, 3);
                    break;
                }
            case StatusBadgeState.Failed:
                {
                    indicator.Background = Palette.Red;
                    indicator.BorderThickness = new Avalonia.Thickness(0);
                    indicator.Child = Palette.CreateIcon(Palette.Ico.Cross, 16, Avalonia.Media.Brushes.White, 3);
                    // Failed is the only state that also recolours the subtitle, setting it red; the others
                    // restore the muted colour above.
                    subtitleText.Foreground = Palette.Red;
                    break;
                }
        }
    }
}
