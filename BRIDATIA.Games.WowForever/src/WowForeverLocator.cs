using Microsoft.Win32;
using BRIDATIA.Core;

namespace BRIDATIA.Games.WowForever;

/// <summary>
/// Finds a WoW Forever (_forever_, flavour "wowf" in the game's own .flavor.info file) install. The install
/// root is whatever holds the _forever_ folder.
/// </summary>
public static class WowForeverLocator
{
	public const string FlavorFolder = "_forever_";
	public const string ProductFlavor = "wowf";
	public const string ExeName = "Wow.exe";
	public const string MacAppName = "World of Warcraft.app";
	public const string MacProductDbPath = "/Users/Shared/Battle.net/Agent/product.db";
	public const string ProcessName = "Wow";

	private static readonly string[] CommonRelativeRoots =
	{
		@"Program Files (x86)\World of Warcraft",
		@"Program Files\World of Warcraft",
		@"World of Warcraft",
		@"Games\World of Warcraft",
		@"Battle.net\World of Warcraft",
		@"BattleNet\World of Warcraft",
		@"Blizzard\World of Warcraft",
		@"Blizzard Games\World of Warcraft",
	};

	/// <summary>The folders the locator reads, in order, for the selection guide.</summary>
	public static IReadOnlyList<string> Probes { get; } =
		OperatingSystem.IsMacOS()
		? new[]
		{
			"Battle.net's list of installed games (the product.db file in "
			+ "/Users/Shared/Battle.net/Agent)",
			"Any World of Warcraft client that is running right now, to see "
			+ "which folder it runs from",
			"The usual install folders (/Applications/World of Warcraft and "
			+ "the one in your home folder)",
		}
		: OperatingSystem.IsLinux()
		? new[]
		{
			"Battle.net's list of installed games (product.db) inside each Wine prefix it "
			+ "finds: " + string.Join("; ", WinePrefixes.Places),
			"Any World of Warcraft client running under Wine right now, to see which "
			+ "folder it runs from",
			"The usual install folders (Program Files) inside those same Wine prefixes",
		}
		: new[]
		{
			@"Battle.net's list of installed games (the product.db file in "
			+ @"ProgramData\Battle.net\Agent)",
			"World of Warcraft's own entries in the Windows registry, "
			+ "including its entry in the list of installed programs",
			"Any World of Warcraft client that is running right now, to see "
			+ "which folder it runs from",
			"The usual install folders on each fixed drive (for example C:\\Program "
			+ "Files (x86)\\World of Warcraft)",
		};

	/// <summary>Common install-root guesses for each already-known drive root (testable seam).</summary>
	public static IEnumerable<string> CommonRootsOn(IEnumerable<string> driveRoots)
	{
		foreach (var drive in driveRoots)
			foreach (var relative in CommonRelativeRoots)
				yield return Path.Combine(drive, relative.Replace('\\', Path.DirectorySeparatorChar));
	}

	public static IReadOnlyList<WowForeverInstall> Detect(LocatorEnvironment? environment = null)
	{
		environment ??= new LocatorEnvironment();
		var found = new List<WowForeverInstall>();
		void Add(string? path, InstallSource source)
		{
			var install = Validate(path, source);
			if (install is null || found.Any(f => SamePath(f.FlavorDir, install.FlavorDir)))
				return;
			found.Add(install);
		}

		// A running client is the ground truth when one is open.
		foreach (var path in Safe(environment.RunningClientPaths))
			Add(path, InstallSource.RunningGame);

		if (environment.ProductDbPath is { } dbPath)
			foreach (var path in BattleNetProductDb.ReadInstallPaths(dbPath))
				Add(path, InstallSource.BattleNet);

		// A prefix's own product db lists its games as Windows paths on its drive - the
		// same question the db answers on Windows itself.
		foreach (var path in Safe(environment.WinePrefixInstallPaths))
			Add(path, InstallSource.BattleNet);

		foreach (var path in Safe(environment.RegistryPaths))
			Add(path, InstallSource.Registry);

		foreach (var path in Safe(environment.CommonInstallRoots))
			Add(path, InstallSource.DefaultPath);

		return found;
	}

