using BRIDATIA.App.Linux.Platform;
using Xunit;

namespace BRIDATIA.Tests.Desktop;

public class LinuxAutostartTests
{
    // Job 4: launch at login writes the XDG autostart entry under XDG_CONFIG_HOME and removes it.
    [Fact]
    public void LaunchAtLogin_writes_and_removes_the_xdg_autostart_entry()
    {
        // The test environment must set XDG_CONFIG_HOME.
        var file = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "autostart", "syrelio.desktop");
        var login = new LinuxHead().LaunchAtLogin;
        // A path with a space checks that the Exec line quotes the AppImage path.
        Environment.SetEnvironmentVariable("APPIMAGE", "/opt/My Apps/companion.AppImage");
        try
        {
            login.Set(true);
            Assert.True(login.IsEnabled());
            Assert.Contains("Exec=\"/opt/My Apps/companion.AppImage\" --minimized\n", File.ReadAllText(file));
        }
        finally
        {
            Environment.SetEnvironmentVariable("APPIMAGE", null);
        }

        // Removal runs after APPIMAGE is cleared, so disabling must not depend on it.
        login.Set(false);
        Assert.False(login.IsEnabled());
        Assert.False(File.Exists(file));
    }
}
