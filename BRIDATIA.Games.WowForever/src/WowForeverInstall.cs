namespace BRIDATIA.Games.WowForever;

/// <summary>A located WoW Forever install: the client flavour folder under the install root.</summary>
public sealed record WowForeverInstall(string FlavorDir, InstallSource Source)
{
	public string RootDir =>
		Path.GetDirectoryName(FlavorDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
		?? FlavorDir;

	/// <summary>The game binary. On macOS it is the .app bundle inside the flavour folder.</summary>
	public string ExePath => Path.Combine(FlavorDir, OperatingSystem.IsMacOS()
		? WowForeverLocator.MacAppName
		: WowForeverLocator.ExeName);

	public string AddOnsDir => Path.Combine(FlavorDir, "Interface", "AddOns");

	/// <summary>The per-account settings folders: WTF\Account\&lt;name&gt;.</summary>
	public string AccountsDir => Path.Combine(FlavorDir, "WTF", "Account");

	public string ConfigPath => Path.Combine(FlavorDir, "WTF", "Config.wtf");

	public string SourceText => Source switch
	{
		InstallSource.Manual => "Chosen by you",
		InstallSource.BattleNet => "From Battle.net's installed games",
		InstallSource.Registry => "From the Windows registry",
		InstallSource.RunningGame => "From the running game",
		_ => "Found in a common install folder",
	};
}
