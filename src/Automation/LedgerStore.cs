/*
 * Keeps the crafting ledger in a SQLite file: ordered groups of records, currencies, and quantity
 * events charged to a record. LoadAsync has to run first, since it creates the folder, switches to
 * WAL mode and creates the schema. Every mutating method goes through ChangeAsync, which runs on
 * the thread pool, opens its own connection, and applies the change and reads a fresh
 * LedgerSnapshot in one transaction.
 */
using System;
using App.Vision;

namespace Automation;

sealed class LedgerStore {
  readonly string file;
  internal LedgerStore(string file) { this.file = file; }

  internal System.Threading.Tasks.Task<LedgerSnapshot> LoadAsync() { return System.Threading.Tasks.Task.Run(delegate { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
    using (var db = new SqliteDatabase(file)) { string journal = null; db.ExecuteWithRows("PRAGMA journal_mode=WAL", r => journal = r.ReadString(0));
      if (journal != "wal") throw new System.IO.IOException("Could not enable SQLite WAL mode.");
      // IF NOT EXISTS leaves the tables and data of an existing file as they are when it is
      // reopened.
      return db.WithTransaction(delegate { db.Execute("CREATE TABLE IF NOT EXISTS groups (\n                            id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, sort_order INTEGER NOT NULL);");
        db.Execute("CREATE TABLE IF NOT EXISTS records (\n                            id INTEGER PRIMARY KEY AUTOINCREMENT,\n                            group_id INTEGER NOT NULL REFERENCES groups(id) ON DELETE CASCADE,\n                            name TEXT NOT NULL, is_tracking INTEGER NOT NULL DEFAULT 0 CHECK(is_tracking IN (0, 1)),\n                            created_at INTEGER NOT NULL);");
        db.Execute("CREATE TABLE IF NOT EXISTS currencies (\n                            id INTEGER PRIMARY KEY, name TEXT NOT NULL,\n                            name_key TEXT NOT NULL UNIQUE, icon_path TEXT);");
        db.Execute("CREATE TABLE IF NOT EXISTS currency_events (\n                            id INTEGER PRIMARY KEY, record_id INTEGER NOT NULL REFERENCES records(id) ON DELETE CASCADE,\n                            currency_id INTEGER NOT NULL REFERENCES currencies(id),\n                            quantity INTEGER NOT NULL CHECK(quantity > 0), created_at INTEGER NOT NULL);");
        db.Execute("CREATE INDEX IF NOT EXISTS records_group ON records(group_id);");
        db.Execute("CREATE INDEX IF NOT EXISTS events_record ON currency_events(record_id);");
        // This partial unique index allows at most one record with is_tracking=1.
        db.Execute("CREATE UNIQUE INDEX IF NOT EXISTS one_active_record ON records(is_tracking) WHERE is_tracking=1;");
        return ReadSnapshot(db); }); } }); }

  internal System.Threading.Tasks.Task<LedgerSnapshot> AddGroupAsync(string name) { return ChangeAsync(delegate(SqliteDatabase db) {
    // The new group goes one past the highest sort_order, or to 0 in an empty table where MAX
    // yields NULL: orders 0, 1, 2 give 3.
    db.Execute("INSERT INTO groups(name,sort_order) SELECT ?,COALESCE(MAX(sort_order)+1,0) FROM groups", name); }); }
  internal System.Threading.Tasks.Task<LedgerSnapshot> RenameGroupAsync(long id, string name) { return ChangeAsync(delegate(SqliteDatabase db) { db.Execute("UPDATE groups SET name=? WHERE id=?", name, id); }); }
  internal System.Threading.Tasks.Task<LedgerSnapshot> DeleteGroupAsync(long id) { return ChangeAsync(delegate(SqliteDatabase db) { db.Execute("DELETE FROM groups WHERE id=?", id); }); }
  internal System.Threading.Tasks.Task<LedgerSnapshot> InsertRecordAsync(long groupId, string name) { return ChangeAsync(delegate(SqliteDatabase db) {
    db.Execute("INSERT INTO records(group_id,name,created_at) VALUES(?,?,?)", groupId, name, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()); }); }
  internal System.Threading.Tasks.Task<LedgerSnapshot> RenameRecordAsync(long id, string name) { return ChangeAsync(delegate(SqliteDatabase db) { db.Execute("UPDATE records SET name=? WHERE id=?", name, id); }); }
  internal System.Threading.Tasks.Task<LedgerSnapshot> DeleteRecordAsync(long id) { return ChangeAsync(delegate(SqliteDatabase db) { db.Execute("DELETE FROM records WHERE id=?", id); }); }
  internal System.Threading.Tasks.Task<LedgerSnapshot> SetTrackingAsync(long id, bool enabled) { CraftLog.LogInfo("db.tracking", "record", id, "enabled", enabled); return ChangeAsync(delegate(SqliteDatabase db) {
    // The old active record is cleared first so the update below cannot collide with
    // one_active_record; the EXISTS guard keeps it active when the target id does not exist.
    if (enabled) db.Execute("UPDATE records SET is_tracking=0 WHERE is_tracking=1 AND id<>?\n                    AND EXISTS (SELECT 1 FROM records WHERE id=?)", id, id);
    db.Execute("UPDATE records SET is_tracking=? WHERE id=?", enabled ? 1L : 0L, id); }); }

