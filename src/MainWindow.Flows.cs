using System;
using Avalonia.Controls;
using Avalonia.Input;

namespace App;

public sealed partial class MainWindow
{
    private Manifest chosenMap;

    private void ShowInstallStart() => throw new NotImplementedException();
    private void ShowInstallProgress() => throw new NotImplementedException();
    private void ShowActivateStep() => throw new NotImplementedException();
    private void ShowDoneStep() => throw new NotImplementedException();

    private sealed partial class StepNavigator
    {
        public void ReloadManageAsync() => throw new NotImplementedException();
        public void Hide() => throw new NotImplementedException();
        public void InitializeAsync() => throw new NotImplementedException();
    }

    /// <summary>The map chooser: the catalog's maps for this watch, narrowed by the search box.</summary>
    private sealed class ReadinessWaiter
    {
        public MainWindow Owner;
        public string Key;
        public TextBox SearchBox;
        public ListBox ResultsList;
        public TextBlock StatusText;
        public void OnSearchTextChanged(object? sender, TextChangedEventArgs e) => throw new NotImplementedException();
        public void OnSelectionChanged(object? sender, SelectionChangedEventArgs e) => throw new NotImplementedException();
        public void OnTappedAsync(object? sender, TappedEventArgs e) => throw new NotImplementedException();
        public void Refresh() => throw new NotImplementedException();
        public void RefreshNow() => throw new NotImplementedException();
        public void ShowError(Exception error) => throw new NotImplementedException();
    }
}
