/*
 * Builds one card per repair tool, grouped under an upper-case header per group, and runs the
 * chosen tool while its output streams into the log box. A click checks admin rights when the tool
 * needs them and asks for confirmation. It then disables every Run button and enables Stop while
 * SystemToolsService.RunAsync works. Output lines reach OutputBox through a UiProgress bound to
 * this control's dispatcher, and the shared _cts lets Stop or unloading the view cancel the run.
 */
using System.Windows;
using System.Windows.Controls;
using QuanoNix.Services;

namespace QuanoNix.Views;

public partial class SystemRepairView : UserControl
{
    /// <summary>
    /// Every Run button made by BuildRow, kept so SetBusy can disable them all while one tool runs.
    /// </summary>
    private readonly List<Button> _buttons = new();
    /// <summary>
    /// Non-null only during a run, so Stop and Unloaded cancel nothing when the view is idle.
    /// </summary>
    private CancellationTokenSource? _cts;

    public SystemRepairView()
    {
        InitializeComponent();

        // GroupBy keeps groups in the order their first tool appears in Tools, and keeps tool
        // order within each group.
        foreach (var group in SystemToolsService.Tools.GroupBy(t => t.Group))
        {
            ToolsPanel.Children.Add(new TextBlock
            {
                Text = group.Key.ToUpperInvariant(),
                Style = (Style)FindResource("NavHeader"),
                Margin = new Thickness(2, 10, 0, 8),
            });

            foreach (var tool in group)
                ToolsPanel.Children.Add(BuildRow(tool));
        }

        Unloaded += (_, _) => _cts?.Cancel();
    }

    private UIElement BuildRow(SystemTool tool)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        text.Children.Add(new TextBlock { Text = tool.Title, FontWeight = FontWeights.SemiBold, FontSize = 14 });
        text.Children.Add(new TextBlock
        {
            Text = tool.Description,
            Style = (Style)FindResource("Muted"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0),
        });
        grid.Children.Add(text);

        // The tool rides on the button's Tag so the one shared Run_Click handler knows which tool
        // was clicked.
        var run = new Button
        {
            Content = "Run",
            Style = (Style)FindResource("GhostBtn"),
            VerticalAlignment = VerticalAlignment.Center,
            Tag = tool,
        };
        run.Click += Run_Click;
        Grid.SetColumn(run, 1);
        grid.Children.Add(run);

        _buttons.Add(run);

        return new Border
        {
            Style = (Style)FindResource("Card"),
            Margin = new Thickness(0, 0, 0, 8),
            Child = grid,
        };
    }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: SystemTool tool })
            return;

        if (tool.NeedsAdmin && !AdminPrompt.Ensure(tool.Title))
            return;

        // A tool with a warning that also needs a restart shows its description, the warning, the
        // restart notice and the question as four blank-line-separated paragraphs.
        string question = tool.Description
            + (tool.Warning != null ? $"\n\n{tool.Warning}" : "")
            + (tool.NeedsRestart ? "\n\nYou will need to restart afterwards." : "")
            + "\n\nRun it now?";

        var image = tool.Warning != null ? MessageBoxImage.Warning : MessageBoxImage.Question;

        if (Dialog.Show(question, tool.Title, MessageBoxButton.OKCancel, image) != MessageBoxResult.OK)
            return;

        // The token source must exist before SetBusy enables Stop, or an early Stop click would
        // find nothing to cancel.
        _cts = new CancellationTokenSource();
        SetBusy(true);
        OutputBox.Clear();
        StatusLine.Text = $"Running: {tool.Title}…";

        // Lines reported from a worker thread are queued onto this control's dispatcher before
        // Append touches OutputBox.
        var progress = new UiProgress<string>(Dispatcher, line => Append(line));

        try
        {
            bool ok = await SystemToolsService.RunAsync(tool, progress, _cts.Token);

            StatusLine.Text = (ok ? "Finished: " : "Finished with problems, see the log: ")
                + tool.Title + (tool.NeedsRestart ? ". Restart to complete it." : ".");
        }
        catch (OperationCanceledException)
        {
            StatusLine.Text = "Stopped.";
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // This handler sits before the general one, which would otherwise catch a
            // Win32Exception first.
            StatusLine.Text = $"This tool is not available on this PC: {ex.Message}";
        }
        catch (Exception ex)
        {
            StatusLine.Text = $"It did not finish: {ex.Message}";
        }
        finally
        {
            // Runs on success, cancel and failure alike, so the buttons come back on and Stop goes
            // off.
            SetBusy(false);
            _cts = null;
        }
    }

    private void Append(string line)
    {
        OutputBox.AppendText(line + Environment.NewLine);
        OutputBox.ScrollToEnd();
    }

    private void SetBusy(bool busy)
    {
        CancelBtn.IsEnabled = busy;

        foreach (var b in _buttons)
            b.IsEnabled = !busy;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _cts?.Cancel();
    }
}
