namespace KeyPulse.Tests;

public sealed class TemporaryFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("keypulse-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>
    /// Recursive, so databases and backups the tests leave behind go too.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, true);
}
