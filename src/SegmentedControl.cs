/*
 * Builds a pill-shaped switch: a rounded bordered box holding a grid with one equal column per
 * label, each cell a clickable segment. A click goes through Select, which stores the index,
 * recolours every segment through Refresh and then raises the added handlers. The constructor does
 * not call Refresh, so no segment is highlighted until SetSelectedIndex or Refresh runs.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace App;

/// <summary>
/// A row of equal segments, one of them selected; the selected segment takes its colours from
/// selectedBackgrounds/selectedForegrounds at its own index. A click on another segment selects
/// it and raises the handlers added with AddSelectionChanged.
/// </summary>
internal sealed class SegmentedControl : Border
{
    public IBrush[] selectedBackgrounds = Array.Empty<IBrush>();
    public IBrush[] selectedForegrounds = Array.Empty<IBrush>();
    private readonly Border[] segments;
    private int selectedIndex;
    private bool disabled;
    private Action<int> selectionChanged;

    public SegmentedControl(string[] labels, int selectedIndex, double height, double fontSize)
    {
        this.selectedIndex = selectedIndex;
        Height = height;
        CornerRadius = new CornerRadius(height / 2);
        Background = Palette.Surface;
        BorderBrush = Palette.BorderSubtle;
        BorderThickness = new Thickness(1);
        Padding = new Thickness(3);
        VerticalAlignment = VerticalAlignment.Center;
        // Three labels give "*,*,*", three equal columns.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(string.Join(",", Array.ConvertAll(labels, _ => "*"))) };
        segments = new Border[labels.Length];
        for (int index = 0; index < labels.Length; index++)
        {
            // Copies the loop variable so each click handler captures its own segment number
            // rather than the final loop value.
            int segment = index;
            // The inner radius subtracts the 3-pixel padding on both sides, so a height of 36
            // gives segments a radius of 15.
            segments[index] = new Border { CornerRadius = new CornerRadius((height - 6) / 2), Cursor = new Cursor(StandardCursorType.Hand), Child = new TextBlock { Text = labels[index], FontSize = fontSize, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            segments[index].PointerReleased += (_, _) => Select(segment);
            Grid.SetColumn(segments[index], index);
            grid.Children.Add(segments[index]);
        }
        Child = grid;
    }

    public void AddSelectionChanged(Action<int> handler) => selectionChanged += handler;

    public void SetSelectedIndex(int index)
    {
        // Skips the disabled check and raises no handlers; an index outside the segments leaves
        // none highlighted.
        selectedIndex = index;
        Refresh();
    }

    /// <summary>A disabled switch keeps its selection and ignores clicks.</summary>
    public void SetDisabled(bool value)
    {
        disabled = value;
        Opacity = value ? 0.45 : 1;
    }

    public void Refresh()
    {
        for (int index = 0; index < segments.Length; index++)
        {
            bool selected = index == selectedIndex;
            // A selected index past the end of either brush array falls back to a transparent
            // background or Palette.TextMuted text.
            segments[index].Background = selected && index < selectedBackgrounds.Length ? selectedBackgrounds[index] : Brushes.Transparent;
            ((TextBlock)segments[index].Child).Foreground = selected && index < selectedForegrounds.Length ? selectedForegrounds[index] : Palette.TextMuted;
        }
    }

    private void Select(int index)
    {
        if (disabled || index == selectedIndex)
        {
            return;
        }
        // Handlers run after the recolouring, so the new selection is already shown when they are
        // called.
        SetSelectedIndex(index);
        selectionChanged?.Invoke(index);
    }
}
