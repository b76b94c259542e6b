using System;
using System.Collections.Generic;

namespace App
{
    internal static class UiMetrics
    {
        public const double ButtonHeight = 14.0, FontSize = 11.5, LineSpacing = 1.6, ToolbarHeight = 40.0, IconSize = 8.0;
        public const double LabelHeight = 13, RowHeight = 15, PanelWidth = 40, PaddingLarge = 16;
        public const string Copyright = "© 2026 Bluefin Works";
    }

    /// <summary>
    /// Stores extend IDisposable, so whoever creates one is responsible for disposing it.
    /// </summary>
    internal interface IFileStore : IDisposable
    {
        string RootPath { get; }
        bool IsReady();
        /// <summary>
        /// The params path lets callers pass folder and file names as separate segments instead of
        /// one joined string.
        /// </summary>
        byte[] ReadBytes(params string[] path);
        bool HasFile(params string[] path);
        /// <summary>
        /// The path here is a plain array rather than params because C# only allows a params
        /// parameter in the last position.
        /// </summary>
        void SendFile(string[] path, string source, string target, Action<long, long> progress);
        string[] ListFiles(params string[] folder);
        void DeleteFile(params string[] path);
    }

    public interface ITrackRenderer
    {
        float ViewportWidth();
        float ViewportHeight();
        void FillBackground(uint color);
        void DrawPixelTile(string key, int[] pixels, float x, float y, float size);
        void DrawImageTile(string key, byte[] data, float x, float y, float size);
        void DrawTrail(IList<ScreenPoint> points, uint color, float width, float[] distances);
        void DrawPolygon(IList<ScreenPoint> points, uint color, uint outline, float width);
        void DrawCircle(float x, float y, float radius, uint color, uint outline, float width);
        void DrawQuad(float x, float y, float width, float height, uint color, uint outline, float angle, float scale);
        void DrawText(string text, float x, float y, float fontSize, uint color, bool bold, bool selected);
        ScreenPoint MeasureText(string text, float fontSize, bool bold, bool selected);
    }
}

namespace CalnoRiaInstaller.Field
{
    /// <summary>
    /// An unset field of each enum holds its first member, such as Trails or Off, because that
    /// member has value zero.
    /// </summary>
    public enum Prefer { Trails, Shortest, Roads }
    public enum GridKind { Off, Utm, Mgrs, Rso, LatLon }
    public enum BaseLayer { Military, Day, NightVision, Olive, Satellite }
    public enum MarkerKind { Pin, Start, End, Me, Beacon, BeaconSos, Dot, DrawPt }
    public enum SegKind { Trail, Straight, Terrain, Manual }
}
