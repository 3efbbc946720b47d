namespace ValueModels
{
    internal sealed record ModelScore<TModel, TScore>(TModel Model, TScore Score);
}

namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit { }
}

namespace Automation
{
    internal sealed record RitualRow<T1, T2, T3, T4, T5, T6>(T1 A, T2 B, T3 C, T4 D, T5 E, T6 F);
    internal sealed record CellSnapshot<T1, T2, T3, T4, T5>(T1 A, T2 B, T3 C, T4 D, T5 E);
}
