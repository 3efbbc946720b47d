/*
 * Works out how many currency units new craft attempts consumed by comparing stack counts before
 * and after. Balance follows the primary stack; SpendRun wraps it and lets reserve stacks count
 * only once the primary is empty. Callers pass running attempt and repeat totals, and only the
 * part beyond what was already accounted for is charged.
 */
using System;
using System.Collections.Generic;

namespace Automation;

sealed class Balance {
  long? remaining;
  int observedAttempts;

  internal Balance(long? before) {
    remaining = before;
    CraftLog.LogInfo("balance.create", "balance", Id, "initial", before);
  }

  internal bool Depleted => remaining == 0 && remaining.HasValue && !Invalidated;
  internal readonly long Id = CraftLog.NextSequence();
  internal long? Remaining => remaining;
  internal int ObservedAttempts => observedAttempts;
  internal bool Invalidated { get; private set; }
  internal void ObserveAttempts(int attempts) { observedAttempts = Math.Max(observedAttempts, attempts); }

  // Returns confirmed attempts.
  internal int ApplyAttempts(long? current, int attempts, bool explained = false) {
    // Returns 0 when the balance is invalidated or empty, the count is unreadable, or no attempts
    // are new; the skip is logged only if some were new.
    if (Invalidated || Depleted || !current.HasValue || attempts <= observedAttempts) {
      if (attempts > observedAttempts)
        CraftLog.LogInfo("balance.skip", "balance", Id, "before", remaining, "current", current, "attempts", attempts, "observed", observedAttempts, "invalidated", Invalidated, "depleted", Depleted);
      return 0;
    }
    var pending = attempts - observedAttempts;
    var before = remaining;
    long delta = remaining.HasValue ? remaining.Value - current.Value : 0;
    // With no starting count, a 0 after exactly one new attempt is taken as that attempt spending
    // the last unit.
    if (!remaining.HasValue && current == 0 && pending == 1) delta = 1;
    remaining = current;
    // Example: remaining 10, observed 2, attempts 5, current 8 gives pending 3, delta 2, counted
    // 2; current 12 gives delta -2 and invalidates the balance for good.
    if (delta < 0 || delta > pending) Invalidated = true;
    var counted = delta > 0 && delta <= pending ? (int)delta : 0;
    // When explained, only counted attempts become observed (4 in the example), leaving the rest
    // pending; otherwise all do (5).
    observedAttempts = explained ? observedAttempts + counted : attempts;
    CraftLog.LogInfo("balance.confirm", "balance", Id, "before", before, "current", current, "attempts", attempts, "pending", pending, "delta", delta,
      "counted", counted, "invalidated", Invalidated,
        "reason", counted > 0 ? "ok" : delta < 0 ? "stack-grew" : delta > pending ? "more-spent-than-clicks" : "no-change");
    return counted;
  }
}

sealed class SpendRun {
  readonly ItemLocator.ItemMatch primary;
  readonly Balance balance;
  readonly List<Reserve> reserves = new List<Reserve>();
  int seenAttempts, seenRepeats;

  internal readonly long Id = CraftLog.NextSequence();
  internal int ReserveCount => reserves.Count;
  internal int Allowance { get; private set; }
  internal bool PrimaryDepleted => balance.Depleted;
  internal bool PrimaryInvalidated => balance.Invalidated;
  internal bool Depleted => balance.Depleted;
  internal bool Unreadable { get; private set; }
  internal bool HasNewAttempts(int attempts) => !balance.Invalidated && attempts > seenAttempts;

  internal void MarkSeen(int attempts, int clicks, int confirmed, int repeats) {
    seenAttempts = Math.Max(seenAttempts, confirmed);
    // Counters only grow; repeats also rise to the clicks not covered by unaccounted attempts,
    // e.g. clicks 4, attempts 5, seenAttempts 3 give 2.
    seenRepeats = Math.Max(Math.Max(seenRepeats, repeats), clicks - (attempts - seenAttempts));
    balance.ObserveAttempts(confirmed);
  }

  internal SpendRun(ItemLocator.ItemMatch primary, long? before) { this.primary = primary; balance = new Balance(before); }

  /// <summary>
  /// Reserves are the stacks FindAllMatches returns that have a readable positive count.
  /// </summary>
  internal SpendRun(ItemLocator card, Snapshot strategy, ItemLocator.ItemMatch primary, long? before) : this(primary, before) {
    foreach (var stack in card.FindAllMatches(strategy, primary)) {
      var count = card.ReadItemQuantity(strategy, stack, true, false);
      if (count > 0) reserves.Add(new Reserve { Stack = stack, Remaining = count.Value });
      else CraftLog.LogInfo("reserve.skip", "run", Id, "currency", stack.Name, "cell", stack.Area, "count", count);
    }
    CraftLog.LogInfo("run.create", "run", Id, "balance", balance.Id, "currency", primary.Name, "reserves", reserves.Count,
      "reserveDetail", string.Join(";", reserves.ConvertAll(delegate(Reserve item) { return item.Stack.Name + "=" + item.Remaining; }).ToArray()));
  }

