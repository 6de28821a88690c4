/*
 * Modal Explorer-restart question: Restart now sets DialogResult true and Later sets it false,
 * which closes the window and becomes ShowDialog's result.
 */
using System.Windows;
using System.Windows.Interop;
using QuanoNix.Services;

namespace QuanoNix.Views;

/// <summary>
/// Shown when a cleanup needs an Explorer restart to take effect.
/// </summary>
public partial class RestartPrompt : Window
{
    public RestartPrompt()
    {
        InitializeComponent();
    }

    protected override void OnSourceInitialized(System.EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The native window handle first exists here, so the dark frame is applied now.
        NativeMethods.ApplyDarkFrame(new WindowInteropHelper(this).Handle);
    }

    private void Now_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Later_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
