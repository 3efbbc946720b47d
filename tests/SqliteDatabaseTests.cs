/*
 * Round-trips one row through SqliteDatabase in a fresh temp file. Execute runs DDL and a
 * parameterised insert and returns the changed row count, and ExecuteWithRows hands each result
 * row to a callback. Malformed SQL surfaces as an IOException that carries SQLite's message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Automation;
using Xunit;

public class SqliteDatabaseTests
{
    [Fact]
    public void WritesWithParametersReadsBackAndReportsBadSql()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".sqlite3");
        try
        {
            using (var database = new SqliteDatabase(path))
            {
                database.Execute("CREATE TABLE t(id INTEGER PRIMARY KEY, name TEXT, amount INTEGER)");
                // The quote and the Cyrillic text come back intact because the values are bound to
                // the ? placeholders.
                Assert.Equal(1, database.Execute("INSERT INTO t(name, amount) VALUES(?, ?)", "Орб 'x'", 42));
                var rows = new List<string>();
                database.ExecuteWithRows("SELECT name, amount FROM t WHERE amount > ?", row => rows.Add(row.ReadString(0) + "=" + row.ReadInt64(1)), 10);
                Assert.Equal(new[] { "Орб 'x'=42" }, rows);
                var error = Assert.Throws<IOException>(() => database.Execute("SELEC nonsense"));
                Assert.Contains("syntax error", error.Message);
            }
        }
        finally { File.Delete(path); }
    }
}
