/*
 * Serves agreement texts embedded in the assembly, limited to French and English, and turns them
 * into consent tokens and saved copies. A consent string is checked by recomputing the token from
 * the embedded bytes, so it matches only the exact shipped text. Copies go only to a new file in
 * an existing folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

internal static class LicenseTerms {
    internal static byte[] Read(string lang) { return ReadText("eula.", lang); }
    internal static byte[] MicrosoftTerms(string lang) { return ReadText("ms.", lang); }

    private static byte[] ReadText(string prefix, string lang) {
        if (lang != "fr" && lang != "en") { throw new ArgumentException("Unknown agreement language."); }
        // Resource names are the prefix plus the language, such as eula.fr; a missing resource
        // raises IOException.
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(prefix + lang))
        using (MemoryStream buf = new MemoryStream()) {
            if (s == null) { throw new IOException("Embedded agreement is missing."); }
            s.CopyTo(buf);
            return buf.ToArray();
        }
    }

    /// <summary>
    /// The token is the language, a colon and the lowercase hex SHA-256 of the agreement bytes, for
    /// example fr: followed by 64 hex digits.
    /// </summary>
    internal static string Token(string lang) {
        using (SHA256 h = SHA256.Create())
            return lang + ":" + BitConverter.ToString(h.ComputeHash(Read(lang))).Replace("-", "").ToLowerInvariant();
    }

    internal static string Require(string consent, bool cli) {
        // The French token is accepted in every mode; the English one only when cli is false.
        if (Token("fr") == consent || (!cli && Token("en") == consent)) { return consent; }
        throw new IOException("Explicit acceptance of the exact agreement is required. For unattended installation use --show-license fr to read the agreement, then --accept-license fr:<sha256> only if you accept.");
    }

    internal static void Save(string lang, string path) {
        SaveBytes(Read(lang), path);
    }

    internal static void SaveMicrosoft(string lang, string path) {
        SaveBytes(MicrosoftTerms(lang), path);
    }

    private static void SaveBytes(byte[] bytes, string path) {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) { throw new IOException(UiText.T("Choose a full path for a new copy.")); }
        string full = Path.GetFullPath(path);
        string dir = Path.GetDirectoryName(full);
        if (Directory.Exists(full) || File.Exists(full) || !Directory.Exists(dir)) { throw new IOException(UiText.T("Choose a new file in an existing folder.")); }
        // Walks from the target folder up to the root and rejects any reparse point along the way.
        for (string p = dir; p != null; p = Path.GetDirectoryName(p)) {
            if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) { throw new IOException(UiText.T("Choose an ordinary local folder for the agreement copy.")); }
        }
        // CreateNew fails if the file appeared after the checks above, so an existing file is
        // never overwritten.
        using (FileStream output = File.Open(full, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            output.Write(bytes, 0, bytes.Length);
    }
}
