using Microsoft.Win32;

namespace BRIDATIA.Games.WowForever;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class WindowsRegistryProbe
{
	private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

	/// <summary>
	/// Install locations Windows itself knows about: Blizzard's own World of Warcraft key and any
	/// Uninstall entry for World of Warcraft.
	/// </summary>
	public static IEnumerable<string> WarcraftPaths()
	{
		var found = new List<string>();
		foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
		{
			foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
			{
				try
				{
					using var baseKey = RegistryKey.OpenBaseKey(hive, view);
					using (var blizzard = baseKey.OpenSubKey(@"SOFTWARE\Blizzard Entertainment\World of Warcraft"))
					{
						if (blizzard?.GetValue("InstallPath") is string installPath && installPath.Length > 0)
							found.Add(installPath);
					}
					using var uninstall = baseKey.OpenSubKey(UninstallKey);
					if (uninstall is null)
						continue;
					foreach (var name in uninstall.GetSubKeyNames())
					{
						if (!name.Contains("World of Warcraft", StringComparison.OrdinalIgnoreCase)
							&& !name.Contains("WoW", StringComparison.Ordinal))
						{
							continue;
						}
						using var entry = uninstall.OpenSubKey(name);
						if (entry?.GetValue("DisplayName") is not string displayName ||
							!displayName.Contains("World of Warcraft", StringComparison.OrdinalIgnoreCase))
						{
							continue;
						}
						if (entry.GetValue("InstallLocation") is string location && location.Length > 0)
							found.Add(location);
					}
				}
				catch
				{
					// An unreadable hive (permissions, 32-bit view of a 64-bit key) is not an install.
				}
			}
		}
		return found;
	}
}
