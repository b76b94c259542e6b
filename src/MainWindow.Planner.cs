using System;
using System.Globalization;
using Avalonia.Controls;
using Routing;

namespace App;

public sealed partial class MainWindow
{
    private static readonly CultureInfo DateCulture = CultureInfo.InvariantCulture;
    private PlannerProfile profile = new();
    private MapHost mapView;
    private TextBox nameBox, addressBox, codeBox;
    private TextBlock startLabel, codeHint, hintLabel, distanceLabel, appText;
    private StackPanel pointList, filesPanel, groupTwo;
    private MenuAction primaryButton, exportButton, importButton, filesRow;

    private void BuildLayout3() => throw new NotImplementedException();
    private GeoPoint? UpdateCoordinateLabel(TextBox box, TextBlock label) => throw new NotImplementedException();
    private void RemoveWaypoint(int index) => throw new NotImplementedException();
    private void AnimateSegmentAsync(int index, int direction) => throw new NotImplementedException();
    private void GoForward() => throw new NotImplementedException();
    private void RemoveLastWaypoint() => throw new NotImplementedException();
    private void GoBack() => throw new NotImplementedException();
    private Control WrapInCard(StackPanel content) => throw new NotImplementedException();
}
