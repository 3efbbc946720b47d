/*
 * Wraps one native SQLite connection and runs SQL through it. The constructor opens the file and
 * sets up the connection. ExecuteWithRows is the path every statement takes: prepare, bind, step
 * through rows, finalize. Execute and WithTransaction are built on it. Row callbacks get a
 * RowReader over the live statement, and failing native result codes become an IOException
 * carrying the connection's own message.
 */
namespace Automation {
    // A SQLite database accessed through the Windows-shipped winsqlite3.dll rather than a
    // NuGet package, doing the marshalling by hand.
    //
    // Only what the database actually uses: single-statement queries with positional parameters.
    // Connections run with foreign keys on and a busy timeout of 2 s.
    internal sealed class SqliteDatabase : System.IDisposable {
        [System.Runtime.InteropServices.DllImport(Library, EntryPoint = "sqlite3_open_v2", CallingConvention = Call)]
        private static extern int Open(byte[] fileName, out System.IntPtr handle, int flags, System.IntPtr vfs);
        [System.Runtime.InteropServices.DllImport(Library, EntryPoint = "sqlite3_close", CallingConvention = Call)]
        private static extern int Close(System.IntPtr handle);
        [System.Runtime.InteropServices.DllImport(Library, EntryPoint = "sqlite3_busy_timeout", CallingConvention = Call)]
        private static extern int BusyTimeout(System.IntPtr handle, int milliseconds);
        [System.Runtime.InteropServices.DllImport(Library, EntryPoint = "sqlite3_errmsg", CallingConvention = Call)]
        private static extern System.IntPtr ErrorMessage(System.IntPtr handle);
        [System.Runtime.InteropServices.DllImport(Library, EntryPoint = "sqlite3_prepare_v2", CallingConvention = Call)]
        private static extern int Prepare(System.IntPtr handle, byte[] sql, int length, out System.IntPtr statement, System.IntPtr tail);
        [System.Runtime.InteropServices.DllImport(Library, EntryPoint = "sqlite3_step", CallingConvention = Call)]
        private static extern int Step(System.IntPtr statement);
        [System.Runtime.InteropServices.DllImport(Library, EntryPoint = "sqlite3_finalize", CallingConvention = Call)]
        private static extern int Finalize(System.IntPtr statement);
        [System.Runtime.InteropServices.DllImport(Library, EntryPoint = "sqlite3_bind_int64", CallingConvention = Call)]
        private static extern int BindInt64(System.IntPtr statement, int index, long value);
        [System.Runtime.InteropServices.DllImport(Library, EntryPoint = "sqlite3_bind_text", CallingConvention = Call)]
        private static extern int BindText(System.IntPtr statement, int index, byte[] value, int length, System.IntPtr destructor);
        [System.Runtime.InteropServices.DllImport(Library, EntryPoint = "sqlite3_column_bytes", CallingConvention = Call)]
        private static extern int ColumnBytes(System.IntPtr statement, int column);
        [System.Runtime.InteropServices.DllImport(Library, EntryPoint = "sqlite3_column_text", CallingConvention = Call)]
        private static extern System.IntPtr ColumnText(System.IntPtr statement, int column);
        [System.Runtime.InteropServices.DllImport(Library, EntryPoint = "sqlite3_column_int64", CallingConvention = Call)]
        private static extern long ColumnInt64(System.IntPtr statement, int column);
        [System.Runtime.InteropServices.DllImport(Library, EntryPoint = "sqlite3_changes", CallingConvention = Call)]
        private static extern int Changes(System.IntPtr handle);

        private const string Library = "winsqlite3.dll";
        private const System.Runtime.InteropServices.CallingConvention Call = System.Runtime.InteropServices.CallingConvention.Cdecl;
        // SQLITE_ROW and SQLITE_DONE, the only step results a caller sees.
        private const int Row = 100, Done = 101;
        // A destructor pointer of -1 means "treat the bound bytes as transient", which copies
        // them up front. Nothing here binds memory it keeps.
        private static readonly System.IntPtr Transient = new System.IntPtr(-1);
        private System.IntPtr database;

