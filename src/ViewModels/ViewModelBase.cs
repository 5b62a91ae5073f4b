/*
 * Gives view models a shared abstract base.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Core.Desktop.ViewModels;

/// <summary>
/// Adds nothing; change notification comes from ObservableObject.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
