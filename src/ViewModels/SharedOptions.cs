using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Core.Desktop.ViewModels;

/// <summary>
/// UI option for selecting sync scope when adding a Space.
/// </summary>
public sealed record SyncScopeOption(string Id, string Label);

/// <summary>
/// UI option exposed in the settings theme selector.
/// </summary>
public sealed record ThemeOption(string Id, string Label);

/// <summary>
/// UI option for one local Core space shown in account import/export dialogs.
/// </summary>
public sealed partial class ShareCoreSpaceOption : ObservableObject
{
    public ShareCoreSpaceOption(Guid id, string slug, string name, bool isSelected)
    {
        Id = id;
        Slug = slug;
        Name = name;
        IsSelected = isSelected;
    }

    public Guid Id { get; }
    public string Slug { get; }
    public string Name { get; }

    /// <summary>
    /// The generator adds an IsSelected property that raises change events, which is why the class
    /// must be partial. Id, Slug and Name never change, so only the selection notifies.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;
}
