using System;

namespace App;

public sealed partial class MainWindow
{
    private void InitializeView() => throw new NotImplementedException();
    private void ShowDetail(string title) => throw new NotImplementedException();
}
