namespace Automation;
using System;
using System.Threading.Tasks;
internal interface ICurrencyListener {
    /// <summary>
    /// Publishers await every handler's Task, as a plain multicast invoke returns only the last one.
    /// </summary>
    event Func<Expense, Task> CurrencySpent;
    void Spend(long recordId);
    void Refresh();
}
