using System;
using System.Collections.Generic;
using Avalonia.Controls;

namespace App;

/// <summary>The control that draws a MapView and hands it the pointer input.</summary>
public sealed class MapHost : Control, ITrackRenderer
{
    public MapView Model;

    float ITrackRenderer.Zoom() => throw new NotImplementedException();
    float ITrackRenderer.Opacity() => throw new NotImplementedException();
    public void SetColor(uint color) => throw new NotImplementedException();
    public void AddMarker(string id, int[] values, float x, float y, float z) => throw new NotImplementedException();
    public void AddIcon(string id, byte[] data, float x, float y, float z) => throw new NotImplementedException();
    public void DrawTrail(IList<ScreenPoint> points, uint color, float width, float[] distances) => throw new NotImplementedException();
    public void DrawSegments(IList<ScreenPoint> points, uint color, uint outline, float width) => throw new NotImplementedException();
    public void DrawCircle(float x, float y, float radius, uint color, uint outline, float width) => throw new NotImplementedException();
    public void DrawQuad(float x, float y, float width, float height, uint color, uint outline, float angle, float scale) => throw new NotImplementedException();
    public void AddLayer(string id, float x, float y, float z, uint color, bool visible, bool selected) => throw new NotImplementedException();
    public ScreenPoint CreatePoint(string id, float value, bool visible, bool selected) => throw new NotImplementedException();
}
