/*
 * Defines BrokenItem, a scan result row that starts checked and raises PropertyChanged for
 * IsChecked only when the value actually changes.
 */
namespace QuanoNix.Services;

using System.ComponentModel;
using Microsoft.Win32;

/// <summary>One thing found by the scan.</summary>
public sealed class BrokenItem : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public string Kind { get; init; } = "";
    public string FullPath { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Scope { get; init; } = "";
    public string Target { get; init; } = "";

    private bool _isChecked = true;
    public bool IsChecked
    {
        get => _isChecked;
        set { if (_isChecked != value) { _isChecked = value; PropertyChanged?.Invoke(this, new(nameof(IsChecked))); } }
    }
}
