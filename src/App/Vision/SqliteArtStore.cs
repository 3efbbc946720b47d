/*
 * Persists learned omen art in a local SQLite table keyed by a 64-bit fingerprint written as 16
 * hex digits. LoadEntries reads the rows back into a dictionary, turning a cleared row into a null
 * entry and skipping rows that fail to parse. SaveEntries writes a dictionary in one transaction,
 * inserting new fingerprints and clearing any stored row whose content disagrees with the new
 * values. Each call opens and disposes its own connection and creates the table when it is
 * missing.
 */
using System.Collections.Generic;
using System;
using System.Globalization;
using System.IO;
using Automation;

namespace App.Vision {
    // private cache of learned omen art: each row holds only a fingerprint, a name, an image and pixels.
    internal sealed class SqliteArtStore {
        internal sealed class ArtEntry {
            public string Name, Image; public uint[] Pixels;
        }
        readonly private string path;
        internal SqliteArtStore(string file) {
            path = file;
        }
        /// <summary>
        /// True only for the Ritual category with a name starting with the exact prefix;
        /// LoadEntries uses it to drop other names.
        /// </summary>
        internal static bool IsOmenName(string name, string category) {
            return category == "Ritual" && name != null && name.StartsWith("Omen of ", StringComparison.Ordinal);
        }
        /// <summary>
        /// Creates the folder and the table before returning the connection; if table creation
        /// throws, the connection is disposed before the exception propagates, so the caller owns
        /// it only on success.
        /// </summary>
        SqliteDatabase OpenDatabase() {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var connection = new SqliteDatabase(path);
            try {
                connection.Execute("CREATE TABLE IF NOT EXISTS ritual_omen_art_v1 (fingerprint TEXT PRIMARY KEY, name TEXT NOT NULL, image TEXT NOT NULL, pixels TEXT NOT NULL)");
                return connection;
            }
            catch {
                connection.Dispose();
                throw;
            }
        }
        internal Dictionary<ulong, ArtEntry> LoadEntries(int pixelCount) {
            var entries = new Dictionary<ulong, ArtEntry>();
            // A missing file yields an empty dictionary without creating the database.
            if (!File.Exists(path)) return entries;
            // rows that fail to parse are skipped; an empty name marks a cleared fingerprint.
            using (var db = this.OpenDatabase()) {
                db.ExecuteWithRows("SELECT fingerprint,name,image,pixels FROM ritual_omen_art_v1", row => {
                    ulong fingerprint;
                    if (!ulong.TryParse(row.ReadString(0), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out fingerprint)) return;
                    var name = row.ReadString(1);
                    if (name == "") { entries[fingerprint] = null; return; }
                    if (!IsOmenName(name, "Ritual")) return;
                    byte[] raw;
                    try { raw = Convert.FromBase64String(row.ReadString(3)); }
                    catch (FormatException) { return; }
                    // Pixels are stored as Base64 at 4 bytes per uint, so 500 expected pixels need
                    // exactly 2000 bytes; a row of any other length is skipped.
                    if (raw.Length != pixelCount * 4) return;
                    var pixels = new uint[pixelCount];
                    Buffer.BlockCopy(raw, 0, pixels, 0, raw.Length);
                    entries[fingerprint] = new ArtEntry { Name = name, Image = row.ReadString(2), Pixels = pixels };
                });
            }
            return entries;
        }
        internal void SaveEntries(Dictionary<ulong, ArtEntry> learned) {
            // An empty dictionary returns before any folder or file is created.
            if (learned.Count == 0) return;
            using (var db = this.OpenDatabase()) {
                db.WithTransaction(() => {
                    foreach (var pair in learned) {
                        var fingerprint = pair.Key.ToString("X16", CultureInfo.InvariantCulture);
                        var entry = pair.Value;
                        var name = entry == null ? "" : entry.Name;
                        var image = entry == null ? "" : entry.Image ?? "";
                        // A null entry is written as an empty name, image and pixels, the same
                        // cleared form that LoadEntries turns back into null.
                        var raw = entry == null ? new byte[0] : new byte[entry.Pixels.Length * 4];
                        if (entry != null) Buffer.BlockCopy(entry.Pixels, 0, raw, 0, raw.Length);
                        var encoded = Convert.ToBase64String(raw);
                        // INSERT OR IGNORE keeps the first row for a fingerprint; the UPDATE then
                        // clears that row when its stored values differ, so a fingerprint saved
                        // with two different contents ends up cleared rather than overwritten.
                        db.Execute("INSERT OR IGNORE INTO ritual_omen_art_v1(fingerprint,name,image,pixels) VALUES(?,?,?,?)", fingerprint, name, image, encoded);
                        db.Execute("UPDATE ritual_omen_art_v1 SET name='',image='',pixels='' WHERE fingerprint=? AND (name<>? OR image<>? OR pixels<>?)", fingerprint, name, image, encoded);
                    }
                    return true;
                });
            }
        }
    }
}
