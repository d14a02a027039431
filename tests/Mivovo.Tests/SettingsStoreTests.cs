/*
 * Checks that SettingsStore round-trips settings through the settings file in the test run's own
 * roaming folder. It also checks that Load rewrites a path under AppFolders.OldRoaming to the same
 * path under AppFolders.Roaming, and that a file that isn't JSON loads as default settings.
 */
using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo.Tests;

/// <summary>The settings file: what is saved comes back, and paths left under the old folder name are moved.</summary>
public class SettingsStoreTests
{
    [Fact]
    public void Saved_settings_come_back_and_old_folder_paths_point_at_the_new_one()
    {
        var settings = new ServerSettings
        {
            AccountServerHost = "localhost",
            AvatarImagePath = Path.Combine(AppFolders.OldRoaming, "avatars", "me.png"),
            HomeModules = new() { ["fleet"] = new ModuleLayout { Title = "Ships", Hidden = true } },
            RecentServers = { new RecentServerEntry { ServerId = "s1", Host = "localhost", Port = 9000 } },
        };
        SettingsStore.Save(settings);

        var loaded = SettingsStore.Load();
        Assert.Equal("localhost", loaded.AccountServerHost);
        // Only the folder is swapped: OldRoaming/avatars/me.png comes back as
        // Roaming/avatars/me.png.
        Assert.Equal(Path.Combine(AppFolders.Roaming, "avatars", "me.png"), loaded.AvatarImagePath);
        Assert.Equal(("Ships", true), (loaded.HomeModules!["fleet"].Title, loaded.HomeModules["fleet"].Hidden));
        Assert.Equal(9000, Assert.Single(loaded.RecentServers).Port);
    }

    [Fact]
    public void A_damaged_file_reads_as_fresh_settings()
    {
        Directory.CreateDirectory(AppFolders.Roaming);
        // Writes text that can't parse as JSON over the settings file, so Load must fall back to a
        // fresh ServerSettings.
        File.WriteAllText(AppFolders.InRoaming("settings.json"), "{ not json");
        Assert.Equal(ServerSettings.DefaultAccountServerHost, SettingsStore.Load().AccountServerHost);
    }
}
