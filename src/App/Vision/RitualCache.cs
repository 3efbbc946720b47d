/*
 * Recognizes items on a 12 by 10 grid of 24-pixel cells from remembered pixel fingerprints, and
 * judges whether two captures of that grid differ. RitualCache.RecordRituals turns confirmed
 * readings into entries keyed by footprint size in cells, an anchor flag and a 64-bit hash.
 * Single-cell omens also go to omenStore. DetectRituals later looks up those keys in a new
 * capture, largest footprints first, and returns readings for the cells it can match.
 * BoardSnapshot resamples a board region to 288 by 240 pixels so its cells line up with the same
 * grid, and Differs compares two snapshots cell by cell.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using Widgets;

namespace App.Vision {

  /// <summary>
  /// Two lookups share one fingerprint scheme. The first is entries, an in-memory map from (size,
  /// anchor flag, hash) to an identity and its pixels. The second is omens, single-cell identities
  /// keyed by anchored hash. A null Identity or a null omen marks a key that was seen with
  /// conflicting content, and such keys are kept so that they go on matching nothing.
  /// </summary>
  sealed class RitualCache {
    const int CellPixels = 24;
    /// <summary>
    /// Above this many entries, RecordRituals evicts the least recently seen ones.
    /// </summary>
    const int Capacity = 512;
    const int Columns = 12;
    const int Rows = 10;
    /// <summary>
    /// Entries unseen for this long are dropped at the start of each DetectRituals call; recording
    /// and successful detection both refresh Seen.
    /// </summary>
    static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(7);

    sealed class CacheEntry { internal ItemReading Identity; internal uint[] Pixels; internal DateTime Seen; }

    /// <summary>
    /// Null when no store path was given; omens then holds only what RecordRituals adds, and
    /// nothing is saved.
    /// </summary>
    readonly SqliteArtStore omenStore;
    readonly Dictionary<Tuple<Size, bool, ulong>, CacheEntry> entries = new Dictionary<Tuple<Size, bool, ulong>, CacheEntry>();
    readonly Dictionary<ulong, SqliteArtStore.ArtEntry> omens = new Dictionary<ulong, SqliteArtStore.ArtEntry>();

    internal RitualCache(string storePath = null) {
      if (string.IsNullOrEmpty(storePath)) return;
      omenStore = new SqliteArtStore(storePath);
      // If loading throws, the error is logged and omens keeps its empty initial dictionary, so
      // detection starts with no remembered omens.
      try { omens = omenStore.LoadEntries(352); } catch (Exception error) { ToolLog.LogError("ritual.omen-cache.read", error, new object[0]); }
    }

    /// <summary>
    /// Hashes a region given in cells using the FNV-1a 64-bit offset basis and prime, folding in
    /// each whole 32-bit ARGB value rather than each byte. It skips a 2-pixel frame on every side,
    /// and with anchors it also skips the region's top-left 10 by 8 pixels. A 1 by 1 region thus
    /// hashes 400 pixels, or 352 with anchors. When sample is given, it receives the pixels in the
    /// order MatchesPixels reads them back.
    /// </summary>
    static ulong Fingerprint(PixelBuffer bitmap, Rectangle region, bool anchors, List<uint> sample = null) {
      ulong signature = 1469598103934665603uL;
      int width = region.Width * CellPixels, height = region.Height * CellPixels;
      for (int y = 2; y < height - 2; y++)
        for (int x = 2; x < width - 2; x++) {
          if (anchors && x < 10 && y < 8) continue;
          uint value = bitmap.GetArgb(region.X * CellPixels + x, region.Y * CellPixels + y);
          if (sample != null) sample.Add(value);
          signature = (signature ^ value) * 1099511628211;
        }
      return signature;
    }

    /// <summary>
    /// Walks the same frame and anchor corner as Fingerprint so that index lines up with its
    /// sample. Tolerance 0 demands equal values. Otherwise alpha must be equal and each colour
    /// channel may differ by at most tolerance: with 1, a channel of 200 matches 199 or 201 but not
    /// 202.
    /// </summary>
    static bool MatchesPixels(PixelBuffer bitmap, Rectangle region, bool anchors, uint[] saved, int tolerance) {
      int index = 0, width = region.Width * CellPixels, height = region.Height * CellPixels;
      for (int y = 2; y < height - 2; y++)
        for (int x = 2; x < width - 2; x++) {
          if (anchors && x < 10 && y < 8) continue;
          uint value = bitmap.GetArgb(region.X * CellPixels + x, region.Y * CellPixels + y), original = saved[index++];
          if (value == original) continue;
          if (tolerance == 0 || (value >> 24) != (original >> 24)) return false;
          for (int shift = 0; shift < 24; shift += 8)
            if (Math.Abs((int)((value >> shift) & 0xff) - (int)((original >> shift) & 0xff)) > tolerance) return false;
        }
      return true;
    }

    /// <summary>
    /// Identity means name, category and image; Status and SourceCell are not compared.
    /// </summary>
    static bool SameIdentity(ItemReading first, ItemReading second) {
      return first.RitualName == second.RitualName && first.RitualCategory == second.RitualCategory && first.RitualImage == second.RitualImage;
    }

    /// <summary>
    /// raw feeds the tint test, the panel test and the cell bounds, while bitmap feeds fingerprints
    /// addressed as cell times 24. Expired entries are removed first, so a stale entry cannot
    /// match. Readings are appended to results when a list is passed in.
    /// </summary>
    internal List<ItemReading> DetectRituals(Bitmap raw, PixelBuffer bitmap, DateTime now, List<ItemReading> results = null) {
      foreach (var key in entries.Where(pair => now - pair.Value.Seen >= Lifetime).Select(pair => pair.Key).ToArray()) entries.Remove(key);
      results = results ?? new List<ItemReading>();
      // Groups are ordered by area, largest first, so a multi-cell item claims its cells before a
      // smaller footprint is tried there; the overlap checks then keep later matches out.
      var groups = entries.GroupBy(pair => Tuple.Create(pair.Key.Item1, pair.Key.Item2)).OrderByDescending(group => group.Key.Item1.Width * group.Key.Item1.Height).ToArray();
      // With nothing remembered, the per-cell tint scan is skipped.
      if (groups.Length == 0 && omens.Count == 0) return results;
      // Only tinted cells are tried, and for a multi-cell footprint only its top-left cell is
      // tested.
      var active = new bool[Columns * Rows];
      for (int row = 0; row < Rows; row++)
        for (int column = 0; column < Columns; column++) active[row * Columns + column] = OmenScanner.HasColorTint(raw, OmenScanner.GridCellBounds(column, row));

      // Omens are tried before cached entries and only as single cells. The anchored hash must
      // hit, the omen must not be a null conflict marker, and every pixel must match exactly.
      if (omens.Count > 0) {
        for (int row = 0; row < Rows; row++)
          for (int column = 0; column < Columns; column++) {
            if (!active[row * Columns + column]) continue;
            var footprint = new Rectangle(column, row, 1, 1);
            ulong identity = Fingerprint(bitmap, footprint, true);
            SqliteArtStore.ArtEntry omen;
            if (!omens.TryGetValue(identity, out omen) || omen == null || !MatchesPixels(bitmap, footprint, true, omen.Pixels, 0)) continue;
            Rectangle area = OmenScanner.GridCellBounds(column, row);
            if (results.Any(result => result.SourceCell.IntersectsWith(area)) || RitualScanner.LooksLikeNeutralPanel(raw, area)) continue;
            results.Add(new ItemReading { SourceCell = area, RitualName = omen.Name, RitualCategory = "Ritual", RitualImage = omen.Image, Status = "Ritual stack: " + omen.Name });
          }
      }

      foreach (var group in groups) {
        Size boxSize = group.Key.Item1;
        // The loops stop where the footprint would leave the grid; for a box 2 wide and 3 high,
        // columns run 0..10 and rows 0..7.
        for (int row = 0; row <= Rows - boxSize.Height; row++)
          for (int column = 0; column <= Columns - boxSize.Width; column++) {
            if (!active[row * Columns + column]) continue;
            Rectangle area = StashDetector.GetCellBounds(raw.Size, Columns, column, row, boxSize.Width, boxSize.Height);
            if (results.Any(result => result.SourceCell.IntersectsWith(area))) continue;
            Rectangle region = new Rectangle(column, row, boxSize.Width, boxSize.Height);
            ulong signature = Fingerprint(bitmap, region, group.Key.Item2);
            CacheEntry entry;
            // An exact hash hit still needs a pixel-for-pixel check, since different pixels can
            // share a hash. A hit whose identity was cleared is skipped without trying the fuzzy
            // scan.
            if (entries.TryGetValue(Tuple.Create(region.Size, group.Key.Item2, signature), out entry)) {
              if (entry.Identity == null || !MatchesPixels(bitmap, region, group.Key.Item2, entry.Pixels, 0)) continue;
            } else {
              // On a miss, every entry of the group is compared with tolerance 1. Matches that all
              // share one identity yield it. A match with a cleared identity, or two matches
              // naming different items, leave the cell unreported.
              entry = null;
              foreach (var candidate in group)
                if (MatchesPixels(bitmap, region, group.Key.Item2, candidate.Value.Pixels, 1)) {
                  if (candidate.Value.Identity == null || (entry != null && !SameIdentity(entry.Identity, candidate.Value.Identity))) { entry = null; break; }
                  entry = candidate.Value;
                }
              if (entry == null) continue;
            }
            if (results.Any(result => result.SourceCell.IntersectsWith(area)) || RitualScanner.LooksLikeNeutralPanel(raw, area)) continue;
            // Refreshing Seen keeps items that go on being recognized from expiring or being
            // evicted.
            entry.Seen = now;
            results.Add(new ItemReading { SourceCell = area, RitualName = entry.Identity.RitualName, RitualCategory = entry.Identity.RitualCategory, RitualImage = entry.Identity.RitualImage, Status = entry.Identity.Status });
          }
      }
      return results;
    }


    /// <summary>
    /// Learns from confirmed readings that have a name and category. Conflicting repeats clear the
    /// stored identity instead of overwriting it. sourceSize must be the size in which the
    /// SourceCell rectangles were measured.
    /// </summary>
    internal void RecordRituals(PixelBuffer bitmap, System.Drawing.Size sourceSize, IEnumerable<ItemReading> results, DateTime now) {
      var omenWrites = new Dictionary<ulong, SqliteArtStore.ArtEntry>();
      foreach (var result in results) {
        if (string.IsNullOrEmpty(result.RitualCategory) || string.IsNullOrEmpty(result.RitualName)) continue;

        Rectangle source = result.SourceCell;
        // Assumes a 2-pixel inset on each side and 12 cells over the rest. With a width of 638, X
        // 55 and width 53 give 53 * 12 / 634 ≈ 1.003, so column 1 and width 1.
        Rectangle footprint = new Rectangle(
          (int)Math.Round((source.X - 2) * 12d / (sourceSize.Width - 4)),
          (int)Math.Round((source.Y - 2) * 12d / (sourceSize.Height - 4)),
          (int)Math.Round(source.Width * 12d / (sourceSize.Width - 4)),
          (int)Math.Round(source.Height * 12d / (sourceSize.Height - 4)));
        if (footprint.Width < 1 || footprint.Height < 1) continue;
        if (!new Rectangle(0, 0, Columns, Rows).Contains(footprint)) continue;
        // Only rectangles that StashDetector reproduces exactly from the derived footprint are
        // kept, so a misaligned or partial reading never teaches the cache.
        if (source != StashDetector.GetCellBounds(sourceSize, Columns, footprint.X, footprint.Y, footprint.Width, footprint.Height)) continue;
        // Suppose a second reading has the same hash but another name, image or pixel list. The
        // omen is then set to null, both here and in the write batch, and DetectRituals skips that
        // key from then on. An omen that is already null stays null.
        if (footprint.Width == 1 && footprint.Height == 1 && SqliteArtStore.IsOmenName(result.RitualName, result.RitualCategory)) {
          var pixels = new List<uint>();
          ulong key = Fingerprint(bitmap, footprint, true, pixels);
          SqliteArtStore.ArtEntry saved;
          if (!omens.TryGetValue(key, out saved)) {
            var omen = new SqliteArtStore.ArtEntry { Name = result.RitualName, Image = result.RitualImage, Pixels = pixels.ToArray() };
            omens.Add(key, omen);
            omenWrites[key] = omen;
          } else if (saved != null && (saved.Name != result.RitualName || saved.Image != result.RitualImage || !pixels.SequenceEqual(saved.Pixels))) {
            omens[key] = null;
            omenWrites[key] = null;
          }
        }
        // Currency categories are hashed without the top-left anchor corner, and the flag is part
        // of the key so anchored and full hashes never collide.
        bool anchors = OmenScanner.IsCurrencyCategory(result.RitualCategory);
        var retained = new List<uint>();
        ulong quickSignature = Fingerprint(bitmap, footprint, anchors, retained);
        if (quickSignature == 0) continue;
        var cacheKey = Tuple.Create(footprint.Size, anchors, quickSignature);
        CacheEntry old;
        if (entries.TryGetValue(cacheKey, out old)) {
          // The same key with a different identity or different pixels clears the identity, which
          // turns the key into a marker that blocks both exact and fuzzy matches.
          if (old.Identity != null && (!SameIdentity(old.Identity, result) || !retained.SequenceEqual(old.Pixels))) old.Identity = null;
          old.Seen = now;
        }
        else entries.Add(cacheKey, new CacheEntry { Identity = new ItemReading { RitualName = result.RitualName, RitualCategory = result.RitualCategory, RitualImage = result.RitualImage, Status = result.Status }, Pixels = retained.ToArray(), Seen = now });
      }
      // All omen changes from one call are saved as one batch; if the save fails, it is logged and
      // the in-memory omens keep the change.
      if (omenStore != null && omenWrites.Count > 0) try { omenStore.SaveEntries(omenWrites); } catch (Exception error) { ToolLog.LogError("ritual.omen-cache.write", error, new object[0]); }
      if (entries.Count <= Capacity) return;
      // Removes the least recently seen entries until exactly Capacity remain; conflict markers
      // are evicted by the same rule.
      foreach (var key in entries.OrderBy(pair => pair.Value.Seen).Take(entries.Count - Capacity).Select(pair => pair.Key).ToArray()) entries.Remove(key);
    }
  }

  /// <summary>
  /// A board capture resampled to 288 by 240 pixels, that is 12 by 10 cells of 24 pixels each, for
  /// cell-by-cell comparison of two captures.
  /// </summary>
  sealed class BoardSnapshot {
    const int CellPixels = 24;

    /// <summary>
    /// Optional sink for text naming the cell and the test that made CellsDiffer report a change;
    /// null disables it.
    /// </summary>
    internal static Action<string> Diagnostic = null;

    readonly PixelBuffer pixels;
    readonly bool deferring;
    internal bool Deferring { get { return deferring; } }

    public BoardSnapshot(Bitmap source, Rectangle board, bool deferring = false) {
      this.deferring = deferring;
      using (var scaled = new Bitmap(288, 240)) {
        using (var graphics = Graphics.FromImage(scaled)) {
          graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
          // Trims a border scaled from a 638 by 532 reference. A board of exactly that size gives
          // an area of X+2, Y+2, 634 by 528, so each 24-pixel cell covers about 52.8 source
          // pixels.
          var area = new Rectangle(
            board.X + (int)Math.Round(board.Width * 2 / 638d),
            board.Y + (int)Math.Round(board.Height * 2 / 532d),
            (int)Math.Round(board.Width * 634 / 638d),
            (int)Math.Round(board.Height * 528 / 532d));
          graphics.DrawImage(source, new Rectangle(0, 0, 288, 240), area, GraphicsUnit.Pixel);
        }
        pixels = new PixelBuffer(scaled);
      }
    }

    /// <summary>
    /// Tests whether a cell differs only by a uniform brightness shift. For offsets 0, ±2 and so on
    /// up to ±16, it adds the offset to this snapshot's channels, clamps to 0..255 and sums
    /// absolute differences over the inner 20 by 20 pixels. weight reaches 1200, so a match needs a
    /// total below 2160.
    /// </summary>
    bool MatchesWithOffset(BoardSnapshot other, int column, int row) {
      foreach (int offset in new int[] { 0, -2, 2, -4, 4, -6, 6, -8, 8, -10, 10, -12, 12, -14, 14, -16, 16 }) {
        long difference = 0;
        int weight = 0;
        for (int y = 2; y < 22; y++) {
          for (int x = 2; x < 22; x++) {
            uint left = pixels.GetArgb(column * CellPixels + x, row * CellPixels + y);
            uint right = other.pixels.GetArgb(column * CellPixels + x, row * CellPixels + y);
            for (int shift = 0; shift < 24; shift += 8) {
              int first = (int)((left >> shift) & 0xff), second = (int)((right >> shift) & 0xff);
              difference += Math.Abs(Math.Max(0, Math.Min(255, first + offset)) - second);
              ++weight;
            }
          }
        }
        if (difference < weight * 1.8) return true;
      }
      return false;
    }

    /// <summary>
    /// Counts warm pixels (red above green, green at least 40 above blue) in the 6 by 6 block at
    /// pixels 17..22; 8 of the 36 make a badge.
    /// </summary>
    bool HasBadge(int column, int row) {
      int badgePixels = 0;
      for (int y = 17; y < 23; y++)
        for (int x = 17; x < 23; x++) {
          System.Drawing.Color color = pixels.GetColor(column * CellPixels + x, row * CellPixels + y);
          if (color.R >= 130 && color.G >= 95 && color.R > color.G && color.G >= color.B + 40) ++badgePixels;
        }
      return badgePixels >= 8;
    }

    /// <summary>
    /// Produces a mask with bit 1 for top, 2 for bottom, 4 for left and 8 for right. A side is set
    /// when any of its three outermost lines has at least 10 of its 18 sampled pixels (3..20) in
    /// edge colour.
    /// </summary>
    int EdgeMask(int column, int row) {
      int mask = 0;
      for (int band = 0; band <= 2; band++) {
        int up = 0, down = 0, left = 0, right = 0;
        for (int x = 3; x < 21; x++) {
          if (IsEdgeColor(pixels.GetColor(column * CellPixels + x, row * CellPixels + band))) ++up;
          if (IsEdgeColor(pixels.GetColor(column * CellPixels + x, row * CellPixels + 23 - band))) ++down;
          if (IsEdgeColor(pixels.GetColor(column * CellPixels + band, row * CellPixels + x))) ++left;
          if (IsEdgeColor(pixels.GetColor(column * CellPixels + 23 - band, row * CellPixels + x))) ++right;
        }
        if (up >= 10) mask |= 1;
        if (down >= 10) mask |= 2;
        if (left >= 10) mask |= 4;
        if (right >= 10) mask |= 8;
      }
      return mask;
    }

    static bool IsEdgeColor(System.Drawing.Color color) {
      return color.R >= 110 && color.G >= 75 && color.R >= color.G && color.R < color.G * 2.5 && color.B < color.G * 0.68;
    }
    /// <summary>
    /// Returns a column and row plus a size in snapshot pixels, dividing both axes by 634 after the
    /// 2-pixel inset; X 55 with width 53 gives column 1 and width 24. It fails for an empty
    /// footprint or one that leaves the 288 by 240 buffer.
    /// </summary>
    static bool Footprint(System.Drawing.Rectangle cell, out int column, out int row, out int width, out int height) {
      column = (int)Math.Round((cell.X - 2) * 12 / 634.0);
      row = (int)Math.Round((cell.Y - 2) * 12 / 634.0);
      width = (int)Math.Round(cell.Width * 12 / 634.0) * CellPixels;
      height = (int)Math.Round(cell.Height * 12 / 634.0) * CellPixels;
      return column >= 0 && row >= 0 && width >= CellPixels && height >= CellPixels
        && column * CellPixels + width <= 288 && row * CellPixels + height <= 240;
    }

    /// <summary>
    /// True when the cell's footprint lies on the board and holds an item, that is a tone variance of at
    /// least 16 per pixel inside its 3-pixel frame, the rule IsSameCell applies to both sides.
    /// </summary>
    internal bool Contains(System.Drawing.Rectangle cell) {
      if (!Footprint(cell, out int column, out int row, out int width, out int height)) return false;
      double sum = 0, squares = 0;
      int count = 0;
      for (int py = 3; py < height - 3; py++)
        for (int px = 3; px < width - 3; px++) {
          System.Drawing.Color color = pixels.GetColor(column * CellPixels + px, row * CellPixels + py);
          double tone = (color.R + color.G + color.B) / 3.0;
          sum += tone; squares += tone * tone; ++count;
        }
      // Squares minus sum squared over count equals count times the variance, so this reads as
      // variance of at least 16. count is never zero, because a valid footprint leaves at least 18
      // by 18 pixels inside the frame.
      return squares - sum * sum / count >= count * 16;
    }

    /// <summary>
    /// Requires a tone correlation of at least 0.9, with both sides passing Contains' variance
    /// rule. The bottom-right 6 by 6 block inside the frame is ignored, and the top-left corner up
    /// to pixel 11 by 7 is left out of the correlation. With checkCorner, three or more pixels
    /// there whose brightness class differs reject the match.
    /// </summary>
    internal bool IsSameCell(BoardSnapshot other, System.Drawing.Rectangle cell, bool checkCorner) {
      if (!Footprint(cell, out int column, out int row, out int width, out int height)) return false;

      double fx = 0, fy = 0, fxx = 0, fyy = 0, fxy = 0;
      int count = 0, regions = 0;
      for (int py = 3; py < height - 3; py++)
        for (int px = 3; px < width - 3; px++) {
          if (px >= width - 9 && py >= height - 9) continue;
          System.Drawing.Color left = pixels.GetColor(column * CellPixels + px, row * CellPixels + py);
          System.Drawing.Color right = other.pixels.GetColor(column * CellPixels + px, row * CellPixels + py);

          if (px < 12 && py < 8) {
            if (checkCorner && IsBright(left) != IsBright(right)) ++regions;
            continue;
          }
          double toneLeft = (left.R + left.G + left.B) / 3.0, toneRight = (right.R + right.G + right.B) / 3.0;
          fx += toneLeft; fy += toneRight; fxx += toneLeft * toneLeft; fyy += toneRight * toneRight; fxy += toneLeft * toneRight;
          ++count;
        }
      double varianceX = fxx - fx * fx / count, varianceY = fyy - fy * fy / count;
      return regions < 3 && varianceX >= count * 16 && varianceY >= count * 16
        && (fxy - fx * fy / count) / Math.Sqrt(varianceX * varianceY) >= 0.9;
    }

    static bool IsBright(System.Drawing.Color color) {
      return Math.Min(color.R, Math.Min(color.G, color.B)) >= 150;
    }

    /// <summary>
    /// Snapshots with different Deferring always differ. The whole-buffer comparison is a shortcut,
    /// so the per-cell tests run only when some pixel changed.
    /// </summary>
    public bool Differs(BoardSnapshot other) {
      if (deferring != other.deferring) return true;
      if (pixels.SamePixels(other.pixels)) return false;
      return this.CellsDiffer(other);
    }

    /// <summary>
    /// Returns at the first changed cell in row-major order. It tests badge presence, then the edge
    /// mask, then pixel statistics over pixels 1..22.
    /// </summary>
    bool CellsDiffer(BoardSnapshot other) {
      for (int row = 0; row < 10; row++)
        for (int column = 0; column < 12; column++) {
          if (this.HasBadge(column, row) != other.HasBadge(column, row) || this.EdgeMask(column, row) != other.EdgeMask(column, row)) return true;

          double sumA = 0, sumB = 0, sumAA = 0, sumBB = 0, sumAB = 0, drift = 0;
          int substantial = 0, strong = 0, counterFlips = 0, abrupt = 0, tintedLeft = 0, tintedRight = 0;
          for (int y = 1; y < 23; y++)
            for (int x = 1; x < 23; x++) {
              uint left = pixels.GetArgb(column * CellPixels + x, row * CellPixels + y);
              uint right = other.pixels.GetArgb(column * CellPixels + x, row * CellPixels + y);
              int lr = (int)((left >> 16) & 0xff), lg = (int)((left >> 8) & 0xff), lb = (int)(left & 0xff);
              int rr = (int)((right >> 16) & 0xff), rg = (int)((right >> 8) & 0xff), rb = (int)(right & 0xff);

              // Tint is counted only over the inner 18 by 18 pixels, 324 in all.
              if (x >= 3 && x <= 20 && y >= 3 && y <= 20) {
                // tintedLeft counts pixels in this snapshot, and tintedRight those in the other, where
                // blue or red leads both other channels by 8 or more.
                if ((lb >= lr + 8 && lb >= lg + 8) || (lr >= lb + 8 && lr >= lg + 8)) ++tintedLeft;
                if ((rb >= rr + 8 && rb >= rg + 8) || (rr >= rb + 8 && rr >= rg + 8)) ++tintedRight;
              }

              int change = Math.Abs(lr - rr) + Math.Abs(lg - rg) + Math.Abs(lb - rb);

              // The top-left block is judged only by large colour jumps. abrupt counts channel-sum
              // changes above 96 where either side is fairly bright. counterFlips counts changes
              // above 72 that cross the brightness level of 170.
              if (x < 12 && y < 8) {
                if (change > 96 && (Math.Min(lr, Math.Min(lg, lb)) > 80 || Math.Min(rr, Math.Min(rg, rb)) > 80)) ++abrupt;
                if (change > 72 && (Math.Min(lr, Math.Min(lg, lb)) >= 170) != (Math.Min(rr, Math.Min(rg, rb)) >= 170)) ++counterFlips;
                continue;
              }
              double graysA = (lr + lg + lb) / 3.0, graysB = (rr + rg + rb) / 3.0;
              sumA += graysA; sumB += graysB;
              sumAA += graysA * graysA; sumBB += graysB * graysB;
              sumAB += graysA * graysB;
              ++substantial;
              drift += Math.Abs(graysA - graysB);
              if (Math.Abs(graysA - graysB) > 24) ++strong;
            }
          if (counterFlips >= 2 || abrupt >= 3) {
            if (Diagnostic != null) Diagnostic(column + "," + row + " counter " + counterFlips);
            return true;
          }
          // Here one side has 50 or more tinted pixels, the other has fewer, and the gap is at
          // least 40; 60 against 15 blinks, 55 against 45 does not.
          bool tintBlinked = tintedLeft >= 50 != tintedRight >= 50 && Math.Abs(tintedLeft - tintedRight) >= 40;

          double saa = sumAA - sumA * sumA / substantial, sbb = sumBB - sumB * sumB / substantial;
          double denominator = saa * sbb;
          // When either side is nearly flat, the product of variances is at most 1 and the shape
          // counts as unchanged, which also avoids dividing by zero.
          double shapeCorrelation = denominator > 1d
            ? (sumAB - sumA * sumB / substantial) / Math.Sqrt(denominator) : 1d;
          // && binds tighter than ||. Either a blink with correlation under 0.92 marks change, or
          // correlation under 0.8 does when 18 or more pixels moved over 24 grey levels or the
          // mean drift is at least 3. A match under a brightness offset still cancels it.
          if (tintBlinked && shapeCorrelation < .92 || shapeCorrelation < .8 && (strong >= 18 || drift / substantial >= 3))
          {
            if (!this.MatchesWithOffset(other, column, row)) {
              if (Diagnostic != null) Diagnostic(column + "," + row + " shape " + shapeCorrelation + " strong=" + strong + " avg=" + drift / substantial + " filled=" + tintedLeft + "/" + tintedRight);
              return true;
            }
          }
        }
      return false;
    }
  }
}
