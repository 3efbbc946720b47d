/*
 * Holds one supplemental icon record read from a JSON list. LoadModels decodes each record's
 * base64 pixels and turns its '0'/'1' mask string into a bool array, and it throws on the first
 * record that fails validation. A missing file gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Widgets
{
	internal sealed class IconModel
	{
		public string Name { get; set; }
		public string category { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
		public string PixelsBase64 { get; set; }
		public string VisibilityMask { get; set; }
		public bool conservative { get; set; }
		public string image { get; set; }
		/// <summary>
		/// Pixels and Visible are filled by LoadModels after deserialization, not read from the
		/// JSON.
		/// </summary>
		public byte[] Pixels;
		public bool[] Visible;

		public static List<IconModel> LoadModels(string path)
		{
			if (!File.Exists(path)) return new List<IconModel>();
			var models = new JavaScriptSerializer().Deserialize<List<IconModel>>(File.ReadAllText(path));
			foreach (IconModel model in models) {
				model.Pixels = Convert.FromBase64String(model.PixelsBase64);
				// 768 bytes and 256 mask characters means one mask flag per three bytes (256 × 3 =
				// 768). A single bad record aborts the whole load.
				if (model.Pixels.Length != 768 || model.Width < 1 || model.Height < 1 || model.VisibilityMask == null || model.VisibilityMask.Length != 256 || model.VisibilityMask.Any(value => value != '0' && value != '1') || string.IsNullOrEmpty(model.Name) || string.IsNullOrEmpty(model.category)) throw new InvalidOperationException("Invalid supplemental icon model");
				model.Visible = (from value in model.VisibilityMask select value == '1').ToArray();
			}
			return models;
		}
	}
}
