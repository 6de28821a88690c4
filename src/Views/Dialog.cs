/*
 * Shows a modal themed message dialog and returns the clicked result as a MessageBoxResult, using
 * the stock MessageBox when no Application exists or building the dialog throws. Show moves the
 * call onto the UI thread, finds an owner, builds the window and blocks in ShowDialog until a
 * handler stores a value in _result and closes. The constructor splits the text into blank-line
 * paragraphs: the first becomes the headline, and the rest go through AddParagraph, which turns
 * path-like lines into selectable boxes and collects prose for FlushText. Colours and fonts come
 * from theme resources, with fixed fallbacks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace QuanoNix.Views;

/// <summary>
/// The theme-matching MessageBox the whole app uses instead of System.Windows.MessageBox.
/// Wide card on a borderless window: glass lead glyph, eyebrow + display
/// headline, body, monospace path pills you can select yourself, full-width
/// separator, and a footer that right-aligns pill actions (primary solid,
/// destructive solid-danger, neutral outline otherwise).
/// MessageBoxResult mirrors MessageBox's values so call sites reading the old
/// constants still pattern-match.
/// </summary>
public sealed class Dialog : Window
{
    /// <summary>
    /// Set by the action buttons, the close button and Escape; it starts equal to _closeResult, so
    /// closing the window by any other route also returns the dismiss value.
    /// </summary>
    MessageBoxResult _result;
    /// <summary>
    /// Dismiss value for the button set: Cancel for OKCancel and YesNoCancel, No for YesNo, OK
    /// otherwise.
    /// </summary>
    readonly MessageBoxResult _closeResult;

    /// <summary>
    /// These overloads default the caption to "QuanoNix" and use no image.
    /// </summary>
    public static MessageBoxResult Show(string text) => Show(text, "QuanoNix", MessageBoxButton.OK, MessageBoxImage.None);
    public static MessageBoxResult Show(string text, string caption) => Show(text, caption, MessageBoxButton.OK, MessageBoxImage.None);
    public static MessageBoxResult Show(string text, string caption, MessageBoxButton buttons) => Show(text, caption, buttons, MessageBoxImage.None);

    /// <summary>
    /// defaultResult is not passed on; the default button stays the primary one chosen in the
    /// constructor.
    /// </summary>
    public static MessageBoxResult Show(string text, string caption, MessageBoxButton buttons, MessageBoxImage image, MessageBoxResult defaultResult) => Show(text, caption, buttons, image);

    public static MessageBoxResult Show(string text, string caption, MessageBoxButton buttons, MessageBoxImage image)
    {
        var app = Application.Current;
        // Without an Application there is no dispatcher or theme resources, so the stock box is
        // shown instead.
        if (app is null) return MessageBox.Show(text, caption, buttons, image);
        // From another thread, Show runs again synchronously on the UI thread, and the caller
        // blocks until the dialog is dismissed.
        if (!app.Dispatcher.CheckAccess()) return app.Dispatcher.Invoke(() => Show(text, caption, buttons, image));
        try
        {
            // Null text or caption becomes empty, because the constructor calls Length, Replace
            // and Contains on both.
            var dialog = new Dialog(text ?? "", caption ?? "", buttons, image);
            var owner = FindOwner(app);
            // With no owner the dialog is centred on screen and kept topmost instead.
            if (owner is not null) { dialog.Owner = owner; dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
            else { dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen; dialog.Topmost = true; }
            dialog.ShowDialog();
            // ShowDialog returns only after a handler has called Close, so _result holds the final
            // choice.
            return dialog._result;
        }
        catch
        {
            // Any exception while building or showing the dialog falls back to the stock box with
            // the same arguments.
            return MessageBox.Show(text, caption, buttons, image);
        }
    }

    // The active non-dialog window, or the visible loaded main window, owns
    // the dialog; otherwise the dialog is centred on screen and kept topmost
    // rather than hiding behind whatever is focused.
    static Window? FindOwner(Application app) =>
        app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible && w is not Dialog) ??
        (app.MainWindow is { IsVisible: true, IsLoaded: true } main ? main : null);

    Dialog(string text, string caption, MessageBoxButton buttons, MessageBoxImage image)
    {
        // WPF allows AllowsTransparency only with WindowStyle.None; together with the transparent
        // background, they let the card's rounded corners and shadow show through.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        // Width is fixed at 500, and the height grows with the wrapped text and path boxes.
        SizeToContent = SizeToContent.Height;
        Width = 500;
        ShowInTaskbar = false;
        Title = caption.Length > 0 ? caption : "QuanoNix";
        FontFamily = Application.Current?.MainWindow?.FontFamily ?? new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 13;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        var (icon, accent, soft) = Look(image);
        // Paragraphs are split on blank lines after normalising CRLF. For example, "A\r\n\r\nB\nC"
        // becomes ["A", "B\nC"], and with three newlines "A\n\n\nB" the piece "\nB" is trimmed to
        // "B". Whitespace-only pieces are dropped.
        var paragraphs = text.Replace("\r\n", "\n").Split("\n\n", System.StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim('\n')).Where(p => p.Trim().Length > 0).ToList();
        // Empty text leaves an empty headline and no further paragraphs.
        var lead = paragraphs.Count > 0 ? paragraphs[0] : "";
        // The phrase check runs over the whole text and ignores case; it turns the primary button
        // red and lets FlushText emphasise matching paragraphs.
        bool destructive = text.Contains("cannot be undone", System.StringComparison.OrdinalIgnoreCase) ||
                           text.Contains("permanently", System.StringComparison.OrdinalIgnoreCase);

        var card = new Border
        {
            Margin = new Thickness(18),
            Background = Res("PanelBg", "#FF111720"),
            BorderBrush = Res("LineStrong", "#FF2C3848"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Effect = new DropShadowEffect { BlurRadius = 28, ShadowDepth = 6, Opacity = 0.55, Color = Colors.Black }
        };
        // DragMove throws unless the left button is down, so the call is guarded and failures are
        // ignored.
        card.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch { } } };

        // Row 0 holds the body and row 1 the footer; both rows size to their content.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        card.Child = root;

        // One body + one footer joined by a full-width line: the body
        // owns the close ✕ and the message, the footer is the
        // WindowBg/LineBrush action band with the pill actions.
        var top = new Grid { Margin = new Thickness(22, 20, 18, 18) };
        // Columns: lead glyph, text that takes the remaining width, and the close button.
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetRow(top, 0);
        root.Children.Add(top);

        var medallion = new Border
        {
            Width = 42, Height = 42, CornerRadius = new CornerRadius(21), Background = soft,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 16, 0),
            Child = new TextBlock { Text = icon, FontFamily = IconFont(), FontSize = 19, Foreground = accent, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        Grid.SetColumn(medallion, 0);
        top.Children.Add(medallion);

        var textStack = new StackPanel();
        Grid.SetColumn(textStack, 1);
        top.Children.Add(textStack);
        // The eyebrow line comes from TitleFor and is trimmed with an ellipsis rather than
        // wrapped.
        textStack.Children.Add(new TextBlock
        {
            Text = TitleFor(caption, image, buttons),
            FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Res("FaintBrush", "#FF5D6B7F"),
            Margin = new Thickness(0, 0, 0, 5), TextTrimming = TextTrimming.CharacterEllipsis
        });
        textStack.Children.Add(new TextBlock
        {
            Text = lead, FontSize = 15.5, FontWeight = FontWeights.SemiBold, Foreground = Res("TextBrush", "#FFEDF2F8"),
            TextWrapping = TextWrapping.Wrap, LineHeight = 22
        });
        // Only the paragraphs after the headline are scanned for paths and emphasis, so the
        // headline is always shown as plain text.
        foreach (var paragraph in paragraphs.Skip(1)) AddParagraph(textStack, paragraph, destructive);

        var close = new Button
        {
            Content = "\uE711", FontFamily = IconFont(), FontSize = 11, Width = 30, Height = 30,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, -6, -6, 0), ToolTip = "Close",
            Cursor = Cursors.Hand, Foreground = Res("MutedBrush", "#FF8B99AD"), Template = FlatTemplate()
        };
        // The handler reads _closeResult when clicked, after the constructor has assigned it
        // further down.
        close.Click += (_, _) => { _result = _closeResult; Close(); };
        Grid.SetColumn(close, 2);
        top.Children.Add(close);

        // Footer: the action band with a LineBrush top border at full card
        // width, and actions right-aligned—secondary first, primary at the
        // far right.
        var footer = new Border
        {
            Background = Res("WindowBg", "#FF0B0F15"),
            BorderBrush = Res("LineBrush", "#FF1F2935"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            CornerRadius = new CornerRadius(0, 0, 13, 13),
            Padding = new Thickness(18, 12, 18, 12)
        };
        Grid.SetRow(footer, 1);
        root.Children.Add(footer);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        footer.Child = actions;
        // The primary entry is listed last, and the panel is right-aligned, so the primary action
        // sits at the far right; any other button value gets a single OK.
        List<(string Text, MessageBoxResult Result, bool Primary)> buttonSpecs = buttons switch
        {
            MessageBoxButton.OKCancel => [("Cancel", MessageBoxResult.Cancel, false), ("OK", MessageBoxResult.OK, true)],
            MessageBoxButton.YesNo => [("No", MessageBoxResult.No, false), ("Yes", MessageBoxResult.Yes, true)],
            MessageBoxButton.YesNoCancel => [("Cancel", MessageBoxResult.Cancel, false), ("No", MessageBoxResult.No, false), ("Yes", MessageBoxResult.Yes, true)],
            _ => [("OK", MessageBoxResult.OK, true)]
        };
        _closeResult = buttons switch { MessageBoxButton.OKCancel or MessageBoxButton.YesNoCancel => MessageBoxResult.Cancel, MessageBoxButton.YesNo => MessageBoxResult.No, _ => MessageBoxResult.OK };
        _result = _closeResult;

        Button? primaryButton = null;
        foreach (var (buttonText, result, primary) in buttonSpecs)
        {
            // IsCancel example: for OKCancel, Cancel matches the dismiss value and is not primary,
            // so it becomes the cancel button and OK stays only the default. With a single OK,
            // that button is both default and cancel.
            var button = new Button { Content = buttonText, MinWidth = 96, Margin = new Thickness(10, 0, 0, 0), IsDefault = primary, IsCancel = result == _closeResult && (!primary || buttonSpecs.Count == 1) };
            // A red primary needs both destructive wording and a real choice; with OK alone the
            // button keeps the normal primary style. If a style key is missing, the button keeps
            // its default look.
            var style = TryFindResource(primary ? (destructive && buttons != MessageBoxButton.OK ? "DangerBtn" : "PrimaryBtn") : "GhostBtn") as Style;
            if (style is not null) button.Style = style;
            var value = result;
            // Each button stores its own result before closing, so ShowDialog's caller reads that
            // result.
            button.Click += (_, _) => { _result = value; Close(); };
            actions.Children.Add(button);
            if (primary) primaryButton = button;
        }

        Content = card;
        // Escape is caught in the preview phase and marked handled, so it always yields the
        // dismiss value before any cancel button reacts.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { _result = _closeResult; Close(); e.Handled = true; } };
        Loaded += (_, _) =>
        {
            // Focusing the primary button lets Enter and Space act on it at once.
            primaryButton?.Focus();
            // Opacity is zeroed and the card is offset 8 px before the animations start, so the
            // card fades in and slides up rather than flashing at full opacity first.
            card.Opacity = 0; card.RenderTransform = new TranslateTransform(0, 8);
            card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, System.TimeSpan.FromMilliseconds(140)));
            ((TranslateTransform)card.RenderTransform).BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(8, 0, System.TimeSpan.FromMilliseconds(160)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        };
    }

    // Windows paths inside the text become read-only selectable pills.
    static readonly Regex PathLine = new(@"^\s*(""?[A-Za-z]:\\|%[A-Z]+%\\|\\\\)", RegexOptions.Compiled);
    /// <summary>
    /// Keeps the order of a paragraph's lines: prose lines collect in a buffer, which is flushed as
    /// one text block before each path box and once at the end. For example, "Saved
    /// to:\nC:\\Out\\a.txt\nDone" gives text, a path box, then text.
    /// </summary>
    void AddParagraph(StackPanel content, string paragraph, bool destructive)
    {
        var lines = paragraph.Split('\n').Select(l => l.TrimEnd()).ToList();
        var prose = new List<string>();
        foreach (var line in lines)
        {
            if (PathLine.IsMatch(line))
            {
                FlushText(content, prose, destructive);
                // Surrounding whitespace and quotes are stripped, so a quoted path shows bare; a
                // read-only TextBox keeps the path selectable and copyable.
                content.Children.Add(new TextBox
                {
                    Text = line.Trim().Trim('"'), IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                    FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 11.5,
                    Foreground = Res("TextBrush", "#FFEDF2F8"), Background = Res("FieldBg", "#FF0F141C"),
                    BorderBrush = Res("LineBrush", "#FF1F2935"), BorderThickness = new Thickness(1),
                    Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 4, 0, 0),
                    Template = PlainTextBoxTemplate(), ToolTip = "Click to select; Ctrl+C to copy"
                });
            }
            else prose.Add(line);
        }
        FlushText(content, prose, destructive);
    }

    /// <summary>
    /// Joins the buffered lines into one wrapped TextBlock and empties the buffer so that
    /// AddParagraph can reuse it. Text is emphasised in the danger colour only when the dialog is
    /// destructive and this block itself contains one of the phrases, so the other blocks stay
    /// muted.
    /// </summary>
    void FlushText(StackPanel content, List<string> lines, bool destructive)
    {
        if (lines.Count == 0) return;
        var block = string.Join("\n", lines).Trim();
        // The buffer is cleared before the empty check, so whitespace-only lines are never carried
        // into the next block.
        lines.Clear();
        if (block.Length == 0) return;
        bool emphasize = destructive && (block.Contains("cannot be undone", System.StringComparison.OrdinalIgnoreCase) || block.Contains("permanently", System.StringComparison.OrdinalIgnoreCase));
        content.Children.Add(new TextBlock
        {
            Text = block, FontSize = 13, Foreground = emphasize ? Res("DangerHover", "#FFF2777A") : Res("MutedBrush", "#FF8B99AD"), FontWeight = emphasize ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap, LineHeight = 19, Margin = new Thickness(0, 10, 0, 0)
        });
    }

    /// <summary>
    /// A caption other than empty or "QuanoNix" (compared without case) is shown upper-cased, for
    /// example "Delete backup" becomes "DELETE BACKUP". Otherwise the image picks the text: Warning
    /// gives "HEADS UP" with OK alone and "PLEASE CONFIRM" with a choice.
    /// </summary>
    static string TitleFor(string caption, MessageBoxImage image, MessageBoxButton buttons) =>
        caption.Length > 0 && !caption.Equals("QuanoNix", System.StringComparison.OrdinalIgnoreCase) ? caption.ToUpperInvariant() :
        image switch { MessageBoxImage.Error => "SOMETHING WENT WRONG", MessageBoxImage.Warning => buttons == MessageBoxButton.OK ? "HEADS UP" : "PLEASE CONFIRM", MessageBoxImage.Question => "PLEASE CONFIRM", _ => "QUANONIX" };

    (string Icon, Brush Accent, Brush Soft) Look(MessageBoxImage image) => image switch
    {
        MessageBoxImage.Error => ("\uEA39", Res("DangerHover", "#FFF2777A"), Res("DangerSoft", "#26E5484D")),
        MessageBoxImage.Warning => ("\uE7BA", Res("WarnBrush", "#FFF5B841"), Res("WarnSoft", "#26F5B841")),
        MessageBoxImage.Question => ("\uE9CE", Res("AccentHover", "#FF7DD3FC"), Res("AccentSoft", "#2638BDF8")),
        _ => ("\uE946", Res("AccentHover", "#FF7DD3FC"), Res("AccentSoft", "#2638BDF8"))
    };

    FontFamily IconFont() => TryFindResource("IconFont") as FontFamily ?? new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
    /// <summary>
    /// Looks up a theme brush through the resource tree and, if the key is missing or is not a
    /// Brush, parses the fallback ARGB hex string.
    /// </summary>
    Brush Res(string key, string fallback) =>
        TryFindResource(key) as Brush ?? (Brush)new BrushConverter().ConvertFromString(fallback)!;

    /// <summary>
    /// A borderless button template: a transparent rounded border around centred content, with a
    /// faint white wash (alpha 28 of 255) on hover, applied through the border named "b".
    /// </summary>
    static ControlTemplate FlatTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border), "b");
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;
        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(28, 255, 255, 255)), "b"));
        template.Triggers.Add(hover);
        return template;
    }

    // Read-only path boxes use a plain rounded template: a default template
    // would bring back the stock field chrome.
    static ControlTemplate PlainTextBoxTemplate()
    {
        // The ScrollViewer must be named PART_ContentHost, because TextBox places its editable
        // text in that part. Padding becomes the ScrollViewer's margin, and background and border
        // are template-bound to the TextBox's own values.
        var template = new ControlTemplate(typeof(TextBox));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(TextBox.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(TextBox.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(TextBox.BorderThicknessProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        var content = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        content.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(TextBox.PaddingProperty));
        border.AppendChild(content);
        template.VisualTree = border;
        return template;
    }
}
