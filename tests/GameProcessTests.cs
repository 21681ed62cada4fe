/*
 * Checks that FindLocal takes only an .exe directly in the folder, ignores subfolders and returns
 * null for a missing folder, and that Start runs the game with the game folder as working
 * directory.
 */
namespace Welberia.Launcher.Tests;

public sealed class GameProcessTests : Scratch
{
    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public void GameInTheFolderIsFoundAndStartedThere()
    {
        Directory.CreateDirectory(Dir("Bin"));
        // A.exe lies in a subfolder, so it must not be picked.
        File.WriteAllText(Dir("Bin/A.exe"), "");
        File.WriteAllText(Dir("Game.exe"), "#!/bin/sh\necho started > mark\n");
        File.SetUnixFileMode(Dir("Game.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        string? executable = GameProcess.FindLocal(Root);
        Assert.Equal("Game.exe", executable);
        using (var game = GameProcess.Start(Root, executable!))
            game.WaitForExit();
        // The script writes mark relative to its working directory, so finding it in Root shows
        // the working directory was the game folder.
        Assert.Equal("started\n", File.ReadAllText(Dir("mark")));

        Assert.Null(GameProcess.FindLocal(Dir("missing")));
    }
}
