using System.IO;

/// <summary>
/// Central path resolver for the front end's runtime scripts and data.
///
/// They live at:
///   {install}\Programs\Game\runtime\{script}
///   {install}\Data\                  (the program's JSON data and user data)
///   {install}\Programs\Shared\       (reserved for shared scripts)
///
/// Usage from the front end, which runs from the Game folder:
///   string dataPath = BetaPaths.Data(AppDomain.CurrentDomain.BaseDirectory);
///   string filePath = Path.Combine(dataPath, "run", "open.json");
/// </summary>
internal static class BetaPaths
{
    /// <summary>
    /// Returns the absolute path for a runtime script file.
    /// </summary>
    /// <param name="game">The game folder path, e.g. C:\Games\ES2R\Programs\Game</param>
    /// <param name="script">The runtime script filename, e.g. frontend_store.py</param>
    internal static string Runtime(string game, string script)
    {
        // If script is a rooted path, Combine drops game and "runtime".
        return Path.GetFullPath(Path.Combine(game, "runtime", script));
    }

    /// <summary>
    /// Returns the absolute path to the shared Data folder.
    /// </summary>
    /// <param name="game">The game folder path</param>
    internal static string Data(string game)
    {
        // Two ".." steps climb from Programs\Game past Programs to the root, so Programs\Game
        // resolves to the Data folder beside Programs. GetFullPath collapses the "..", and a relative
        // game path resolves against the current directory.
        return Path.GetFullPath(Path.Combine(game, "..", "..", "Data"));
    }

    /// <summary>
    /// Returns the absolute path to the shared Scripts folder.
    /// </summary>
    /// <param name="game">The game folder path</param>
    internal static string Shared(string game)
    {
        // One ".." gives Programs\Shared, a sibling of the game folder.
        return Path.GetFullPath(Path.Combine(game, "..", "Shared"));
    }
}
