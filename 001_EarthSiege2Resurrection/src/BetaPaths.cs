using System.IO;

/// <summary>
/// Central path resolver for all beta runtime scripts.
///
/// Scripts live at:
///   D:\GameStudio7.8\Arcobaleno\games\{game}\runtime\{script}
///   D:\GameStudio7.8\Arcobaleno\Data\          (game-wide JSON data)
///   D:\GameStudio7.8\Arcobaleno\games\Shared\  (reserved for shared scripts)
///
/// Usage from any beta runtime script:
///   string gameFile = Path.GetDirectoryName(+thisDir);   -- the game folder
///   string dataPath = BetaPaths.Data(gameFile);
///   string filePath = Path.Combine(dataPath, "kits.json");
/// </summary>
internal static class BetaPaths
{
    /// <summary>
    /// Returns the absolute path for a runtime script file.
    /// </summary>
    /// <param name="game">The game folder path, e.g. D:\GameStudio7.8\Arcobaleno\games\runeforge</param>
    /// <param name="script">The runtime script filename, e.g. kit_engine.cs</param>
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
        // Two ".." steps climb from games\{game} past games to the root, so games\runeforge
        // resolves to the Data folder beside games. GetFullPath collapses the "..", and a relative
        // game path resolves against the current directory.
        return Path.GetFullPath(Path.Combine(game, "..", "..", "Data"));
    }

    /// <summary>
    /// Returns the absolute path to the shared Scripts folder.
    /// </summary>
    /// <param name="game">The game folder path</param>
    internal static string Shared(string game)
    {
        // One ".." gives games\Shared, a sibling of the game folder.
        return Path.GetFullPath(Path.Combine(game, "..", "Shared"));
    }
}
