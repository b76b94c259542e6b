using System;

namespace App;

/// <summary>The attached watch.</summary>
internal sealed class PatchManager
{
    public static string LastError() => null;
    public string Title() => throw new NotImplementedException();
    public string Name() => throw new NotImplementedException();
    public string Version() => throw new NotImplementedException();
    public string Platform() => throw new NotImplementedException();
    public string Channel() => throw new NotImplementedException();
    public string StatusMessage() => throw new NotImplementedException();
    public ReleaseInfo CurrentRelease() => throw new NotImplementedException();
    public bool HasError() => throw new NotImplementedException();
    public bool IsInstalled() => throw new NotImplementedException();
    public bool CanInstall() => throw new NotImplementedException();
    public string Status() => throw new NotImplementedException();
    /// <summary>The watch's storage; the caller disposes it.</summary>
    public IFileStore OpenStore() => throw new NotImplementedException();
}

/// <summary>The watch last seen, kept in the settings.</summary>
internal sealed class PairedDevice
{
    public string Name;
    public DeviceProfile Profile;
}

internal sealed class DeviceProfile
{
    public string A;
}

/// <summary>An app release for one watch model.</summary>
internal sealed class ReleaseInfo
{
    public string a;
}