	/// <summary>Validate a chosen path: a _forever_ folder, or any directory that contains one.</summary>
	public static WowForeverInstall? Validate(string? path, InstallSource source)
	{
		if (string.IsNullOrWhiteSpace(path))
			return null;
		string full;
		try
		{
			full = Path.GetFullPath(path.Trim().Trim('"'));
		}
		catch
		{
			return null;
		}
		foreach (var candidate in CandidateFlavorDirs(full))
		{
			if (IsForeverClient(candidate))
				return new WowForeverInstall(TrimSeparators(candidate), source);
		}
		return null;
	}

	/// <summary>Whether this client binary belongs to the install (it sits in the install's flavour folder).</summary>
	public static bool IsClientOf(WowForeverInstall install, string exePath)
	{
		try
		{
			// A path inside a .app bundle is cut back to the bundle, whose
			// parent - not the bundle itself - is the flavour folder.
			var full = Path.GetFullPath(exePath);
			var cut = full.IndexOf(".app/", StringComparison.Ordinal);
			if (cut >= 0)
				full = full[..(cut + 4)];
			var dir = Path.GetDirectoryName(full);
			return dir is not null && SamePath(dir, install.FlavorDir);
		}
		catch
		{
			return false;
		}
	}

	public static string? ReadFlavor(string flavorDir)
	{
		try
		{
			var info = Path.Combine(flavorDir, ".flavor.info");
			if (!File.Exists(info))
				return null;
			return File.ReadLines(info).Select(l => l.Trim()).LastOrDefault(l => l.Length > 0 && !l.Contains('!'));
		}
		catch
		{
			return null;
		}
	}

	private static IEnumerable<string> CandidateFlavorDirs(string full)
	{
		var current = File.Exists(full) ? Path.GetDirectoryName(full) : full;
		if (!string.IsNullOrEmpty(current))
			yield return Path.Combine(current, "World of Warcraft", FlavorFolder);

		for (var depth = 0; depth < 6 && !string.IsNullOrEmpty(current); depth++)
		{
			if (string.Equals(Path.GetFileName(TrimSeparators(current)), FlavorFolder,
				StringComparison.OrdinalIgnoreCase))
				yield return current;
			yield return Path.Combine(current, FlavorFolder);
			current = Path.GetDirectoryName(TrimSeparators(current));
		}
	}

	private static bool IsForeverClient(string dir)
	{
		try
		{
			if (!Directory.Exists(dir))
				return false;
			if (!string.Equals(Path.GetFileName(TrimSeparators(dir)), FlavorFolder, StringComparison.OrdinalIgnoreCase))
				return false;
			var flavor = ReadFlavor(dir);
			if (flavor is not null)
				return string.Equals(flavor, ProductFlavor, StringComparison.OrdinalIgnoreCase);
			return File.Exists(Path.Combine(dir, ExeName)) || Directory.Exists(Path.Combine(dir, MacAppName));
		}
		catch
		{
			return false;
		}
	}

	internal static bool SamePath(string a, string b) =>
		string.Equals(TrimSeparators(a), TrimSeparators(b),
			OperatingSystem.IsWindows()
				? StringComparison.OrdinalIgnoreCase
				: StringComparison.Ordinal);

	private static string TrimSeparators(string path)
	{
		// "E:\" is a root, whose whole point is its separator - "E:\" and
		// "E:" are the SAME folder.
		var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		return trimmed.Length == 2 && trimmed[1] == ':'
			? trimmed + Path.DirectorySeparatorChar
			: trimmed;
	}

	/// <summary>A probe that reads an unreadable folder must not break detection.</summary>
	private static IEnumerable<string> Safe(Func<IEnumerable<string>> probe)
	{
		try
		{
			return probe().ToList();
		}
		catch
		{
			return new List<string>();
		}
	}
}

/// <summary>The machine-specific sources the locator reads, bundled so tests fake them as one.</summary>
public class LocatorEnvironment
{
	/// <summary>Install paths written down by Windows' registry entries (Windows only).</summary>
	public virtual IEnumerable<string> RegistryPaths()
	{
		return OperatingSystem.IsWindows()
			? WindowsRegistryProbe.WarcraftPaths()
			: [];
	}

	/// <summary>Modern Battle.net installs keep their game list in a protected db; null when unknown.</summary>
	public virtual string? ProductDbPath
	{
		get
		{
			if (OperatingSystem.IsMacOS())
				return WowForeverLocator.MacProductDbPath;
			if (OperatingSystem.IsLinux())
				return null; // one db per Wine prefix: WinePrefixInstallPaths
			var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			return string.IsNullOrEmpty(common)
				? null
				: Path.Combine(common, "Battle.net", "Agent", "product.db");
		}
	}

