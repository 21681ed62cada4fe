namespace Welberia.Launcher.Tests;

/// <summary>
/// A temporary folder for one test, deleted afterwards.
/// </summary>
public abstract class Scratch : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("welberia-").FullName;

    protected string Dir(string name) => Path.Combine(Root, name);

    public virtual void Dispose() => Directory.Delete(Root, true);
}
