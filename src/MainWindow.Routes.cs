using System;
using Avalonia.Controls;
using Avalonia.Input;
using App.Map;

namespace App;

public sealed partial class MainWindow
{
    private MapHost routeLayer, secondRouteView;
    private string scanDirectory = PlatformPaths.ActivityPath;
    private string lastPath;

    private void ReloadLibraryAsync() => throw new NotImplementedException();
    private void OpenActivityAsync() => throw new NotImplementedException();
    private void DeleteRouteAsync() => throw new NotImplementedException();
    private void ShareRouteAsync() => throw new NotImplementedException();
    private void ConnectDeviceAsync() => throw new NotImplementedException();
    private void ImportActivityAsync() => throw new NotImplementedException();
    private void OnStepSelectionChanged(object sender, SelectionChangedEventArgs e) => throw new NotImplementedException();
    private void SyncActivitiesAsync() => throw new NotImplementedException();
    private void InitializeAsync() => throw new NotImplementedException();
    private void ExportRoute() => throw new NotImplementedException();
    private void ResolveBeaconsAsync() => throw new NotImplementedException();
    private void OnModeSelectionChanged(object sender, SelectionChangedEventArgs e) => throw new NotImplementedException();
    private void OnPoiTappedAsync(object sender, TappedEventArgs e) => throw new NotImplementedException();
    private void LoadSampleData() => throw new NotImplementedException();
    private ListEntry CreateListRow(EntryWrapper entry, bool linked) => throw new NotImplementedException();

    private sealed class ItemKeyFilter
    {
        public string Key;
        public bool Matches(ListEntry entry) => throw new NotImplementedException();
    }

    internal sealed partial class DelegateCache
    {
        public GeoPoint CoordinateToCanvasPoint(TrackPoint point) => throw new NotImplementedException();
        public GeoPoint SampleToCanvasPoint(ReadingSample sample) => throw new NotImplementedException();
        public void EnsureDataFolder() => throw new NotImplementedException();
        public bool HasLinkedSource(ListEntry entry) => throw new NotImplementedException();
    }
}
