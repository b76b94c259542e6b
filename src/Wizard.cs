/*
 * Builds reusable Avalonia visuals and small modal dialogs. TiledBackground paints a flat fill and
 * then repeats one bitmap, which is loaded once and shared by every instance. ActionCard stacks
 * artwork, a fade, a text column and an optional corner button in a single Grid, so later children
 * draw over earlier ones. Both dialogs use one window builder and one button row. Their buttons
 * store the answer in a captured local and close the window, and the method then awaits ShowDialog
 * and returns that local, so closing the window any other way yields null or -1.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Localization;
using System;
using System.Linq;

namespace App
{
    // Backdrop for screens: the theme's backdrop fill with a grass tile repeated
    // at 900px across the whole control.
    internal sealed class TiledBackground : Avalonia.Controls.Control
    {
        /// <summary>
        /// Shared by all instances. It stays null when loading fails, and then only the fill is
        /// drawn.
        /// </summary>
        private static Avalonia.Media.Imaging.Bitmap? _grass;
        /// <summary>
        /// Set before the load attempt, so a failing asset is tried once per process rather than on
        /// every render.
        /// </summary>
        private static bool _grassTried;
        public TiledBackground()
        {
            // The backdrop is purely visual, so pointer input passes through to the controls above
            // it.
            IsHitTestVisible = false;
            ClipToBounds = true;
        }
        public override void Render(Avalonia.Media.DrawingContext ctx)
        {
            // The fill comes first so the whole area is covered even when no bitmap is available.
            ctx.FillRectangle(Palette.Backdrop, new Rect(Bounds.Size), 0f);
            if (!_grassTried)
            {
                _grassTried = true;
                // Any exception from opening or decoding the asset is swallowed, which leaves
                // _grass null for the rest of the run.
                try { _grass = new Avalonia.Media.Imaging.Bitmap(Avalonia.Platform.AssetLoader.Open(new System.Uri(Strings.Io()))); }
                catch { }
            }
            if (_grass == null) return;
            // Each tile is scaled into a 900x900 square whatever the bitmap's pixel size is.
            const double Img = 900d;
            // The source rectangle covers the whole bitmap.
            var tile = new Avalonia.Rect(_grass.Size);
            // A 2000x1000 control gets x at 0, 900 and 1800 and y at 0 and 900, which makes six
            // tiles. The last column and row run past the edge and are clipped by ClipToBounds.
            for (double y = 0; y < Bounds.Height; y += Img)
                for (double x = 0; x < Bounds.Width; x += Img)
                    ctx.DrawImage(_grass, tile, new Rect(x, y, Img, Img));
        }
    }


    internal static class Dialogs
    {
  /// Shared scaffolding for the modal dialogs below: backdrop, padded body, and
  /// the right-aligned button row all go through these.
        static Window CreateDialogWindow(string title, Avalonia.Controls.Control body, double width = 440)
        {
            // Width is fixed and height follows the content. The window is centered on the owner
            // passed to ShowDialog.
            var w = new Window { Title = title, Width = width, SizeToContent = SizeToContent.Height,
                CanResize = false, ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Palette.Backdrop };
            // ShowChoiceAsync casts Content back to this Border to swap in its body, so the
            // wrapper type must stay a Border.
            w.Content = new Avalonia.Controls.Border { Padding = new Thickness(24, 20), Child = body };
            return w;
        }

        /// <summary>
        /// Buttons are added in argument order, so the last argument ends up rightmost.
        /// </summary>
        static StackPanel CreateButtonRow(params Avalonia.Controls.Control[] buttons) => AddChildren(
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) }, buttons);

        /// <summary>
        /// Extension method that returns the same panel so creation and filling fit in one
        /// expression.
        /// </summary>
        static StackPanel AddChildren(this StackPanel panel, Avalonia.Controls.Control[] children)
        {
            foreach (var child in children) panel.Children.Add(child);
            return panel;
        }

        /// <summary>
        /// Returns the box's text on OK or Enter, and null on Cancel, Escape or closing the window.
        /// </summary>
        public static async System.Threading.Tasks.Task<string?> PromptForTextAsync(
            Window owner, string title, string? message, string? initial, int maxLength)
        {
            // When initial is null, the box starts with Strings.f(). MaxLength limits what the
            // user can type.
            var box = new TextBox { Text = initial ?? Strings.f(), MaxLength = maxLength, FontSize = 14, Background = Palette.Surface };
            var ok = new ActionButton(Strings.gf(), true, 96, null, null, false);
            var cancel = new ActionButton(Strings.gb(), false, 96, null, null, false);
            var body = new StackPanel { Spacing = 8,
                Children = { Palette.CreateText(message, Palette.TextPrimary, 13.5, FontWeight.Normal, true), box, CreateButtonRow(cancel, ok) } };
            var win = CreateDialogWindow(title, body);
            string? result = null;
            // The result is stored before Close so it is set by the time ShowDialog completes.
            ok.Clicked += () => { result = box.Text; win.Close(); };
            cancel.Clicked += () => win.Close();
            // Enter commits exactly like OK and Escape behaves like Cancel.
            box.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter) { result = box.Text; win.Close(); }
                else if (e.Key == Key.Escape) win.Close();
            };
            // Focus and selection wait until the window is open, so typing straight away replaces
            // the initial text.
            win.Opened += (_, _) => { box.Focus(); box.SelectAll(); };
            await win.ShowDialog(owner);
            return result;
        }

        // A small prompt with N answers: returns the index of the chosen one, -1 when
        // the window is closed without a choice. The first answer is the primary
        // button and sits rightmost; the rest follow to its left.
        public static async System.Threading.Tasks.Task<int> ShowChoiceAsync(
            Window owner, string title, string? message, params string[] answers)
        {
            // Stays -1 unless a choice button runs its handler.
            var result = -1;
            // The body is a placeholder because the buttons' handlers must capture win before the
            // real content can be built.
            var win = CreateDialogWindow(title, new StackPanel());

            // Local function that captures result and win. The index is the answer's position in
            // answers.
            Avalonia.Controls.Control CreateChoiceButton(string answer, int index)
            {
                var button = new ActionButton(answer, index == 0, 96, null, null, false);
                button.Clicked += () => { result = index; win.Close(); };
                return button;
            }

            // Select supplies each answer's original index, and Reverse makes index 0 the last
            // child, which is the rightmost. For answers Save, Discard, Cancel the row reads
            // Cancel, Discard, Save, and clicking Discard returns 1. With no answers the row is
            // empty and only closing the window ends the dialog, returning -1.
            var buttons = answers.Select(CreateChoiceButton).Reverse().ToArray();

            var rail = new Avalonia.Controls.StackPanel { Spacing = 8 };
            // The title appears both in the window caption and as the heading.
            rail.Children.Add(Palette.CreateText(title, Palette.TextPrimary, 16, FontWeight.SemiBold, true));
            rail.Children.Add(Palette.CreateText(message, Palette.TextMuted, 13.5, FontWeight.Normal, true));
            rail.Children.Add(CreateButtonRow(buttons));

            ((Avalonia.Controls.Border)win.Content!).Child = rail;
            await win.ShowDialog(owner);
            return result;
        }
    }

    // A wide feature card: artwork faded in from the left, a kicker row, two lines of
    // large text and a description, plus an optional open button in the top-right corner.
    internal sealed class ActionCard : Avalonia.Controls.Border
    {
        /// <summary>
        /// An empty or null headline falls back to the upper-cased label. A null subline becomes
        /// Strings.f().
        /// </summary>
        public ActionCard(string label, string description, string headline = "", string? subline = "", Action? onClick = null)
        {
            CornerRadius = new CornerRadius(16);
            ClipToBounds = true;
            Background = Palette.BackgroundDarkest;
            // With a fixed height and ClipToBounds, the artwork is cropped to the rounded card.
            Height = 240;
            BorderBrush = new SolidColorBrush(Color.FromArgb(34, 162, 189, 168));
            BorderThickness = new Thickness(1);

            var grid = new Grid();
            // If the artwork fails to load, the card still shows its background, fade and text.
            try
            {
                using var stream = AssetLoader.Open(new Uri(Strings.In()));
                var art = new Bitmap(stream);
                // UniformToFill anchored top-right fills the card, so any overflow is cut from the
                // left and bottom.
                grid.Children.Add(new Image { Source = art, Stretch = Stretch.UniformToFill,
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top });
            }
            catch { }

            // Horizontal gradient across the full card. Alpha drops from 242 at the left edge to
            // 178 at 45%, 26 at 80% and 0 at the right, which darkens the artwork behind the text
            // column.
            var fade = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative) };
            fade.GradientStops.Add(new GradientStop(Color.FromArgb(242, 3, 7, 5), 0));
            fade.GradientStops.Add(new GradientStop(Color.FromArgb(178, 3, 7, 5), 0.45));
            fade.GradientStops.Add(new GradientStop(Color.FromArgb(26, 3, 7, 5), 0.8));
            fade.GradientStops.Add(new GradientStop(Color.FromArgb(0, 3, 7, 5), 1));
            grid.Children.Add(new Avalonia.Controls.Border { Background = fade });

            // Outlined 18px ring with a solid 6px dot centered inside it.
            var ring = new Avalonia.Controls.Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                BorderBrush = Palette.Orange, BorderThickness = new Thickness(1.5), VerticalAlignment = VerticalAlignment.Center,
                Child = new Avalonia.Controls.Border { Width = 6, Height = 6, CornerRadius = new CornerRadius(3),
                    Background = Palette.Orange, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center } };
            var kicker = Palette.CreateText(label.ToUpperInvariant(), Palette.TextMuted, 11.5, FontWeight.SemiBold, false);
            kicker.LetterSpacing = 2.2;
            kicker.VerticalAlignment = VerticalAlignment.Center;
            var badge = Palette.CreateText(Strings.bC(), Palette.Orange, 11.5, FontWeight.SemiBold, false);
            badge.VerticalAlignment = VerticalAlignment.Center;

            var column = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(30, 0, 30, 0),
                Spacing = 6, MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Left };
            column.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
                Margin = new Thickness(2, 0, 0, 6), Children = { ring, kicker, badge } });
            column.Children.Add(CreateLargeText(string.IsNullOrEmpty(headline) ? label.ToUpperInvariant() : headline, Palette.TextPrimary));
            column.Children.Add(CreateLargeText(subline ?? Strings.f(), Palette.AccentCyan));
            column.Children.Add(new Avalonia.Controls.Border { Height = 4 });
            column.Children.Add(Palette.CreateText(description, Palette.TextMuted, 13.5, FontWeight.Normal, true));
            grid.Children.Add(column);

            // Without a callback, no button is built and the card has no clickable area.
            if (onClick != null)
            {
                var arrow = new Path { Data = Geometry.Parse(Strings.IO()), Stroke = Palette.Orange, StrokeThickness = 1.7,
                    StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round, Width = 24, Height = 24 };
                var button = new Avalonia.Controls.Border
                {
                    CornerRadius = new CornerRadius(18),
                    Height = 36,
                    Padding = new Thickness(12, 0, 16, 0),
                    Margin = new Thickness(18),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Background = new SolidColorBrush(Color.FromArgb(200, 6, 16, 10)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(90, 162, 189, 168)),
                    BorderThickness = new Thickness(1),
                    Child = new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new Viewbox { Width = 18, Height = 18, Child = arrow },
                            new TextBlock { Text = Strings.hK(), FontSize = 13, FontWeight = FontWeight.SemiBold,
                                Foreground = Palette.TextPrimary, VerticalAlignment = VerticalAlignment.Center }
                        }
                    }
                };
                button.PointerEntered += (_, _) => button.BorderBrush = Palette.AccentCyan;
                // Restores the brush the button started with.
                button.PointerExited += (_, _) => button.BorderBrush = new SolidColorBrush(Color.FromArgb(90, 162, 189, 168));
                // Border has no click event, so releasing the pointer over it stands in for a
                // click.
                button.PointerReleased += (_, _) => onClick();
                grid.Children.Add(button);
            }
            Child = grid;
        }

        /// <summary>
        /// Used for both headline lines. The line height is slightly below the font size so the two
        /// lines sit tightly together.
        /// </summary>
        internal static TextBlock CreateLargeText(string text, IBrush foreground) =>
            new TextBlock { Text = text, FontFamily = UiFonts.UiFont, FontSize = 44, Foreground = foreground, LineHeight = 42 };
    }
}
