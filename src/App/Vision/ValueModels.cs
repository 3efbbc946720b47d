namespace ValueModels
{
    internal sealed record ModelScore<TModel, TScore>(TModel Model, TScore Score);
    internal sealed record KindScore<TKind, TScore>(TKind Kind, TScore Score);
    internal sealed record LevelScore<TLevel, TScore>(TLevel Level, TScore Score);
    internal sealed record LocalizedEntry<TEntry, TLocale, TName>(TEntry Entry, TLocale Locale, TName Name);
    internal sealed record CandidateDistance<TCandidate, TDistance>(TCandidate Candidate, TDistance Distance);
    internal sealed record ExpectedImage<TImage, TClick, TExpected>(TImage Image, TClick Click, TExpected Expected);
}

namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit { }
}

namespace Automation
{
    internal sealed record RitualRow<T1, T2, T3, T4, T5, T6>(T1 Cell, T2 Name, T3 Key, T4 Count, T5 DisplayCount, T6 Status);
    internal sealed record CellSnapshot<T1, T2, T3, T4, T5>(T1 Cell, T2 Key, T3 Count, T4 DisplayCount, T5 Status);
    internal sealed record ExportInfo<T1, T2, T3, T4, T5, T6>(T1 Utc, T2 Layout, T3 League, T4 PricesLoaded, T5 Tooltip, T6 Slots);
    internal sealed record NamedFrame<TName, TFrame>(TName Name, TFrame Frame);
    internal sealed record ClickTarget<TClick, TName, TCount>(TClick Click, TName Name, TCount Count);
    internal sealed record CardFlow<TCard, TFlow>(TCard Card, TFlow Flow);
}
