/*
 * Checks MarketData downloads, currency conversion and SnapshotCache against a local price service
 * started once for the class. PriceServiceStandIn points HTTPS_PROXY at a free loopback port as
 * the assembly loads, which is before MarketData builds its client. It then starts the Python
 * service on the repository's sample data and adds the service's CA to the user's trust store
 * before any request. The network tests read leagues, a full market, a failed category and an
 * image through that proxy. The conversion and cache tests build their books by hand.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using App.Vision;
using Xunit;

// The price-service stand-in on the repo's data folder, its CA trusted for Mono under the test's HOME.
public sealed class PriceServiceStandIn : IDisposable
{
    // MarketData reads HTTPS_PROXY once, when its client is made: set it as the test assembly loads, on a free port.
    internal static readonly int Port = FreePort();
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void PointAtStandIn() { Environment.SetEnvironmentVariable("HTTPS_PROXY", "http://127.0.0.1:" + Port); }
    /// <summary>
    /// Binding to port 0 lets the system pick a free port, which is read and then released for the
    /// service to bind.
    /// </summary>
    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

    readonly Process service;
    public PriceServiceStandIn()
    {
        string repo = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(repo, "stubs"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'));
        string work = Path.Combine(Path.GetTempPath(), "priceservice-" + Guid.NewGuid().ToString("N"));
        // The service gets its script, data folder, 120, the port and a fresh work folder as
        // arguments.
        service = Process.Start(new ProcessStartInfo("python3", string.Join(" ", Path.Combine(repo, "stubs/priceservice/priceservice.py"), Path.Combine(repo, "stubs/priceservice/data"), "120", Port, work)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        // Stderr is read in the background so the service cannot block on a full pipe; the first
        // stdout line must begin with ca= and carry the CA path as its first space-separated
        // field.
        service.BeginErrorReadLine();
        string line = service.StandardOutput.ReadLine();
        Assert.StartsWith("ca=", line);
        // cert-sync with --user adds that CA to the current user's Mono trust store, so HTTPS
        // through the proxy validates.
        var sync = Process.Start(new ProcessStartInfo("cert-sync", "--quiet --user " + line.Split(' ')[0].Substring(3)) { UseShellExecute = false, RedirectStandardOutput = true });
        sync.StandardOutput.ReadToEnd(); sync.WaitForExit();
        Assert.Equal(0, sync.ExitCode);
    }
    /// <summary>
    /// Kills the service only if it is still running, then waits for it to end.
    /// </summary>
    public void Dispose() { if (!service.HasExited) service.Kill(); service.WaitForExit(); }
}

public class MarketTests : IClassFixture<PriceServiceStandIn>
{
    [Fact]
    public void LoadsLeaguesAndMarketFromPriceService()
    {
        var leagues = MarketData.GetLeaguesAsync().Result;
        // Leagues come back as Hardcore then Standard, so index 1 is Standard.
        Assert.Equal(new[] { "Hardcore", "Standard" }, leagues.Select(l => l.ToString()));
        var book = MarketData.LoadMarketAsync(leagues[1]).Result;
        Assert.Equal("Standard", book.League);
        Assert.Empty(book.Errors);
        // Standard: primary Divine, 400 Exalted; Chaos at 20 per Divine; line values are in Divines.
        var expected = new Dictionary<string, decimal> { ["Exalted Orb"] = 1, ["Divine Orb"] = 400, ["Chaos Orb"] = 20, ["Orb of Alchemy"] = 1, ["Regal Orb"] = 0.4m, ["Orb of Transmutation"] = 0.05m };
        // Both sides are sorted by key so dictionary order does not affect the comparison.
        Assert.Equal(expected.OrderBy(p => p.Key), book.Prices.OrderBy(p => p.Key));
        var items = book.Items.ToDictionary(i => i.Name);
        Assert.Equal(new decimal?[] { 20, 80, 200, 1 }, new[] { "Winter's Bite", "Brynhand's Mark", "Omen of Light", "Orb of Alchemy" }.Select(n => items[n].Value));
        Assert.Equal("Corrupted", items["Brynhand's Mark"].Variant);
        Assert.Equal("UniqueWeapons", items["Winter's Bite"].Category);
        Assert.Equal(new decimal?[] { 0, 1, 2, 2.5m, 3, 4, 4.2m }, items["Orb of Alchemy"].History);
        Assert.True(items["Orb of Transmutation"].EstimatedPrice);
        // Only the first four bytes are compared: 0x89 followed by PNG, the start of the PNG file
        // signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, MarketData.DownloadImageAsync("/gen/image/currency/alch.png").Result.Take(4));
    }

    [Fact]
    public void RecordsFailedCategoryAndKeepsTheRest()
    {
        // Hardcore's Runes file is cut off, so the service answers 500 for that category.
        var book = MarketData.LoadMarketAsync(new League { Name = "Hardcore", Slug = "hardcore", Display = "Hardcore" }).Result;
        // Errors must hold only the first entry of the Categories row whose second entry is Runes.
        Assert.Equal(new[] { MarketData.Categories.First(c => c[1] == "Runes")[0] }, book.Errors);
        Assert.Equal(250m, book.Prices["Divine Orb"]);
        Assert.Equal(20m, book.Prices["Chaos Orb"]);
        Assert.DoesNotContain(book.Items, i => i.Category == "Runes");
        // IsFresh reports false for this book even though it was just loaded.
        Assert.False(SnapshotCache.IsFresh(book, DateTime.UtcNow));
    }

    [Fact]
    public void ConvertsBetweenCurrencies()
    {
        var book = new PriceBook { PrimaryName = "Divine Orb", SecondaryName = "Chaos Orb" };
        book.Prices["Divine Orb"] = 400; book.Prices["Chaos Orb"] = 20;
        string divine = " " + StashText.CurrencyUnit("Divine Orb"), chaos = " " + StashText.CurrencyUnit("Chaos Orb"), exalted = " " + StashText.CurrencyUnit("Exalted Orb");
        // With 400 per Divine and 20 per Chaos: 800 is 2 Divine under both Divine and Adaptive,
        // but Adaptive turns 400 into 20 Chaos. 60 / 20 gives 3 Chaos, and 7 under Exalted stays
        // 7.
        Assert.Equal(new[] { "2" + divine, "2" + divine, "20" + chaos, "3" + chaos, "7" + exalted },
            new[] { MarketData.Convert(800, book, "Divine"), MarketData.Convert(800, book, "Adaptive"), MarketData.Convert(400, book, "Adaptive"), MarketData.Convert(60, book, "Chaos"), MarketData.Convert(7, book, "Exalted") });
        decimal value; string currency;
        // 401 is just above one Divine, so Adaptive picks Divine and returns the unrounded
        // 401/400; exactly 400 falls to Chaos as 20.
        Assert.True(MarketData.TryConvertToCurrency(401, book, "Adaptive", out value, out currency));
        Assert.Equal("Divine Orb", currency); Assert.Equal(401m / 400, value);
        Assert.True(MarketData.TryConvertToCurrency(400, book, "Adaptive", out value, out currency));
        Assert.Equal(Tuple.Create("Chaos Orb", 20m), Tuple.Create(currency, value));
        Assert.True(MarketData.TryConvertToCurrency(0, book, "Divine", out value, out currency)); Assert.Equal(0m, value);
        // A negative amount and a null book are refused, while zero converts to zero.
        Assert.False(MarketData.TryConvertToCurrency(-1, book, "Divine", out value, out currency));
        Assert.False(MarketData.TryConvertToCurrency(1, null, "Divine", out value, out currency));
        // Without a secondary price Adaptive uses the primary; a missing rate gives a message or false.
        book.SecondaryName = null; book.Prices.Remove("Chaos Orb");
        Assert.Equal("1" + divine, MarketData.Convert(400, book, "Adaptive"));
        Assert.Equal(StashText.TranslateFormat("NoRate", StashText.CurrencyDisplayName("Chaos Orb")), MarketData.Convert(400, book, "Chaos"));
        Assert.False(MarketData.TryConvertToCurrency(400, book, "Chaos", out value, out currency));
    }

    [Fact]
    public void SnapshotCacheSavesAndLoadsBooks()
    {
        // The cache file goes into a folder that does not exist yet, so SnapshotCache must create
        // it; the folder is deleted at the end.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "market.sqlite3");
        var cache = new SnapshotCache(path);
        Assert.Null(cache.Load("Standard"));
        // make builds a one-item Standard book with Divine as primary at the given price and load
        // time; its history has a null gap so the test can check that nulls survive.
        Func<DateTime, decimal, PriceBook> make = (loaded, divine) => { var b = new PriceBook { League = "Standard", Loaded = loaded, PrimaryName = "Divine Orb" };
            b.Prices["Divine Orb"] = divine; b.Items.Add(new MarketItem { Id = "divine", Name = "Divine Orb", Category = "Currency", Value = divine, History = { 1, null, 3 } }); return b; };
        var now = DateTime.Now;
        cache.Save(make(now, 400));
        var read = cache.Load("Standard");
        // Price keys are matched ignoring case on reload: DIVINE ORB finds the Divine Orb price.
        Assert.Equal(400m, read.Prices["DIVINE ORB"]);
        Assert.Equal("Divine Orb", read.PrimaryName);
        Assert.Equal(new decimal?[] { 1, null, 3 }, read.Items.Single().History);
        // The load time comes back as local time within a millisecond of the saved value.
        Assert.Equal(DateTimeKind.Local, read.Loaded.Kind);
        Assert.True(Math.Abs((read.Loaded - now).TotalMilliseconds) < 1);
        Assert.True(SnapshotCache.IsFresh(read, DateTime.UtcNow));
        // An older book, a book with errors and an empty one do not replace it; other leagues and the omen table stay apart.
        cache.Save(make(now.AddMinutes(-1), 300));
        var failed = make(now.AddMinutes(1), 200); failed.Errors.Add("Руны"); cache.Save(failed);
        var empty = make(now.AddMinutes(1), 100); empty.Items.Clear(); cache.Save(empty);
        Assert.Equal(400m, cache.Load("Standard").Prices["Divine Orb"]);
        Assert.Null(cache.Load("Hardcore"));
        // The second argument selects the other table, which holds nothing for Standard.
        Assert.Null(cache.Load("Standard", true));
        // A newer book with no errors and at least one item does replace the stored one.
        cache.Save(make(now.AddMinutes(1), 500));
        Assert.Equal(500m, cache.Load("Standard").Prices["Divine Orb"]);
        Directory.Delete(Path.GetDirectoryName(path), true);
    }
}