  internal System.Threading.Tasks.Task<LedgerSnapshot> AddExpenseAsync(Expense expense, bool capturedWhileActive = false) { return ChangeAsync(delegate(SqliteDatabase db) {
    // Currencies are matched by the upper-cased name, so "abc" and "ABC" share one row.
    var key = expense.Currency.ToUpperInvariant();
    var capture = capturedWhileActive ? 1L : 0L;
    var recordActive = false;
    // recordActive is read only for the log lines below.
    db.ExecuteWithRows("SELECT is_tracking FROM records WHERE id=?", r => recordActive = r.ReadInt64(0) != 0, expense.RecordId);
    // The currency row is added only if the record exists and is tracking or the expense was
    // captured while active; OR IGNORE keeps an existing row, with its first name and icon.
    var currencies = db.Execute("INSERT OR IGNORE INTO currencies(name,name_key,icon_path)\n                    SELECT ?,?,? FROM records WHERE id=? AND (is_tracking=1 OR ?=1)",
      expense.Currency, key, CurrencyCatalogue.GetLocalFile(CurrencyCatalog.StripTier(expense.Currency)), expense.RecordId, capture);
    // The event insert repeats that condition and joins on the key, so it adds one row or none.
    var events = db.Execute("INSERT INTO currency_events(record_id,currency_id,quantity,created_at)\n                    SELECT records.id,currencies.id,?,? FROM records,currencies\n                    WHERE records.id=? AND (records.is_tracking=1 OR ?=1) AND currencies.name_key=?",
      (long)expense.Quantity, expense.Timestamp.ToUnixTimeMilliseconds(), expense.RecordId, capture, key);
    // A dropped expense is logged as a warning, not thrown.
    if (events == 0) CraftLog.LogWarning("db.expense.dropped", "record", expense.RecordId, "currency", expense.Currency,
      "quantity", expense.Quantity, "fromClick", capturedWhileActive, "recordActive", recordActive, "currencyRows", currencies, "key", key);
    else CraftLog.LogInfo("db.expense", "record", expense.RecordId, "currency", expense.Currency,
      "quantity", expense.Quantity, "fromClick", capturedWhileActive, "recordActive", recordActive, "currencyRows", currencies, "eventRows", events);
    }); }

  System.Threading.Tasks.Task<LedgerSnapshot> ChangeAsync(System.Action<SqliteDatabase> change) { return System.Threading.Tasks.Task.Run(delegate {
    // Failures are logged with the file path and rethrown, so the returned task faults.
    try { using (var db = new SqliteDatabase(file)) return db.WithTransaction(delegate { change(db); return ReadSnapshot(db); }); }
    catch (Exception ex) { CraftLog.LogError("db.change.failed", ex, "database", file); throw; } }); }

  static LedgerSnapshot ReadSnapshot(SqliteDatabase db) { var result = new LedgerSnapshot(); var groups = new System.Collections.Generic.Dictionary<long, Group>();
    var records = new System.Collections.Generic.Dictionary<long, Record>();
    db.ExecuteWithRows("SELECT id,name FROM groups ORDER BY sort_order,id", r => {
      var group = new Group { Id = r.ReadInt64(0), Name = r.ReadString(1) }; groups.Add(group.Id, group); result.Groups.Add(group); });
    db.ExecuteWithRows("SELECT id,group_id,name,is_tracking FROM records ORDER BY id", r => {
      var record = new Record { Id = r.ReadInt64(0), Name = r.ReadString(2) };
      // Records attach to their group by id, so groups must be read first.
      records.Add(record.Id, record); groups[r.ReadInt64(1)].Records.Add(record);
      // ActiveRecord stays 0 when no record is tracking.
      if (r.ReadInt64(3) != 0) result.ActiveRecord = record.Id; });
    db.ExecuteWithRows("SELECT name FROM currencies ORDER BY name", r => result.Currencies.Add(r.ReadString(0)));
    db.ExecuteWithRows("SELECT r.group_id,e.record_id,c.name,SUM(e.quantity)\n                FROM currency_events e JOIN records r ON r.id=e.record_id JOIN currencies c ON c.id=e.currency_id\n                GROUP BY e.record_id,e.currency_id", r => {
      var currency = r.ReadString(2); var total = r.ReadInt64(3);
      records[r.ReadInt64(1)].Totals.Add(currency, total); var group = groups[r.ReadInt64(0)].Totals;
      // Group totals add their records' sums with checked arithmetic, so overflow throws: records
      // holding 3 and 4 of a currency give the group 7.
      group.TryGetValue(currency, out var old); group[currency] = checked(old + total); });
    return result; }
}
