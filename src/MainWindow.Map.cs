using System;
using Avalonia.Controls;

namespace App;

public sealed partial class MainWindow
{
    private MapHost CreateMap(string name) => throw new NotImplementedException();

    private void BuildPanelLayout(Control header, MapHost map, string name) => throw new NotImplementedException();

    private void LoadLayers(MapHost map, string name) => throw new NotImplementedException();
}
