using System;
using System.IO;
using BRIDATIA.Data;
using BRIDATIA.Games.Hearthstone;

namespace BRIDATIA.App.Services;

/// <summary>
/// Per-device key, created on first run under <see cref="AppPaths.Root"/> and reused afterwards.
/// </summary>
public sealed class DeviceIdentity
{
    public string Key { get; }

    public DeviceIdentity()
    {
        var path = Path.Combine(AppPaths.Root, "device.key");
        if (File.Exists(path))
        {
            // Trim drops surrounding whitespace or a trailing newline from a hand-edited key file.
            Key = File.ReadAllText(path).Trim();
            return;
        }
        Key = Attestation.NewDeviceKey();
        // Writing assumes the root directory already exists; an IO failure here propagates out of
        // the constructor.
        File.WriteAllText(path, Key);
    }
}
