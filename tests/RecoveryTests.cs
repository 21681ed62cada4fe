/*
 * Builds by hand the folder an interrupted commit leaves, then expects reading the installed
 * release to resolve it: when installed.json names the journal's transaction the install is
 * finished, otherwise it is rolled back.
 */
namespace Welberia.Launcher.Tests;

public sealed class RecoveryTests : Scratch
{
    /// <summary>
    /// Three distinct 64-character hex values used as the files' hashes, which name their backups
    /// and parts.
    /// </summary>
    static readonly string Replaced = new('1', 64), Removed = new('2', 64), Added = new('3', 64);

    /// <summary>
    /// The folder as Commit leaves it when it stops after the moves: the replaced and the removed
    /// file in rollback/, the new files in place, and installed.json naming the given transaction.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void InterruptedInstallIsRolledBackOrFinishedByTheInstalledTransaction(bool committed)
    {
        var paths = new InstallPaths(Root);
        Directory.CreateDirectory(paths.Parts);
        Directory.CreateDirectory(paths.Rollback);
        // Journal entries for the replaced Game.exe, the removed old.txt and the added
        // data/added.txt.
        JsonFile.Write(paths.Journal, new InstallJournal("new",
        [
            new("Game.exe", Replaced, true, false),
            new("old.txt", Removed, true, true),
            new("data/added.txt", Added, false, false),
        ]));
        // Only this transaction id differs between the two cases.
        JsonFile.Write(paths.Metadata, new InstalledRelease("1.0", "Game.exe", committed ? "new" : "old", []));
        File.WriteAllText(paths.Backup(Replaced), "old game");
        File.WriteAllText(paths.Backup(Removed), "old file");
        File.WriteAllText(paths.GameFile("Game.exe"), "new game");
        Directory.CreateDirectory(Dir("data"));
        File.WriteAllText(paths.GameFile("data/added.txt"), "added");

        // Reading the installed release also performs the recovery asserted below, without
        // changing the recorded transaction.
        Assert.Equal(committed ? "new" : "old", UpdateEngine.ReadInstalled(Root)!.TransactionId);

        // Both outcomes end with no journal and an empty rollback folder.
        Assert.False(File.Exists(paths.Journal));
        Assert.Empty(Directory.GetFiles(paths.Rollback));
        if (committed)
        {
            Assert.Equal("new game", File.ReadAllText(paths.GameFile("Game.exe")));
            Assert.False(File.Exists(paths.GameFile("old.txt")));
            Assert.Equal("added", File.ReadAllText(paths.GameFile("data/added.txt")));
            // Finishing the install leaves no downloaded parts behind.
            Assert.Empty(Directory.GetFiles(paths.Parts));
        }
        else
        {
            Assert.Equal("old game", File.ReadAllText(paths.GameFile("Game.exe")));
            Assert.Equal("old file", File.ReadAllText(paths.GameFile("old.txt")));
            Assert.False(File.Exists(paths.GameFile("data/added.txt")));
            // Rolling back keeps the new content as parts under their hashes instead of deleting
            // it.
            Assert.Equal("new game", File.ReadAllText(paths.Part(Replaced)));
            Assert.Equal("added", File.ReadAllText(paths.Part(Added)));
        }
    }
}
