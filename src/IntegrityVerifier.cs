/*
 * Rehashes every file listed in integrity.manifest with SHA-256 and throws on the first one that
 * is missing or differs. On success it returns the lowercase hash listed for the running
 * assembly's own file, and throws if that file is not listed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

/// <summary>
/// Checks the program's files against integrity.manifest, which the build writes beside the exe in
/// sha256sum format: hex hash, two spaces, path relative to the exe's folder.
/// </summary>
internal static class IntegrityVerifier
{
    internal static string VerifyManifest()
    {
        string directory = AppDomain.CurrentDomain.BaseDirectory;
        string manifest = Path.Combine(directory, "integrity.manifest");
        if (!File.Exists(manifest)) throw new FileNotFoundException("Integrity manifest missing", manifest);
        string program = Path.GetFileName(Assembly.GetExecutingAssembly().Location), own = null;
        foreach (string line in File.ReadAllLines(manifest))
        {
            // 64 hex digits, two spaces and at least one path character make 67, so blank or
            // shorter lines are skipped without a check.
            if (line.Length < 67) continue;
            // Backslashes are turned into the platform separator, so paths written with them
            // resolve on either system.
            string expected = line.Substring(0, 64), name = line.Substring(66).Replace('\\', Path.DirectorySeparatorChar);
            string path = Path.Combine(directory, name);
            if (!File.Exists(path) || !string.Equals(Hash(path), expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Integrity check failed: " + name);
            // Only an entry naming the bare assembly file, directly in the program folder, sets
            // the returned hash.
            if (string.Equals(name, program, StringComparison.OrdinalIgnoreCase)) own = expected.ToLowerInvariant();
        }
        if (own == null) throw new InvalidDataException("Integrity manifest does not list " + program);
        return own;
    }

    internal static string GetAppVersion()
    {
        return Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }

    static string Hash(string path)
    {
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(path))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }
}
