/*
 * Matches grid-cell features against pixel models loaded from Ritual/NativeModels.json, keeping
 * only models whose kind is "unique". The constructor decodes each model's pixels and mask and
 * builds a green-only copy. MatchesFeature is a quick yes/no test. FindBestMatch ranks candidates
 * on the unshifted feature, then retries small shifts and socket-adjusted masks. It accepts the
 * first model that both scores high and clearly beats every other same-size model and every
 * caller-supplied rival.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using App.Vision;
using ValueModels;

namespace Widgets
{
	internal sealed class ModelMatcher
	{
		private readonly List<global::App.Vision.ModelMatcher.NativeModel> models;

		public ModelMatcher(string directory)
		{
			models = System.IO.File.Exists(System.IO.Path.Combine(directory, "Ritual", "NativeModels.json")) ? new JavaScriptSerializer { MaxJsonLength = 8000000 }.Deserialize<List<global::App.Vision.ModelMatcher.NativeModel>>(System.IO.File.ReadAllText(System.IO.Path.Combine(directory, "Ritual", "NativeModels.json"))).Where(item => item.Kind == "unique").ToList() : new List<global::App.Vision.ModelMatcher.NativeModel>();
			foreach (var item in models) {
				item.Pixels = Convert.FromBase64String(item.PixelsBase64);
				item.Visible = item.PresenceMask.Select(value => value == '1').ToArray();
				// The green copy keeps all 768 entries by repeating each pixel's green byte three
				// times: indices 0–2 read byte 1 and indices 3–5 read byte 4. This lets it share
				// the same layout and mask as the full-colour data.
				item.Green = Enumerable.Range(0, 768).Select(index => item.Pixels[(index / 3) * 3 + 1]).ToArray();
			}
		}

		internal bool MatchesFeature(float[] feature, int w, int h)
		{
			// Green-channel models are compared against the feature reduced the same way, so both
			// sides hold only green values.
			return models.Any(model => model.Width == w && model.Height == h && CorrelationMath.MaskedCorrelation(model.channel == "green" ? Enumerable.Range(0, 768).Select(index => feature[(index / 3) * 3 + 1]).ToArray() : feature, model.channel == "green" ? model.Green : model.Pixels, model.Visible, 96) > .8);
		}

		private static bool SameItem(string name, string category, string url, global::App.Vision.ModelMatcher.NativeModel model)
		{
			// Treats two models as the same item when name, category and the slug taken from the
			// image URL all agree; such entries are excluded from rival scoring.
			return name == model.Name && category == model.category && PriceLookup.SlugFromImage(url) == PriceLookup.SlugFromImage(model.Url);
		}

		public GridRecognizer.UniqueModel FindBestMatch(Func<double, double, float[]> feature, List<GridRecognizer.UniqueModel> rivals, byte[] capture, float[] prepared, int captureW, int cellX, int cellY, int width, int height, out double score, out double rival)
		{
			// Both outputs stay 0 whenever null is returned.
			score = 0; rival = 0;
			var variants = models.Where(model => model.Width == width && model.Height == height).ToList();
			if (variants.Count == 0) return null;
			var center = feature(0, 0);
			// Keeps at most the six best same-size models on the unshifted feature, and only those
			// scoring above .7.
			var ranked = variants.Select(model => new ModelScore<global::App.Vision.ModelMatcher.NativeModel, double>(model, CorrelationMath.MaskedCorrelation(model.channel == "green" ? Enumerable.Range(0, 768).Select(index => center[(index / 3) * 3 + 1]).ToArray() : center, model.channel == "green" ? model.Green : model.Pixels, model.Visible, 96))).OrderByDescending(item => item.Score).Take(6).Where(item => item.Score > .7).Select(item => item.Model).ToList();
			if (ranked.Count == 0) return null;
			List<List<Point>> paths = null;
			// Nine offsets per axis give 81 shifts, tried nearest-first. Because the method
			// returns on the first success, smaller shifts win.
			foreach (double dy in new double[] { 0, -.5, .5, -1, 1, -1.5, 1.5, -2, 2 })
				foreach (double dx in new double[] { 0, -.5, .5, -1, 1, -1.5, 1.5, -2, 2 }) {
					var variant = dx == 0 && dy == 0 ? center : feature(dx, dy);
					foreach (var model in ranked) {
						bool green = model.channel == "green";
						var left = green ? Enumerable.Range(0, 768).Select(index => variant[(index / 3) * 3 + 1]).ToArray() : variant;
						var right = green ? model.Green : model.Pixels;
						var masks = new List<bool[]> { model.Visible };
						if (model.category == "UniqueWeapons" || model.category == "UniqueArmours") {
							// Socket patterns are computed at most once per call, only when a
							// weapon or armour candidate is reached, and are reused for later
							// shifts and models.
							if (paths == null) paths = GridRecognizer.BuildSocketPatterns(capture, prepared, captureW, cellX, cellY, width, height).Where(path => path.Count > 0).ToList();
							foreach (var path in paths) masks.Add(ImageMasks.ApplyPointMask(model.Visible, path, width, height, cellX, cellY));
						}
						foreach (var mask in masks) {
							// Masks with fewer than 32 visible entries are skipped.
							if (mask.Count(value => value) < 32) continue;
							double localScore = CorrelationMath.MaskedCorrelation(left, right, mask, 96);
							if (localScore < (green ? .985 : .975)) continue;
							double localRival = 0;
							foreach (var item in variants) if (!SameItem(item.Name, item.category, item.Url, model)) localRival = Math.Max(localRival, CorrelationMath.MaskedCorrelation(left, green ? item.Green : item.Pixels, mask, 96));
							foreach (var item in rivals) {
								if (item.Width != width || item.Height != height || SameItem(item.name, item.category, item.url, model)) continue;
								byte[] pixels = green ? Enumerable.Range(0, 768).Select(index => item.Pixels[(index / 3) * 3 + 1]).ToArray() : item.Pixels;
								localRival = Math.Max(localRival, CorrelationMath.MaskedCorrelation(left, pixels, mask, 96));
							}
							// Requires a clear lead over the best rival. For example, a green
							// score of .99 against a rival of .80 gives .19 and is rejected, while
							// a rival of .78 gives .21 and is accepted.
							if (localScore - localRival < (green ? .2 : .14)) continue;
							score = localScore; rival = localRival;
							// The returned model carries the stored model's pixels, not the
							// captured ones.
							return new GridRecognizer.UniqueModel { name = model.Name, category = model.category, url = model.Url, Width = width, Height = height, Pixels = model.Pixels };
						}
					}
				}
			return null;
		}
	}
}
