// Starts the game through the host for each test, with a user:// folder of its own.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Godot;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit creates a new instance for each test, so every test gets its own user folder, and Dispose
/// deletes it along with everything saved there.
/// </summary>
public abstract class TestGame : IDisposable
{
    private static readonly string ProjectRes = Path.GetDirectoryName(Path.GetDirectoryName(SourceFile()));
    protected readonly string UserDir = Directory.CreateTempSubdirectory("game-user-").FullName;
    protected GameHost Host;

    protected TestGame()
    {
        // Both paths are set before any Start; a subclass may still point ResPath elsewhere before
        // starting.
        ProjectSettings.ResPath = ProjectRes;
        ProjectSettings.UserPath = UserDir;
    }

    protected GameHost Start(bool release = false) => Host = GameHost.Start(release);

    protected T Node<T>(string path) where T : class => Host.Find<T>(path);

    protected UIController UI => Node<UIController>("UI");

    protected Player Player => Node<Player>("Player");

    protected WeaponLogic Logic => Player.WeaponLogic;

    protected GameHost StartLevel(bool release = false)
    {
        Start(release);
        // Clicks StartButton from the menu, then runs two frames before the caller inspects the
        // level.
        Run("click StartButton", "wait 2");
        return Host;
    }

    protected string Press(string action) => Run("press " + action, "release " + action);

    protected string Run(params string[] commands)
    {
        string output = "";
        foreach (string command in commands)
            output += Host.Run(command);
        return output;
    }

    protected static string ErrorsOf(Action action)
    {
        var errors = new StringWriter();
        var old = Console.Error;
        Console.SetError(errors);
        try
        {
            // Console.Error is restored even if the action throws, and the exception still reaches
            // the caller.
            action();
        }
        finally
        {
            Console.SetError(old);
        }
        return errors.ToString();
    }

    private static string SourceFile([CallerFilePath] string path = "") => path;

    public void Dispose()
    {
        Directory.Delete(UserDir, true);
    }
}
