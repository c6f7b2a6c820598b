// Starts the game through the host for each test, with a user:// folder of its own.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Godot;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class TestGame : IDisposable
{
    private static readonly string ProjectRes = Path.GetDirectoryName(Path.GetDirectoryName(SourceFile()));
    protected readonly string UserDir = Directory.CreateTempSubdirectory("game-user-").FullName;
    protected GameHost Host;

    protected TestGame()
    {
        ProjectSettings.ResPath = ProjectRes;
        ProjectSettings.UserPath = UserDir;
    }

    protected GameHost Start(bool release = false) => Host = GameHost.Start(release);

    protected T Node<T>(string path) where T : class => Host.Find<T>(path);

    protected UIController UI => Node<UIController>("UI");

    protected string Run(params string[] commands)
    {
        string output = "";
        foreach (string command in commands)
            output += Host.Run(command);
        return output;
    }

    private static string SourceFile([CallerFilePath] string path = "") => path;

    public void Dispose()
    {
        Directory.Delete(UserDir, true);
    }
}
