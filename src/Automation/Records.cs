/*
 * Plain data passed between the ledger store and its callers: snapshots of groups, records and
 * per-currency totals, and the Expense that requests one charge.
 */
using System;
using System.Collections.Generic;

namespace Automation;

/// <summary>
/// Group and record totals compare currency names ignoring case.
/// </summary>
sealed class Group { internal long Id; internal string Name; internal readonly List<Record> Records = new List<Record>();
  internal readonly Dictionary<string, long> Totals = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase); public override string ToString() { return Name;  } }
sealed class Record { internal long Id; internal string Name; internal readonly Dictionary<string, long> Totals = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase); }
sealed class LedgerSnapshot { internal long ActiveRecord;
  internal readonly List<Group> Groups = new List<Group>();
  internal readonly List<string> Currencies = new List<string>();
}
sealed class Expense {
  internal readonly long RecordId;
  internal readonly string Currency;
  internal readonly int Quantity;
  internal readonly DateTimeOffset Timestamp;
  internal Expense(long recordId, string currency, int quantity, DateTimeOffset timestamp) {
    // An Expense always has a non-blank, trimmed currency and a positive quantity, matching the
    // quantity > 0 check on stored events.
    if (string.IsNullOrWhiteSpace(currency)) throw new ArgumentException("Currency name is required.");
    if (quantity <= 0) throw new ArgumentOutOfRangeException("quantity");
    RecordId = recordId; Currency = currency.Trim(); Quantity = quantity; Timestamp = timestamp;
  }
}