	/// <summary>The paths of running game clients (under Wine on Linux).</summary>
	public virtual IEnumerable<string> RunningClientPaths()
	{
		if (OperatingSystem.IsMacOS())
			return MacRunningClientPaths();
		if (OperatingSystem.IsLinux())
			return WinePrefixes.RunningExePaths(WowForeverLocator.ExeName);
		return WindowsRunningClientPaths();
	}

	/// <summary>
	/// Each Wine prefix holds its own Windows copy of Battle.net's install list;
	/// its paths are mapped back onto the prefix's drives.
	/// </summary>
	public virtual IEnumerable<string> WinePrefixInstallPaths()
	{
		if (!OperatingSystem.IsLinux())
			yield break;
		foreach (var prefix in WinePrefixes.Find())
		{
			// The db sits in the prefix's CommonApplicationData (drive_c\ProgramData).
			var dbPath = Path.Combine(prefix, "drive_c", "ProgramData", "Battle.net", "Agent", "product.db");
			foreach (var windowsPath in BattleNetProductDb.ReadWindowsInstallPaths(dbPath))
			{
				// Only drives this prefix actually has.
				var unix = WinePrefixes.ToUnixPath(prefix, windowsPath);
				if (unix is not null)
					yield return unix;
			}
		}
	}

	// `ps` lists each process's executable path, which Process does not give here.
	private static IEnumerable<string> MacRunningClientPaths()
	{
		var found = new List<string>();
		try
		{
			var info = new System.Diagnostics.ProcessStartInfo("/bin/ps", "-axo comm=")
			{
				RedirectStandardOutput = true,
				UseShellExecute = false,
				CreateNoWindow = true,
			};
			using var process = System.Diagnostics.Process.Start(info);
			if (process is null)
				return found;
			while (process.StandardOutput.ReadLine() is { } line)
			{
				var comm = line.Trim();
				if (comm.Contains("/World of Warcraft.app/Contents/MacOS/", StringComparison.Ordinal))
					found.Add(comm);
			}
			process.WaitForExit(2000);
		}
		catch
		{
		}
		return found;
	}

	private static IEnumerable<string> WindowsRunningClientPaths()
	{
		System.Diagnostics.Process[] processes;
		try
		{
			processes = System.Diagnostics.Process.GetProcessesByName(WowForeverLocator.ProcessName);
		}
		catch
		{
			yield break;
		}
		foreach (var process in processes)
		{
			string? path = null;
			try
			{
				path = process.MainModule?.FileName;
			}
			catch
			{
				// A process whose module can't be read (protected, 32/64-bit mix); the
				// running install is then caught by the other sources.
			}
			finally
			{
				process.Dispose();
			}
			if (!string.IsNullOrEmpty(path))
				yield return path;
		}
	}

	/// <summary>Where the machine may already have an install, for filling in the path for the user.</summary>
	public virtual IEnumerable<string> CommonInstallRoots()
	{
		// On Linux the game lives inside a Wine prefix, so the roots come from
		// each prefix's drive_c.
		if (OperatingSystem.IsLinux())
		{
			foreach (var prefix in WinePrefixes.Find())
			{
				yield return Path.Combine(prefix, "drive_c", "Program Files (x86)", "World of Warcraft");
				yield return Path.Combine(prefix, "drive_c", "Program Files", "World of Warcraft");
			}
			yield break;
		}

		if (OperatingSystem.IsMacOS())
		{
			yield return "/Applications/World of Warcraft";
			yield return Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
				"Applications",
				"World of Warcraft");
			yield break;
		}

		foreach (var root in WowForeverLocator.CommonRootsOn(FixedDriveRoots()))
			yield return root;
	}

	public virtual IEnumerable<string> FixedDriveRoots()
	{
		DriveInfo[] drives;
		try
		{
			drives = DriveInfo.GetDrives();
		}
		catch
		{
			yield break;
		}
		foreach (var drive in drives)
		{
			bool fixedAndReady;
			try
			{
				fixedAndReady = drive.DriveType == DriveType.Fixed && drive.IsReady;
			}
			catch
			{
				fixedAndReady = false;
			}
			if (fixedAndReady)
				yield return drive.RootDirectory.FullName;
		}
	}
}
