/*
 * Reads hardware and system details from PcSpecsService when the view loads or Refresh is clicked.
 * It shows them grouped by Section and can copy them to the clipboard as text.
 */
using QuanoNix.Models;
using QuanoNix.Services;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;


namespace QuanoNix.Views;

public partial class SpecsView : UserControl
{
    List<SpecRow> _rows = new();

    public SpecsView()
    {
        InitializeComponent();
        // Loaded can fire again when the view is shown again, and each time the details are read
        // anew.
        Loaded += (_, _) => Load();
    }

    void Load()
    {
        _rows = PcSpecsService.Collect();
        SpecList.ItemsSource = _rows;

        ICollectionView? view = CollectionViewSource.GetDefaultView(_rows);
        view.GroupDescriptions.Clear();
        view.GroupDescriptions.Add(new PropertyGroupDescription("Section"));

        StatusText.Text = $"{_rows.Count} items, read at {DateTime.Now:t}.";
    }

    void Refresh_Click(object sender, RoutedEventArgs e) => Load();

    void Copy_Click(object sender, RoutedEventArgs e)
    {
        string text = string.Join(
            Environment.NewLine,
            _rows.Select(r => $"{r.Section} - {r.Item}: {r.Value}"));

        try
        {
            // Clipboard access can fail while another program holds the clipboard, and that case
            // is reported in StatusText instead of thrown.
            Clipboard.SetText(text);
            StatusText.Text = "Copied to the clipboard.";
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            StatusText.Text = "The clipboard is busy. Try again.";
        }
    }
}
