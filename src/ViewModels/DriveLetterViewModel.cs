using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Core.Desktop.ViewModels;

public partial class DriveLetterViewModel : ViewModelBase
{
    private readonly Action<char?> _close;

    [ObservableProperty]
    private char? selectedLetter;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    public DriveLetterViewModel(IReadOnlyList<char> availableLetters, char? preferredLetter, string label, Action<char?> close)
    {
        _close = close;
        Label = label;
        AvailableLetters = availableLetters;
        SelectedLetter = preferredLetter is { } preferred && availableLetters.Contains(preferred)
            ? preferred
            : availableLetters.Count > 0 ? availableLetters[0] : null;
    }

    public string Label { get; }

    public IReadOnlyList<char> AvailableLetters { get; }

    [RelayCommand]
    private void Cancel() => _close(null);

    [RelayCommand]
    private void Confirm()
    {
        if (SelectedLetter is not { } letter)
        {
            ErrorMessage = "Choisissez une lettre de lecteur.";
            return;
        }

        ErrorMessage = string.Empty;
        _close(letter);
    }
}
