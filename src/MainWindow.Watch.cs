using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace App;

public sealed partial class MainWindow
{
    private PatchManager session;
    private PairedDevice pairedDevice;
    private List<Manifest> routes;
    private bool hasWarning;
    private string lastSerial;

    /// <summary>Starts following the attached watch.</summary>
    private void InitializeWatch()
    {
    }

    private void ImportRouteAsync() => throw new NotImplementedException();
    private void ExportRouteAsync() => throw new NotImplementedException();
    private void ClearSelection() => throw new NotImplementedException();
    private void OnItemTappedAsync(object sender, TappedEventArgs e) => throw new NotImplementedException();
    private string GetTargetVersion() => throw new NotImplementedException();
    private bool NeedsUpdate() => throw new NotImplementedException();
    private string BuildStatusText() => throw new NotImplementedException();

    private sealed class LibraryCheckContext
    {
        public MainWindow Owner;
        public string SearchKey, Name;
        public void CheckLibrary() => throw new NotImplementedException();
        public void OnLibraryError(Exception error) => throw new NotImplementedException();
        public bool HasKey(Manifest manifest) => throw new NotImplementedException();
        public string SelectLabel(Manifest manifest) => throw new NotImplementedException();
    }

    private sealed class DetailsPanel
    {
        public MainWindow Owner;
        public Grid Grid;
        public int RowIndex;
        public string Path, Key;
        public TextBlock VersionText, DetailText;
        public TextBlock AddRow(string label, string value, IBrush brush) => throw new NotImplementedException();
        public void Initialize() => throw new NotImplementedException();
        public void ManageFlow() => throw new NotImplementedException();
        public void ActivateFlow() => throw new NotImplementedException();
        public void LogsFlow() => throw new NotImplementedException();
        public void RefreshDetails() => throw new NotImplementedException();
        public void ResetDetails() => throw new NotImplementedException();
        public void LoadDisplayName() => throw new NotImplementedException();
        public void UpdateDetailText() => throw new NotImplementedException();
    }
}
