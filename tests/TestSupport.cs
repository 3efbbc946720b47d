using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using App.Vision;
using Xunit;

namespace System.Runtime.CompilerServices { [AttributeUsage(AttributeTargets.Method)] internal sealed class ModuleInitializerAttribute : Attribute { } }

// Helpers the test files share (use with `using static TestSupport;`).
static class TestSupport
{
    // The test output folder, where the program's data files sit beside Program.exe.
    public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    const BindingFlags Own = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    public static object Field(object o, string name, Type type = null) => (type ?? o.GetType()).GetField(name, Own).GetValue(o);
    public static T Field<T>(object o, string name, Type type = null) => (T)Field(o, name, type);
    public static void SetField(object o, string name, object value) => o.GetType().GetField(name, Own).SetValue(o, value);
    public static object Call(object o, string name, params object[] args) => o.GetType().GetMethod(name, Own).Invoke(o, args);

    // Pumps the UI thread until ready() or ms pass; Until fails the test on a timeout.
    public static bool WaitFor(Func<bool> ready, int ms)
    {
        for (var end = DateTime.UtcNow.AddMilliseconds(ms); !ready() && DateTime.UtcNow < end; Thread.Sleep(10)) Application.DoEvents();
        return ready();
    }
    public static void Until(Func<bool> done, int ms) => Assert.True(WaitFor(done, ms), "timed out");

    // Runs xdotool on the test display: input through the X server, as a user's.
    public static void Xdotool(string arguments) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdotool", arguments) { UseShellExecute = false }).WaitForExit();

    public static string Scratch() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    // Program.exe started as a user starts it, under a scratch HOME, with the price service's proxy on a closed local port.
    public static Process StartProgram(string arguments, params (string name, string value)[] variables)
    {
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "Program.exe") + "\" " + arguments) { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = Scratch();
        start.EnvironmentVariables["HTTPS_PROXY"] = "http://127.0.0.1:9";
        foreach (var variable in variables) start.EnvironmentVariables[variable.name] = variable.value;
        return Process.Start(start);
    }

    public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    // The tracker's prices from the shipped fixture's first category, applied as a price-service load applies them.
    public static PriceBook ApplyFixturePrices(object tracker)
    {
        var book = MarketData.ParseCategoryOverview(File.ReadAllText(Path.Combine(Dir, "price-fixture.json")), "Fixture", MarketData.Categories[0]);
        Call(tracker, "ApplyPriceList", book);
        return book;
    }

    // A 1920x1080 game frame: the stash header at (180,20) and, unless null, a tab template at (14,121).
    public static Bitmap StashFrame(string template)
    {
        var frame = new Bitmap(1920, 1080);
        using (var g = Graphics.FromImage(frame))
        using (var header = new Bitmap(Path.Combine(Dir, "stash-header.png")))
        {
            g.Clear(Color.Black);
            g.DrawImage(header, 180, 20, header.Width, header.Height);
            if (template != null) using (var tab = new Bitmap(Path.Combine(Dir, "Templates", template + ".png"))) g.DrawImage(tab, 14, 121, tab.Width, tab.Height);
        }
        return frame;
    }

    // Sets the white pixels of the samples file's digit glyphs, the first at (x,y), 2 px apart.
    public static void DrawDigits(Bitmap frame, string digits, int x, int y, string samples = "DigitSamples.json")
    {
        var glyphs = new JavaScriptSerializer().Deserialize<List<DigitReader.GlyphSample>>(File.ReadAllText(Path.Combine(Dir, samples)));
        foreach (char c in digits)
        {
            var s = glyphs.First(p => p.digit == c.ToString());
            for (int i = 0; i < s.Bits.Length; i++) if (s.Bits[i] == '1') frame.SetPixel(x + i % s.Width, y + i / s.Width, Color.White);
            x += s.Width + 2;
        }
    }

    // A stack in a cell: an orb filling it and the count at its top-left corner.
    public static void DrawCount(Bitmap frame, Rectangle cell, string digits)
    {
        using (var g = Graphics.FromImage(frame)) using (var orb = new SolidBrush(Color.FromArgb(200, 120, 40))) g.FillEllipse(orb, cell);
        DrawDigits(frame, digits, cell.X + 2, cell.Y + 3);
    }
}
