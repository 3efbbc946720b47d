namespace Automation;
using System;
using System.Threading.Tasks;
internal interface ICurrencyListener {
    /// <summary>
    /// A plain multicast invoke returns only the last handler's Task to await.
    /// </summary>
    event Func<Expense, Task> CurrencySpent;
    void Spend(long p0);
    void Refresh();
}
