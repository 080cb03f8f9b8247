using System.Text;

namespace BRIDATIA.Games.WowForever;

public static class BattleNetProductDb
{
	private const int MaxFileBytes = 8 * 1024 * 1024;
	private const int MaxPathBytes = 520;

	private delegate IReadOnlyList<string> Extractor(ReadOnlySpan<byte> data);

	public static IReadOnlyList<string> ReadInstallPaths(string productDbPath)
	{
		var extract = OperatingSystem.IsWindows() || OperatingSystem.IsLinux()
			? new Extractor(ExtractPaths)
			: ExtractPosixPaths;
		return Read(productDbPath, extract);
	}

	/// <summary>The db's paths are backslash Windows paths, whatever the machine - for reading the copies inside a prefix.</summary>
	public static IReadOnlyList<string> ReadWindowsInstallPaths(string productDbPath) =>
		Read(productDbPath, ExtractPaths);

	private static IReadOnlyList<string> Read(string productDbPath, Extractor extract)
	{
		try
		{
			var info = new FileInfo(productDbPath);
			if (!info.Exists || info.Length == 0 || info.Length > MaxFileBytes)
				return Array.Empty<string>();
			byte[] data;
			using (var stream = new FileStream(productDbPath, FileMode.Open, FileAccess.Read,
				FileShare.ReadWrite | FileShare.Delete))
			{
				data = new byte[stream.Length];
				stream.ReadExactly(data);
			}
			return extract(data);
		}
		catch
		{
			// Battle.net holds this file (and rewrites it while booting); a stale
			// cached copy would be wrong rather than helpful, so just report nothing.
			return Array.Empty<string>();
		}
	}

	public static IReadOnlyList<string> ExtractPaths(ReadOnlySpan<byte> data)
	{
		var found = new List<string>();
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		for (var i = 0; i + 3 < data.Length; i++)
		{
			if (!IsAsciiLetter(data[i]) || data[i + 1] != (byte)':' ||
				(data[i + 2] != (byte)'/' && data[i + 2] != (byte)'\\'))
			{
				continue;
			}
			// A drive letter right after a path character is inside a longer string;
			// after a space or any other byte it starts a new path.
			if (i > 0 && IsPathByte(data[i - 1]) && data[i - 1] != (byte)' ')
				continue;
			var end = i + 3;
			while (end < data.Length && end - i < MaxPathBytes && IsPathByte(data[end]))
				end++;
			string path;
			try
			{
				path = new UTF8Encoding(false, true).GetString(data.Slice(i, end - i));
			}
			catch
			{
				i = end;
				continue;
			}
			path = path.Replace('/', '\\').TrimEnd('\\', ' ');
			if (path.Length >= 4 && seen.Add(path))
				found.Add(path);
			i = end;
		}
		return found;
	}

	/// <summary>A macOS Battle.net db stores POSIX paths; <see cref="ExtractPaths"/> only reads Windows ones.</summary>
	public static IReadOnlyList<string> ExtractPosixPaths(ReadOnlySpan<byte> data)
	{
		var found = new List<string>();
		var seen = new HashSet<string>(StringComparer.Ordinal);
		for (var i = 0; i + 2 < data.Length; i++)
		{
			if (data[i] != (byte)'/' || !IsAsciiLetter(data[i + 1]))
				continue;
			// A path continues a preceding path character; any other byte
			// (a quote, a control byte) starts a new string.
			if (i > 0 && IsPathByte(data[i - 1]))
				continue;
			var end = i + 1;
			while (end < data.Length && end - i < MaxPathBytes && IsPathByte(data[end]))
				end++;
			string path;
			try
			{
				path = new UTF8Encoding(false, true).GetString(data.Slice(i, end - i));
			}
			catch
			{
				i = end;
				continue;
			}
			path = path.TrimEnd('/', ' ');
			if (path.Length >= 4 && seen.Add(path))
				found.Add(path);
			i = end;
		}
		return found;
	}

	private static bool IsAsciiLetter(byte b) => (uint)((b | 0x20) - 'a') <= 'z' - 'a';

	/// <summary>
	/// Printable ASCII minus the characters Windows forbids in a path; bytes
	/// &gt;= 128 are treated as part of a path (they are, in Battle.net's UTF-8).
	/// </summary>
	private static bool IsPathByte(byte b)
	{
		if (b >= 128)
			return true;
		if (b < 32 || b == 127)
			return false;
		return b is not ((byte)'"' or (byte)'*' or (byte)'<' or (byte)'>' or (byte)'?' or (byte)'|');
	}
}
