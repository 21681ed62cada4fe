/*
 * Tests the rules on folder and file paths: the saved game-folder setting, manifest paths checked
 * by InstallPaths.Normalize, and symbolic links on the way to the game or its files.
 */
namespace Welberia.Launcher.Tests;

public sealed class PathsTests : Scratch
{
    [Fact]
    public void GameFolderSettingIsSavedNormalizedAndRefusedWhenNotAFolderPath()
    {
        string preferences = Dir("launcher/preferences.json");
        // No preferences file exists yet, so the given default comes back.
        Assert.Equal(Dir("default"), LauncherPreferences.Load(preferences, Dir("default")));

        string saved = LauncherPreferences.Save(preferences, Dir("games/./game/"));
        // The "./" segment and the trailing separator are dropped from what is stored.
        Assert.Equal(Dir("games/game"), saved);
        Assert.Equal(saved, LauncherPreferences.Load(preferences, Dir("default")));

        File.WriteAllText(Dir("Game.exe"), "");
        // A relative path, an existing file and a filesystem root are each refused, and the stored
        // folder stays as it was.
        Assert.Throws<InvalidDataException>(() => LauncherPreferences.Save(preferences, "games/game"));
        Assert.Throws<InvalidDataException>(() => LauncherPreferences.Save(preferences, Dir("Game.exe")));
        Assert.Throws<InvalidDataException>(() => LauncherPreferences.Save(preferences, Path.GetPathRoot(Root)!));
        Assert.Equal(saved, LauncherPreferences.Load(preferences, Dir("default")));
    }

    /// <summary>
    /// Each path breaks a rule: a backslash, a launcher-folder path, a reserved device name such as
    /// CON or COM1 even with an extension, a trailing dot or space, or an empty segment.
    /// </summary>
    [Theory]
    [InlineData("data\\a.bin")]
    [InlineData("AppData/settings.json")]
    [InlineData(".welberia-launcher/installed.json")]
    [InlineData("CON")]
    [InlineData("data/com1.txt")]
    [InlineData("data/a.")]
    [InlineData("data/a ")]
    [InlineData("data//a.bin")]
    public void ManifestPathOutsideTheRulesIsRefused(string path) =>
        Assert.Throws<InvalidDataException>(() => InstallPaths.Normalize(path));

    [Fact]
    public void SymbolicLinkOnTheWayToAGameFileIsRefused()
    {
        Directory.CreateDirectory(Dir("real/game/data"));
        Directory.CreateSymbolicLink(Dir("link"), Dir("real"));
        // A link anywhere above the game folder makes the folder itself refused.
        Assert.Throws<InvalidDataException>(() => new InstallPaths(Dir("link/game")));

        Directory.CreateSymbolicLink(Dir("real/game/linked"), Dir("real/game/data"));
        var paths = new InstallPaths(Dir("real/game"));
        Assert.Equal(Dir("real/game/data/a.bin"), paths.GameFile("data/a.bin"));
        // The same target reached through a link inside the game folder is refused, while the
        // direct path resolves.
        Assert.Throws<InvalidDataException>(() => paths.GameFile("linked/a.bin"));
    }
}
