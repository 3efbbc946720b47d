/*
 * Stitches item rows from successive scans of a scrolling list into one top-to-bottom sequence.
 * Complete bands persist by level between calls. A new top level, or a return to the top, restarts
 * the run. The walk from the first level follows NextLevel until it hits a gap or the bottom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Widgets;

namespace App.Vision {
internal sealed class SectionScanner
{
	private string league;
	private long cutoff;
	private DateTime lastScan;
	private DateTime started;
	private int first;
	private bool finished;
	private bool awayFromTop;
	private readonly Dictionary<int, GemScanner.GemBand> sections = new Dictionary<int, GemScanner.GemBand>();

	private void Reset()
	{
		sections.Clear();
		first = 0;
		started = default(DateTime);
		finished = awayFromTop = false;
	}

	internal List<ItemReading> CollectRows(string currentLeague, List<GemScanner.GemBand> bands, DateTime scanTime, long resetTicks, out DateTime startedAt, out bool reachedBottom)
	{
		// && binds tighter than ||, so a newer reset tick clears state only if the run had not
		// started or began before that tick.
		if (league != currentLeague || scanTime < lastScan || resetTicks > cutoff && (started == default(DateTime) || started.Ticks < resetTicks))
		{
			Reset();
			league = currentLeague;
		}
		cutoff = resetTicks;
		lastScan = scanTime;
		startedAt = scanTime;
		reachedBottom = false;
		var top = bands.FirstOrDefault(band => band.AtTop && band.Level > 0);
		if (top != null)
		{
			// Reaching the top after finishing or scrolling away, or with a different level,
			// starts a new run.
			if (finished || awayFromTop || first != top.Level)
			{
				Reset();
				first = top.Level;
				started = scanTime;
			}
		}
		else
		{
			if (finished) return null;
			awayFromTop = true;
		}
		if (first == 0) return new List<ItemReading>();
		foreach (var band in bands.Where(band => band.Level > 0))
		{
			var previous = sections.TryGetValue(band.Level, out var stored) ? stored : null;
			if (!band.Complete) continue;
			// Incomplete bands keep any earlier copy, and a stored NextLevel survives a new 0.
			sections[band.Level] = new GemScanner.GemBand
			{
				AtBottom = band.AtBottom,
				NextLevel = band.NextLevel > 0 ? band.NextLevel : previous == null ? 0 : previous.NextLevel,
				Rows = band.Rows.Select(row => new ItemReading { Count = row.Count, ItemKey = row.ItemKey, Empty = row.Empty }).ToList()
			};
		}
		startedAt = started;
		var rows = new List<ItemReading>();
		var visited = new HashSet<int>();
		for (int level = first; level > 0 && visited.Add(level);)
		{
			if (!sections.TryGetValue(level, out var section)) break;
			rows.AddRange(section.Rows);
			if (section.AtBottom)
			{
				reachedBottom = true;
				// Finished needs every row resolved: a zero count, empty with no count, or a
				// positive count with an item key.
				finished = rows.All(row => row.Count == 0L
					|| row.Empty && row.Count == null || row.Count.GetValueOrDefault() > 0L && !string.IsNullOrEmpty(row.ItemKey));
				break;
			}
			level = section.NextLevel > 0 ? section.NextLevel : level - 1;
		}
		return rows;
	}

}
}
