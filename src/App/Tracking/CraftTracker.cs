/*
 * Holds the record currently being spent against and publishes each spend as an Expense to all
 * CurrencySpent subscribers, completing when every handler's task has finished.
 */
using System;
using System.Threading.Tasks;

namespace App.Tracking;

sealed class CraftTracker : Automation.ICurrencyListener {
  long activeRecord;
  public event Func<Automation.Expense, Task> CurrencySpent;
  public void Spend(long id) { activeRecord = id; }
  public void Refresh() { activeRecord = 0; }
  internal Task PublishSpend(string currency, int quantity) {
    var spent = CurrencySpent; var record = activeRecord;
    // Zero means no active record, which is the value Refresh sets.
    if (record == 0 || spent == null) throw new InvalidOperationException("No active craft record.");
    var expense = new Automation.Expense(record, currency, quantity, DateTimeOffset.UtcNow);
    // Each handler is called separately because calling the multicast delegate directly would
    // return only the last handler's task.
    return Task.WhenAll(Array.ConvertAll(spent.GetInvocationList(), handler => ((Func<Automation.Expense, Task>)handler)(expense)));
  }
}
