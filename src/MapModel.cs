/*
 * The map's model types: geographic and screen points, the markers, lines and saved track layers
 * that MapView draws, and the banner (MapBanner) it shows across the top of the map.
 */
using System;
using System.Collections.Generic;
using CalnoRiaInstaller.Field;

namespace App;

public readonly struct GeoPoint
{
    public readonly double Lat;
    public readonly double Lon;

    public GeoPoint(double lat, double lon)
    {
        Lat = lat;
        Lon = lon;
    }

    public override string ToString() => FormattableString.Invariant($"{Lat:0.000000}, {Lon:0.000000}");
}

public readonly struct ScreenPoint
{
    public readonly float X;
    public readonly float Y;

    public ScreenPoint(float x, float y)
    {
        X = x;
        Y = y;
    }
}

public sealed class MapMarker
{
    public GeoPoint Position;
    public MarkerKind Kind;
    public string Label;
    public bool IsAlert;
    public uint Color;
    public object Payload;
}

public sealed class MapPolyline
{
    public List<GeoPoint> Points = new();
    public uint Color;
    public float Width;
    public float[] Dash;
    public bool Shadow;
    public string Label;
}

public sealed class TrackLayer
{
    public string Key;
    public string Title;
    public string Info;
    public uint Color;
    public bool Visible;
    public bool Deleted;
    public List<MapPolyline> Lines = new();
    public List<MapMarker> Pins = new();
}

/// <summary>The banner drawn across the top of the map, with its buttons.</summary>
public sealed class MapBanner
{
    public string Title;
    public List<(string, Action)> Buttons = new();
    public uint Background = 0xEB0B1D13;
    public uint BorderColor = 0x40A2BDA8;
    public uint TextColor = 0xFFE8F2EA;
    public bool IsPulsing;
}
