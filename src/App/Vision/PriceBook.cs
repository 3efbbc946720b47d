using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace App.Vision;

internal sealed class PriceBook
{
    public string League, PrimaryName, SecondaryName;
    public DateTime Loaded;
    public List<MarketItem> Items = new List<MarketItem>();
    public Dictionary<string, decimal> Prices = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
    public List<string> Errors = new List<string>();
    [ScriptIgnore] public Dictionary<string, MarketItem> CachedItemIndex;
}

internal sealed class League
{
    public string Name, Slug, Display;
    public override string ToString() => Display ?? Name;
}