  internal Dictionary<string, int> Spend(Func<ItemLocator.ItemMatch, long?> count, int attempts, int repeats, bool allowRestock = false, bool waitForDepletion = false) {
    var spent = new Dictionary<string, int>(StringComparer.Ordinal);
    Unreadable = false;
    if (!HasNewAttempts(attempts)) {
      CraftLog.LogInfo("run.skip", "run", Id, "attempts", attempts, "seen", seenAttempts, "invalidated", balance.Invalidated);
      return spent;
    }

    var primarySpent = 0;
    if (!balance.Depleted) {
      var current = count(primary);
      // An unreadable primary returns nothing and leaves the counters alone, so the same attempts
      // are tried again on the next call.
      if (!current.HasValue) {
        Unreadable = true;
        CraftLog.LogInfo("run.unreadable", "run", Id, "stage", "primary", "currency", primary.Name, "cell", primary.Area, "remaining", balance.Remaining, "attempts", attempts);
        return spent;
      }
      primarySpent = balance.ApplyAttempts(current, attempts, allowRestock);
      if (balance.Invalidated) return spent;
      if (primarySpent > 0) spent.Add(primary.Name, primarySpent);
    }
    else CraftLog.LogInfo("run.primary-depleted", "run", Id, "currency", primary.Name, "attempts", attempts);

    var pendingAttempts = attempts - seenAttempts;
    var pendingRepeats = repeats - seenRepeats;
    // New attempts the primary did not explain, capped by pending repeats: attempts 7, seen 2,
    // repeats 4, seen repeats 1 and primarySpent 1 give min(4, 3) = 3.
    var allowance = Math.Min(pendingAttempts - primarySpent, pendingRepeats);
    Allowance = allowance;
    var pending = new List<KeyValuePair<Reserve, int>>();
    long reserveDecline = 0;
    var restocked = false;

    foreach (var reserve in reserves) {
      if (waitForDepletion && !balance.Depleted) break;
      if (!reserve.Valid || reserve.Remaining == 0) continue;
      var current = count(reserve.Stack);
      // With allowRestock an unreadable reserve is skipped, not dropped; otherwise an unreadable
      // or grown reserve is dropped, and growth blocks confirmation.
      if (!current.HasValue && allowRestock) { if (balance.Depleted && allowance > 0) Unreadable = true; continue; }
      if (!current.HasValue || current.Value > reserve.Remaining) {
        restocked |= current.HasValue;
        CraftLog.LogInfo("reserve.invalid", "run", Id, "currency", reserve.Stack.Name, "before", reserve.Remaining, "current", current,
          "reason", !current.HasValue ? "unreadable" : "stack-grew", "restocked", restocked);
        reserve.Valid = false; continue;
      }
      var decline = reserve.Remaining - current.Value;
      if (decline == 0) continue;
      reserve.Remaining = current.Value;
      reserveDecline += decline;
      // Remaining moves before confirmation, so a rejected decline is not counted again; a decline
      // above int.MaxValue is recorded as 0.
      pending.Add(new KeyValuePair<Reserve, int>(reserve, decline <= int.MaxValue ? (int)decline : 0));
    }

    // Declines count only if the primary is empty, no reserve grew and the allowance covers their
    // sum: with allowance 3, declines of 2 and 1 pass, while 2 and 2 invalidate both reserves.
    var confirmed = balance.Depleted && !restocked && allowance >= reserveDecline;
    foreach (var decline in pending) {
      if (!confirmed)
        decline.Key.Valid = false;
      else {
        var name = decline.Key.Stack.Name;
        spent.TryGetValue(name, out var old); spent[name] = old + decline.Value;
      }
    }
    if (allowRestock) {
      // With allowRestock the counters advance only by what was charged, the primary spend plus
      // the confirmed reserve decline, instead of jumping to the caller's totals.
      var rejectedDecline = confirmed ? (int)reserveDecline : 0;
      seenAttempts += primarySpent + rejectedDecline;
      seenRepeats += rejectedDecline + Math.Max(0, primarySpent - (pendingAttempts - pendingRepeats));
    }
    else { seenAttempts = attempts; seenRepeats = repeats; }
    CraftLog.LogInfo("run.confirm", "run", Id, "attempts", attempts, "repeats", repeats,
      "primarySpent", primarySpent, "allowance", allowance, "reserveDecline", reserveDecline,
      "restocked", restocked, "primaryDepleted", balance.Depleted, "confirmed", confirmed,
      "declines", pending.Count, "spent", spent.Count == 0 ? "none" : string.Join(";", System.Linq.Enumerable.Select(spent, delegate(System.Collections.Generic.KeyValuePair<string, int> p) { return p.Key + "=" + p.Value; })));
    if (!confirmed && pending.Count > 0) CraftLog.LogInfo("reserve.rejected", "run", Id, "reason", !balance.Depleted ? "primary-not-depleted" : restocked ? "restocked" : "decline-exceeds-allowance", "decline", reserveDecline, "allowance", allowance);
    return spent;
  }

  sealed class Reserve { internal ItemLocator.ItemMatch Stack; internal long Remaining; internal bool Valid = true; }
}