        /// <summary>
        /// Flags 0x6 are read-write plus create, so a missing file is created. When opening fails
        /// the native handle may still be set, so Check reads its message first and the catch then
        /// disposes it before rethrowing.
        /// </summary>
        internal SqliteDatabase(string path) {
            try {
                this.Check(Open(ToUtf8(path), out database, 0x6, System.IntPtr.Zero));
                this.Check(BusyTimeout(database, 2000));
                this.Execute("PRAGMA foreign_keys=ON", new object[0]);
            } catch {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// BEGIN IMMEDIATE takes the write lock before body runs, so a competing writer waits here
        /// up to the busy timeout rather than failing partway through body. The result is returned
        /// only after COMMIT succeeds.
        /// </summary>
        internal T WithTransaction<T>(System.Func<T> body) {
            this.Execute("BEGIN IMMEDIATE", new object[0]);
            try {
                T result = body();
                this.Execute("COMMIT", new object[0]);
                return result;
            } catch {
                // A failing ROLLBACK is swallowed so that the exception from body or COMMIT is the
                // one that propagates.
                try { this.Execute("ROLLBACK", new object[0]); } catch (System.IO.IOException) { }
                throw;
            }
        }

        internal int Execute(string sql, params object[] values) => this.ExecuteWithRows(sql, null, values);

        // Run one statement with positional parameters. A handler sees each result row while the
        // statement is live; the number of rows changed is returned.
        internal int ExecuteWithRows(string sql, System.Action<RowReader> onRow, params object[] values) {
            System.IntPtr statement = System.IntPtr.Zero;
            try {
                // A length of -1 makes SQLite read the SQL up to the terminator ToUtf8 adds; no
                // tail is requested, so only the first statement in the text is compiled.
                this.Check(Prepare(database, ToUtf8(sql), -1, out statement, System.IntPtr.Zero));
                for (int index = 0; index < values.Length; index++) {
                    // SQLite parameters are 1-based, hence index + 1; a null value is left
                    // unbound, which SQLite treats as NULL. Example: values ("a", null, 5) bind ?1
                    // as text, leave ?2 NULL and bind ?3 as 5.
                    if (values[index] == null) continue;
                    if (values[index] is string text) {
                        byte[] bytes = ToUtf8(text);
                        // The length drops the zero byte ToUtf8 appended, so "ab" binds as 2
                        // bytes, not 3.
                        this.Check(BindText(statement, index + 1, bytes, bytes.Length - 1, Transient));
                    } else {
                        // Every non-string value goes through Convert.ToInt64, so true binds as 1;
                        // a type it cannot convert throws, and finally still finalizes the
                        // statement.
                        this.Check(BindInt64(statement, index + 1, System.Convert.ToInt64(values[index])));
                    }
                }
                int step;
                while ((step = Step(statement)) == Row) onRow?.Invoke(new RowReader(statement));
                // Any step result other than ROW or DONE, such as a constraint failure, goes
                // through Check and throws.
                if (step != Done) this.Check(step);
                // sqlite3_changes gives the rows changed by the connection's most recent INSERT,
                // UPDATE or DELETE.
                return Changes(database);
            } finally {
                // Runs on success and failure alike; statement stays zero if Prepare failed before
                // setting it.
                if (statement != System.IntPtr.Zero) Finalize(statement);
            }
        }

        /// <summary>
        /// Appending '\0' hands the native side a C string: "ab" becomes 3 bytes.
        /// </summary>
        private static byte[] ToUtf8(string text) => System.Text.Encoding.UTF8.GetBytes(text + '\0');

        // Anything but SQLITE_OK is an error; the message is what the database reports for itself.
        private void Check(int code) {
            if (code == 0) return;
            // With no handle the message part is empty; otherwise code 19, for example, throws
            // "SQLite (19): " followed by the connection's text.
            System.IntPtr message = database == System.IntPtr.Zero ? System.IntPtr.Zero : ErrorMessage(database);
            int length = 0;
            // To the first zero byte, which the text is always terminated with, rather than
            // reading the count sqlite3_errmsg does not give.
            while (message != System.IntPtr.Zero && System.Runtime.InteropServices.Marshal.ReadByte(message, length) != 0) length++;
            throw new System.IO.IOException("SQLite (" + code + "): " + ReadUtf8(message, length));
        }

        private static string ReadUtf8(System.IntPtr pointer, int length) {
            // Returning early means a null pointer with zero length, as a NULL column gives, is
            // never copied from.
            if (length == 0) return "";
            byte[] bytes = new byte[length];
            System.Runtime.InteropServices.Marshal.Copy(pointer, bytes, 0, length);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        public void Dispose() {
            // Zeroing the handle makes a second Dispose, including one from the constructor's
            // catch, do nothing.
            if (database == System.IntPtr.Zero) return;
            Close(database);
            database = System.IntPtr.Zero;
        }

        /// <summary>
        /// Reads columns of the current row; column indexes are 0-based, unlike parameter indexes.
        /// </summary>
        internal struct RowReader {
            private readonly System.IntPtr statement;
            internal RowReader(System.IntPtr statement) { this.statement = statement; }
            /// <summary>
            /// A NULL column reads as 0.
            /// </summary>
            internal long ReadInt64(int column) => SqliteDatabase.ColumnInt64(statement, column);
            internal string ReadString(int column) {
                // The text is fetched before its byte count so the count describes the UTF-8 form
                // just produced; a NULL column gives a null pointer and 0 bytes and reads as "".
                System.IntPtr text = SqliteDatabase.ColumnText(statement, column);
                return SqliteDatabase.ReadUtf8(text, SqliteDatabase.ColumnBytes(statement, column));
            }
        }
    }
}
