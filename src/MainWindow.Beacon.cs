/*
 * The Beacon page's moving parts around BuildBeaconView and ApplyRouteData: the poll of the backend's
 * aggregate for the beacon id, the timer's tick, following the beacon on the map, the choice of
 * one session in the list, the page's menu (the beacon page, its share link, the beacon id) and
 * the four cards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using App.Map;
using CalnoRiaInstaller.Field;
using Localization;

namespace App;

public sealed partial class MainWindow
{
    private MapHost beaconMap;
    private DispatcherTimer countdownTimer;
    private string currentRouteId;
    private InfoCard statusCard, positionCard, elevationCard, distanceCard;
    /// <summary>The chosen session's place in the list; -1 while the map follows the live track.</summary>
    private int chosenSessionIndex = -1;
    /// <summary>isFollowing: the map follows the beacon; panning or zooming the map stops it.</summary>
    private bool firstLoad, isFollowing = true;
    private ActionButton followButton;

    /// <summary>
    /// Fetches the aggregate of the beacon id and shows it. Refilling the list clears its choice,
    /// so a chosen session is chosen again afterwards; until a beacon has data every load counts
    /// as the first and re-centres.
    /// </summary>
    private async Task PollAsync()
    {
        JsonObject data;
        try
        {
            data = await FetchBeaconAsync(currentRouteId);
        }
        catch (Exception error)
        {
            SetStatus(Strings.BeaconUnreachable() + error.Message, true);
            return;
        }
        int chosen = chosenSessionIndex;
        ApplyRouteData(data, firstLoad);
        firstLoad = data?[Strings.ah()] == null;
        if (chosen >= 0)
        {
            itemList.SelectedIndex = chosen;
        }
    }

    /// <summary>The backend's aggregate of the beacon id.</summary>
    private static async Task<JsonObject> FetchBeaconAsync(string id) => JsonNode.Parse(await BackendClient.Http.GetStringAsync(new Uri(BackendClient.BaseAddress, "beacon/" + Uri.EscapeDataString(id)))) as JsonObject;

    /// <summary>The timer's tick; the timer outlives the page, so leaving the page stops it.</summary>
    private void OnPollTimerTick(object sender, EventArgs e)
    {
        if (currentStep != Step.Beacon)
        {
            countdownTimer.Stop();
            return;
        }
        _ = PollAsync();
    }

    /// <summary>
    /// A chosen session draws only its part of the track (the fixes between its start and its end
    /// or last fix) and stops the live redraw. A poll's refill of the list also clears the choice,
    /// but then the removed row is no longer listed; only a cleared choice of a listed row goes
    /// back to live.
    /// </summary>
    private void OnSessionSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        MapView view = beaconMap.Model;
        if (itemList.SelectedItem is ListEntry { Payload: JsonObject session })
        {
            // A poll choosing the same session again redraws it without moving the view.
            bool again = chosenSessionIndex == itemList.SelectedIndex;
            chosenSessionIndex = itemList.SelectedIndex;
            long start = GetLong(session, Strings.Gg());
            long end = GetLong(session, Strings.GH());
            long until = end > 0 ? end : GetLong(session, Strings.gV());
            // The session sits in the aggregate's session list, so its parent's parent holds the track.
            List<GeoPoint> part = ParseCoordinates(session.Parent?.Parent as JsonObject).Where(point => point[2] >= start && point[2] <= until).Select(DelegateCache.Instance.ArrayToGeoPoint).ToList();
            view.Lines.Clear();
            view.Markers.Clear();
            if (part.Count > 0)
            {
                view.Lines.Add(new MapPolyline { Points = part, Color = 0xFF00E5FFu, Width = 4f });
                view.Markers.Add(new MapMarker { Position = part[0], Kind = MarkerKind.Start, Label = Strings.Gb() });
                view.Markers.Add(new MapMarker { Position = part[part.Count - 1], Kind = MarkerKind.End, Label = Strings.BeaconSessionEnd() });
                if (!again)
                {
                    view.FitBounds(part);
                }
            }
            view.ViewChanged.Invoke();
        }
        else if (chosenSessionIndex >= 0 && e.RemovedItems.Count > 0 && e.RemovedItems[0] is ListEntry { Payload: JsonObject left } cleared && ((List<ListEntry>)itemList.ItemsSource).Contains(cleared))
        {
            chosenSessionIndex = -1;
            // Redrawn from the aggregate the list was filled from, once the list is done with its change.
            Dispatcher.UIThread.Post(() => ApplyRouteData(left.Parent?.Parent as JsonObject, false));
        }
    }

    /// <summary>Follows the beacon or stops following it; the action's label tells which.</summary>
    private void ToggleFollowing()
    {
        isFollowing = !isFollowing;
        followButton.Label = Strings.gG() + (isFollowing ? Strings.gH() : Strings.gg());
        MapMarker beacon = beaconMap.Model.Markers.LastOrDefault(marker => marker.Kind is MarkerKind.Beacon or MarkerKind.BeaconSos);
        if (isFollowing && beacon != null)
        {
            beaconMap.Model.CenterOn(beacon.Position);
        }
    }

    /// <summary>Called on every zoom or pan by the user: following stops.</summary>
    private void StopFollowing()
    {
        if (isFollowing)
        {
            ToggleFollowing();
        }
    }

    private IEnumerable<MenuAction> BuildMenuItems() => new[]
    {
        MenuAction.Create(Strings.BeaconOpenPage(), OpenBeaconPage),
        MenuAction.Create(Strings.BeaconShareLink(), OpenShareLink),
        MenuAction.Create(Strings.MenuSeparator(), null),
        MenuAction.Create(Strings.BeaconSetId(), AskBeaconIdAsync),
    };

    /// <summary>Asks for the beacon id; one that passes cX() is saved and the page starts on it.</summary>
    private async void AskBeaconIdAsync()
    {
        string id = (await Dialogs.PromptForTextAsync(this, Strings.BeaconSetId(), Strings.BeaconIdPrompt(), currentRouteId, 64))?.Trim();
        if (id == null)
        {
            return;
        }
        if (!Regex.IsMatch(id, Strings.cX()))
        {
            SetStatus(Strings.BeaconIdRefused(), true);
            return;
        }
        ConfigFile.SaveSetting(Strings.cw(), id);
        BuildBeaconView();
    }

    private void ShowHelp() => _ = ShowInfoDialogAsync(Strings.BeaconHelp());

    internal sealed partial class DelegateCache
    {
        public GeoPoint ArrayToGeoPoint(double[] point) => new(point[0], point[1]);

        /// <summary>Latitude and longitude in range; NaN fails both tests.</summary>
        public bool IsCoordinatePair(double[] point) => Math.Abs(point[0]) <= 90 && Math.Abs(point[1]) <= 180;
    }
}

/// <summary>One of the Beacon page's four cards: a title, a value and a detail line.</summary>
internal sealed class InfoCard : Border
{
    private readonly TextBlock value, detail;

    public InfoCard(string title)
    {
        value = Palette.CreateText(Strings.f(), Palette.TextPrimary, 20, FontWeight.SemiBold, false);
        detail = Palette.CreateText(Strings.f(), Palette.TextMuted, 12, FontWeight.Normal, true);
        Background = Palette.Surface;
        BorderBrush = Palette.BorderSubtle;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(12);
        Padding = new Thickness(16, 12);
        Child = new StackPanel { Spacing = 4, Children = { Palette.CreateCaption(title), value, detail } };
    }

    /// <summary>The brush colours the value only.</summary>
    public void Update(string value, string detail, IBrush brush)
    {
        this.value.Text = value;
        this.value.Foreground = brush;
        this.detail.Text = detail;
    }
}
