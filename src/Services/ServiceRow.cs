/*
 * One Windows service as the Services page shows it, with the suggestion ServiceOptimizerService
 * judged for it. SortGroup orders rows: 0 safe to turn off, 1 review, 2 keep, 3 already off.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace QuanoNix.Services;

public sealed class ServiceRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Company { get; set; } = "";
    public string PathName { get; set; } = "";
    public string SafeWhen { get; set; } = "";
    public bool IsMicrosoft { get; set; }
    public bool IsCurated { get; set; }
    public int StartCount30 { get; set; }
    public string LastStartText { get; set; } = "";
    public int DependentsCount { get; set; }
    public string DependentsText { get; set; } = "";
    public bool HasDependents { get; set; }
    public int SortGroup { get; private set; } = 2;

    private string _state = "", _startMode = "", _suggestion = "", _reason = "", _saved = "";
    private bool _isSelected;
    public string State { get => _state; set => Set(ref _state, value); }
    public string StartMode { get => _startMode; set => Set(ref _startMode, value); }
    public string Suggestion { get => _suggestion; set { Set(ref _suggestion, value); OnChanged(nameof(CanTurnOff)); } }
    public string Reason { get => _reason; set => Set(ref _reason, value); }
    /// <summary>The start mode saved before TurnOff first disabled it; "" when never changed.</summary>
    public string Saved { get => _saved; set => Set(ref _saved, value); }
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    /// <summary>Only rows judged safe or worth a review are offered for turning off.</summary>
    public bool CanTurnOff => Suggestion is "Safe to turn off" or "Review";

    public string SearchText => $"{Name} {Title} {Description} {Company}";

    public void SetSuggestion(string suggestion, string reason, int sortGroup)
    {
        Suggestion = suggestion;
        Reason = reason;
        SortGroup = sortGroup;
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        OnChanged(name);
    }

    private void OnChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
