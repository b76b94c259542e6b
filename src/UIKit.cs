/*
 * Provides the shared colours and widget factories, and builds the action rows, menus and status
 * card from them. Theme holds fixed brushes plus helpers that build icons, text, text boxes and
 * cards. ActionButton is a Border that tracks pointer hover and press itself and sends every state
 * change through one repaint method. ActionPanels turns MenuAction records into a row of
 * ActionButtons, with overflow actions and sub-menus opened as flyouts built at click time.
 * MenuAction keeps a link to its built button so later IsEnabled changes reach it. DeviceStatusCard
 * shows a tinted state pill above caption, hardware and detail lines, all set through SetState.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Localization;

namespace App;

// Deep forest + steel-teal. Forest-tinted neutrals carry the surfaces, the steel-teal accent
// is the primary action colour, alongside the green family for connected state and the
// marigold for warnings.
internal static class Palette {
    public static readonly IBrush Backdrop = Brush(6, 18, 9);
    public static readonly IBrush BackgroundBase = Brush(10, 26, 15);
    public static readonly IBrush BackgroundDarkest = Brush(3, 11, 6);
    public static readonly IBrush Surface = Brush(11, 29, 18);
    public static readonly IBrush SurfaceRaised = Brush(17, 42, 27);
    public static readonly IBrush BorderSubtle = Brush(31, 64, 41);
    public static readonly IBrush TextPrimary = Brush(232, 242, 234);
    public static readonly IBrush TextMuted = Brush(162, 189, 168);
    public static readonly IBrush TextDim = Brush(109, 140, 117);
    public static readonly IBrush AccentCyan = Brush(34, 211, 238);
    public static readonly IBrush AccentCyanBright = Brush(79, 224, 245);
    public static readonly IBrush AccentCyanDeep = Brush(20, 184, 208);
    public static readonly IBrush TealSurface = Brush(14, 56, 52);          // accent-tint
    public static readonly IBrush TealDeep = Brush(2, 42, 49);
    public static readonly IBrush Orange = Brush(248, 116, 0);
    public static readonly IBrush Sand = Brush(232, 208, 168);
    public static readonly IBrush Green = Brush(57, 210, 106);
    public static readonly IBrush Amber = Brush(255, 201, 74);
    public static readonly IBrush DarkAmber = Brush(74, 52, 6);
    public static readonly IBrush Moss = Brush(6, 40, 20);
    public static readonly IBrush DeepGreen = Brush(8, 22, 14);
    public static readonly IBrush Forest = Brush(12, 31, 20);
    public static readonly IBrush Red = Brush(255, 77, 61);
    public static readonly IBrush Panel = Brush(16, 40, 26);
    public static readonly IBrush PanelAlt = Brush(18, 36, 24);

    /// <summary>
    /// Every call makes a new fully opaque SolidColorBrush, so each field above owns its own brush
    /// instance.
    /// </summary>
    private static IBrush Brush(byte red, byte green, byte blue) => new SolidColorBrush(Color.FromRgb(red, green, blue));

    public enum Ico { Watch, Map, Route, Log, Check, Usb, Download, Shield, Cross, Pin, Beacon, Upgrade, Track }

    /// <summary>
    /// Each path is drawn in a 24 by 24 coordinate space, and every Ico member has an entry, so the
    /// indexer lookups below never miss.
    /// </summary>
    private static readonly Dictionary<Ico, string> IconPaths = new()
    {
        [Ico.Map] = "M3.5 7L9 5l6 2 5.5-2v12L15 19l-6-2-5.5 2V7zM9 5v12M15 7v12",
        [Ico.Watch] = "M5 9a7 7 0 0114 0c0 4 2 5 2 5H3s2-1 2-5M10 20a2 2 0 004 0",
        [Ico.Route] = "M5 19c6.5-1 2-14 8.5-13M18.5 5.5h.01",
        [Ico.Pin] = "M12 3a6 6 0 016 6c0 4-6 12-6 12s-6-8-6-12a6 6 0 016-6zM12 12a2 2 0 100-4 2 2 0 000 4z",
        [Ico.Shield] = "M12 3l6.5 2.2v6.1c0 4.2-2.7 7-6.5 8.7-3.8-1.7-6.5-4.5-6.5-8.7V5.2z",
        [Ico.Log] = "M8 4h7l4 4v12H8V4zM15 4v4h4M11 12h5M11 16h5",
        [Ico.Check] = "M4.5 12l5 5 10-11",
        [Ico.Usb] = "M12 3v13M9 6l3-3 3 3M12 20a2 2 0 100-4 2 2 0 000 4z",
        [Ico.Download] = "M12 4v12M7 11l5 5 5-5M5 20h14",
        [Ico.Cross] = "M6 6l12 12M18 6L6 18",
        [Ico.Beacon] = "M4.9 4.9a10 10 0 0114.2 0M7.8 7.8a6 6 0 018.4 0M12 12h.01M12 12v8M12 12l-4 8M12 12l4 8",
        [Ico.Track] = "M3 18l6-6 4 4 8-9M15 7h6v6",
        [Ico.Upgrade] = "M12 19V5M7 10l5-5 5 5M5 19h14"
    };

    public static string GetIconPath(Ico kind) => IconPaths[kind];

    public static Control CreateIcon(Ico kind, double size, IBrush brush, double stroke = 2)
    {
        // The canvas matches the paths' 24 unit grid and the Viewbox scales the whole drawing,
        // stroke included: at size 12 with the default stroke 2 the line renders about 1 pixel
        // wide.
        Canvas canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(IconPaths[kind]), Stroke = brush, StrokeThickness = stroke,
            StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round
        });
        return new Viewbox { Width = size, Height = size, Child = canvas };
    }

    public static TextBlock CreateText(string value, IBrush brush, double size, FontWeight weight = FontWeight.Normal, bool wrap = true)
        => new TextBlock { Text = value, Foreground = brush, FontSize = size, FontWeight = weight, TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap };

    public static TextBlock CreateLiveLabel()
        => new TextBlock { Text = Strings.Initializing(), Foreground = Green, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// The text is shown upper-cased, so callers can pass normal-case strings.
    /// </summary>
    public static TextBlock CreateCaption(string value)
        => new TextBlock { Text = value.ToUpperInvariant(), Foreground = Sand, FontSize = 11.5, FontWeight = FontWeight.SemiBold, LetterSpacing = 1.6 };

    /// <summary>
    /// The border uses the TextMuted colour values (0xA2, 0xBD, 0xA8) at alpha 0x3C, a faint
    /// outline rather than a solid one.
    /// </summary>
    public static TextBox CreateTextBox(string value, string watermark)
        => new TextBox
        {
            Text = value, Watermark = watermark, FontSize = 15, Background = Panel,
            Foreground = TextPrimary, BorderBrush = new SolidColorBrush(Color.FromArgb(0x3C, 0xA2, 0xBD, 0xA8)),
            CornerRadius = new CornerRadius(10), MinHeight = 40, Padding = new Thickness(12, 0),
            VerticalContentAlignment = VerticalAlignment.Center
        };

    /// <summary>
    /// When padding is null the card gets 20 on every side.
    /// </summary>
    public static Border CreateCard(Control child, Thickness? padding = null)
        => new Border
        {
            Background = Surface, BorderBrush = BorderSubtle, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16), Padding = padding ?? new Thickness(20), Child = child
        };
}

/// <summary>
/// A pointer-driven button: hover and press flags plus the active, enabled and custom-colour
/// settings decide its look, and Clicked is raised on release.
/// </summary>
internal sealed class ActionButton : Border
{
    private readonly TextBlock _label;
    private readonly Avalonia.Controls.Shapes.Path _icon;
    private bool _hover;
    private bool _pressed;
    /// <summary>
    /// Seeded from the prominent argument, so a prominent button starts in the accent style.
    /// </summary>
    private bool _isActive;
    /// <summary>
    /// When a custom background is given, it replaces both the active and plain styles whenever the
    /// button is enabled.
    /// </summary>
    private readonly IBrush _customBackground;
    private readonly IBrush _customForeground;

    public bool IsActive
    {
        get { return _isActive; }
        // Repaints at once, so toggling IsActive needs no further call.
        set { _isActive = value; UpdateVisuals(); }
    }

    public event Action Clicked;

    /// <summary>
    /// When bolt is true a small lightning icon sits to the right of the label; the action rows use
    /// it to mark buttons that open a menu.
    /// </summary>
    public ActionButton(string text, bool prominent = false, double minWidth = 96, IBrush background = null, IBrush foreground = null, bool bolt = false)
    {
        _isActive = prominent;
        _customBackground = background;
        _customForeground = foreground;
        _label = new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeight.SemiBold };
        _label.VerticalAlignment = VerticalAlignment.Center;

        if (bolt)
        {
            _icon = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M13 2L5 13h6l-1 9 8-11h-6z"),
                StrokeThickness = 1.8,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Margin = new Thickness(9, 2, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            row.Children.Add(_label);
            row.Children.Add(_icon);
            Child = row;
        }
        else
        {
            _label.HorizontalAlignment = HorizontalAlignment.Center;
            Child = _label;
        }

        CornerRadius = new CornerRadius(12);
        BorderThickness = new Thickness(1);
        Padding = new Thickness(18, 0);
        Height = 40;
        MinWidth = minWidth;
        Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
        PointerEntered += OnPointerEnter;
        PointerExited += OnPointerExit;
        PointerPressed += OnPressed;
        PointerReleased += OnReleased;
        // Watching PropertyChanged lets the disabled look follow IsEnabled, however it is changed.
        PropertyChanged += OnProp;
        // Paints the starting state, since no pointer or property event has fired yet.
        UpdateVisuals();
    }

    /// <summary>
    /// Changing the label only swaps the text; colours stay as they are.
    /// </summary>
    public string Label { get { return _label.Text; } set { _label.Text = value; } }

    /// <summary>
    /// The branches are tried in order: disabled, custom background, active, plain; only the first
    /// match applies.
    /// </summary>
    private void UpdateVisuals()
    {
        // Disabled state wins over everything so an inactive button reads as intentionally
        // inactive rather than as a bright, broken-looking one.
        if (!IsEnabled)
        {
            Background = new SolidColorBrush(Color.FromRgb(0x0E, 0x1E, 0x14));
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x28, 0xA2, 0xBD, 0xA8));
            _label.Foreground = Palette.TextDim;
        }
        else if (_customBackground != null)
        {
            Background = _customBackground;
            // With a custom background, feedback comes from opacity, not colour: pressed gives 0.8
            // even while hovered, because it is checked first, and hover alone gives 0.9.
            Opacity = _pressed ? 0.8 : (_hover ? 0.9 : 1.0);
            BorderBrush = _customBackground;
            _label.Foreground = _customForeground ?? Brushes.Black;
        }
        else if (IsActive)
        {
            // The border takes the same brush as the fill, so the active button shows no separate
            // outline.
            Background = _pressed ? Palette.AccentCyanDeep : (_hover ? Palette.AccentCyanBright : Palette.AccentCyan);
            BorderBrush = Background;
            _label.Foreground = Palette.TealDeep;
        }
        else
        {
            Background = _hover ? Palette.SurfaceRaised : (IBrush)new SolidColorBrush(Color.FromRgb(0x0C, 0x1B, 0x12));
            // Hover raises the outline alpha from 0x46 to 0x82 on the same grey-green values.
            BorderBrush = new SolidColorBrush(Color.FromArgb(_hover ? (byte)0x82 : (byte)0x46, 0xA2, 0xBD, 0xA8));
            _label.Foreground = Palette.TextPrimary;
        }
        // The bolt icon copies the label colour, so it matches the text in every state.
        if (_icon != null)
            _icon.Stroke = _label.Foreground;
    }

    private void OnPointerEnter(object s, Avalonia.Input.PointerEventArgs a) { _hover = true; UpdateVisuals(); }
    /// <summary>
    /// Leaving also clears the press, so pressing and then dragging off the button cancels the
    /// click.
    /// </summary>
    private void OnPointerExit(object s, Avalonia.Input.PointerEventArgs a) { _hover = false; _pressed = false; UpdateVisuals(); }
    private void OnPressed(object s, Avalonia.Input.PointerPressedEventArgs a) { if (IsEnabled) { _pressed = true; UpdateVisuals(); } }
    private void OnReleased(object s, Avalonia.Input.PointerReleasedEventArgs a)
    {
        // The decision is taken before the press flag is cleared: a click needs the press to start
        // on this button, the pointer still over it, and the button still enabled.
        bool fire = _pressed && _hover && IsEnabled;
        _pressed = false;
        UpdateVisuals();
        // Raised after the repaint, so the handler runs with the button already drawn in its
        // released state.
        if (fire) Clicked?.Invoke();
    }
    private void OnProp(object s, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Avalonia.Input.InputElement.IsEnabledProperty) UpdateVisuals();
    }
}

// One action in an action row or its menu.
internal sealed class MenuAction {
    public string Label;
    public bool IsSelected;
    public bool IsOverflow;
    public bool IsDanger;
    public Action Callback;
    /// <summary>
    /// When set, the action opens a menu of the returned actions instead of running Callback; it is
    /// called again on every click, so the entries reflect the state at that moment.
    /// </summary>
    public Func<IEnumerable<MenuAction>> ChildrenProvider;
    /// <summary>
    /// Filled in only by CreateActionRow, and only for actions shown as row buttons; it stays null
    /// for overflow actions.
    /// </summary>
    internal ActionButton button;

    private bool _enabled = true;
    /// <summary>
    /// Also pushes the value to the row button if one exists; menu entries read it each time a menu
    /// is built.
    /// </summary>
    public bool IsEnabled { get => _enabled; set { _enabled = value; if (button != null) button.IsEnabled = value; } }

    public static MenuAction Create(string label, Action callback, bool isSelected = false, bool isOverflow = false, bool isDanger = false)
        => new MenuAction { Label = label, Callback = callback, IsSelected = isSelected, IsOverflow = isOverflow, IsDanger = isDanger };
}

internal static class ActionPanels
{
    /// <summary>
    /// Builds the row in two passes: first the non-overflow actions as buttons in argument order,
    /// then one More button at the end that holds all overflow actions.
    /// </summary>
    public static Control CreateActionRow(params MenuAction[] acts)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };

        foreach (MenuAction act in acts)
            if (!act.IsOverflow)
            {
                // Buttons here have a minimum width of 80 and show the bolt only when the action
                // opens a sub-menu.
                var button = new ActionButton(act.Label, act.IsSelected, 80, null, null, act.ChildrenProvider != null) { IsEnabled = act.IsEnabled };
                act.button = button;
                if (act.ChildrenProvider != null)
                    button.Clicked += delegate { ShowMenu(button, act.ChildrenProvider()); };
                else
                    button.Clicked += delegate { if (act.IsEnabled) act.Callback?.Invoke(); };
                row.Children.Add(button);
            }

        var menuItems = new List<MenuAction>();
        foreach (MenuAction act in acts)
            if (act.IsOverflow)
                menuItems.Add(act);
        // With no overflow actions, no More button is added.
        if (menuItems.Count > 0)
        {
            var more = new ActionButton(Strings.More(), false, 80, null, null, true);
            // The same list is captured once and used again each time the menu opens.
            more.Clicked += delegate { ShowMenu(more, menuItems); };
            row.Children.Add(more);
        }

        return row;
    }

    /// <summary>
    /// Builds a new flyout on every call and opens it below the anchor, aligned to its right edge;
    /// entries only run their Callback and do not open further sub-menus.
    /// </summary>
    public static void ShowMenu(Control anchor, IEnumerable<MenuAction> acts)
    {
        var menu = new MenuFlyout();
        menu.Placement = PlacementMode.BottomEdgeAlignedRight;
        foreach (MenuAction act in acts)
        {
            // An action whose label equals the localized separator string becomes a divider, and
            // its callback is never attached.
            if (act.Label == Strings.MenuSeparator())
            {
                menu.Items.Add(new Separator());
                continue;
            }

            var item = new MenuItem();
            item.Header = act.Label;
            item.IsEnabled = act.IsEnabled;
            item.FontSize = 14;
            // Danger actions are drawn in red; all others use the primary text colour.
            item.Foreground = act.IsDanger ? Palette.Red : Palette.TextPrimary;
            item.Padding = new Thickness(14, 9);
            item.MinWidth = 210;
            item.Click += delegate { act.Callback?.Invoke(); };
            menu.Items.Add(item);
        }
        menu.ShowAt(anchor);
    }
}

// DeviceStatusCard is the status pill card with hardware and detail lines.
internal sealed class DeviceStatusCard : Border
{
    /// <summary>
    /// Searching has no case of its own in SetState and falls to the default branch.
    /// </summary>
    public enum BadgeState { Searching, Connected, ComingSoon, Unsupported }

    private readonly TextBlock _label;
    private readonly Avalonia.Controls.Shapes.Ellipse _dot;
    private readonly Border _pill;
    private readonly TextBlock _caption;
    private readonly TextBlock _hardware;
    private readonly TextBlock _detail;

    public DeviceStatusCard()
    {
        _label = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold };
        _dot = new Avalonia.Controls.Shapes.Ellipse { Width = 7, Height = 7 };
        // Left alignment keeps the pill only as wide as its dot and label instead of filling the
        // card.
        _pill = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Left };
        _caption = Palette.CreateText(Strings.StatusHeading(), Palette.TextMuted, 11, FontWeight.SemiBold, false);
        _hardware = Palette.CreateText(Strings.Placeholder(), Palette.TextPrimary, 17, FontWeight.SemiBold, true);
        _detail = Palette.CreateText(Strings.Placeholder(), Palette.TextMuted, 12, FontWeight.Normal, true);
        Background = Palette.Surface;
        BorderBrush = Palette.BorderSubtle;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(12);
        Padding = new Thickness(16, 14);
        _pill.Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { _dot, _label } };
        _dot.VerticalAlignment = VerticalAlignment.Center;
        _caption.LetterSpacing = 2;

        // Top to bottom: pill, a 4-pixel spacer, caption, hardware line, detail line, each 6
        // apart.
        Child = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                _pill, new Border { Height = 4 },
                _caption,
                _hardware,
                _detail
            }
        };
        // Every new badge starts in the searching look with the searching texts.
        SetState(BadgeState.Searching, Strings.SearchingHardware(), Strings.SearchingDetail());
    }

    /// <summary>
    /// Picks the pill's label and colour from the state, then uses that colour for the label text,
    /// the dot and a faint pill tint.
    /// </summary>
    public void SetState(BadgeState state, string hardware, string detail)
    {
        string name;
        IBrush color;
        switch (state)
        {
            case BadgeState.Connected: (name, color) = (Strings.Online(), Palette.Green); break;
            case BadgeState.ComingSoon: (name, color) = (Strings.ComingSoon(), Palette.Amber); break;
            case BadgeState.Unsupported: (name, color) = (Strings.Unsupported(), Palette.Red); break;
            // Covers Searching and any other value, showing the waiting text in the dim colour.
            default: (name, color) = (Strings.Waiting(), Palette.TextDim); break;
        }
        _label.Text = name;
        _label.Foreground = color;
        _dot.Fill = color;
        // The cast holds because every Theme brush is made as a SolidColorBrush.
        Color c = ((ISolidColorBrush)color).Color;
        // Alpha 28 of 255 is about an 11% tint; for Connected the pill becomes ARGB(28, 57, 210,
        // 106), a faint green behind the green dot and text.
        _pill.Background = new SolidColorBrush(Color.FromArgb(28, c.R, c.G, c.B));
        _hardware.Text = hardware;
        _detail.Text = detail;
    }
}
