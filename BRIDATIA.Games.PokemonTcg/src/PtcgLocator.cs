/*
 * Reports whether the game is installed, by checking that its fixed data folder exists, and
 * whether it is running, by looking for a process under any of three names. An environment
 * variable set to exactly "1" makes both checks report true.
 */
using System.Diagnostics;

namespace BRIDATIA.Games.PokemonTcg;

/// <summary>Read-only locator for Pokémon TCG Live: fixed data folder, no registry. Its data
/// surfaces are the copy-to-clipboard exports (deck lists and battle logs) — see
/// <c>PtcgClipboardParser</c>.</summary>
public static class PtcgLocator
{
    /// <summary>
    /// Names are tried in order, and the first name with at least one matching process ends the
    /// search.
    /// </summary>
    private static readonly string[] ProcessNames = ["Pokemon TCG Live", "PokemonTCGLive", "Pokémon TCG Live"];

    public static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "AppData", "LocalLow", "pokemon", "Pokemon TCG Live");

    // Launch self-test only.
    private static bool FakeRunning =>
        Environment.GetEnvironmentVariable("BRIDATIA_PTCGL_FAKE_RUNNING") == "1";

    public static bool IsInstalled()
    {
        if (FakeRunning)
        {
            return true;
        }

        try
        {
            // Any exception from building the path or probing the folder counts as not installed.
            return Directory.Exists(DataDir);
        }
        catch
        {
            return false;
        }
    }

    public static bool IsRunning()
    {
        if (FakeRunning)
        {
            return true;
        }

        foreach (var name in ProcessNames)
        {
            Process[]? processes = null;
            try
            {
                processes = Process.GetProcessesByName(name);
            }
            catch
            {
                // A name whose lookup throws is skipped, so one failing name does not end the
                // whole check.
                continue;
            }

            try
            {
                if (processes.Length > 0)
                {
                    return true;
                }
            }
            finally
            {
                // Every returned Process is disposed, including on the early return above.
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }

        return false;
    }
}
