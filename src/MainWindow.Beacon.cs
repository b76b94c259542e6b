using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace App;

public sealed partial class MainWindow
{
    private MapHost chartView;
    private DispatcherTimer countdownTimer;
    private string currentRouteId;
    private InfoCard probeJob, fetchJob, elevationCard, distanceCard;
    private int elapsedTicks = -1;
    private bool firstLoad, isFirstPage;
    private ActionButton bannerLine;

    private Task PollAsync() => throw new NotImplementedException();
    private void OnSettingsClosedAsync(object sender, EventArgs e) => throw new NotImplementedException();
    private void OnProfileChangedAsync(object sender, SelectionChangedEventArgs e) => throw new NotImplementedException();
    private void ToggleRecording() => throw new NotImplementedException();
    private void StopRecordingIfIdle() => throw new NotImplementedException();
    private IEnumerable<MenuAction> BuildMenuItems() => throw new NotImplementedException();
    private void ShowHelpAsync() => throw new NotImplementedException();

    internal sealed partial class DelegateCache
    {
        public GeoPoint CoordinatePointAlt(double[] point) => throw new NotImplementedException();
        public bool IsCoordinatePair(double[] point) => throw new NotImplementedException();
    }
}

/// <summary>One of the Beacon page's four cards: a title, a value and a detail line.</summary>
internal sealed class InfoCard : Border
{
    public InfoCard(string title) => throw new NotImplementedException();
    public void Update(string value, string detail, IBrush brush) => throw new NotImplementedException();
}
