/*
 * Pixelates the interest area of the image in place by splitting it into a grid of cells and
 * replacing each pixel with its cell's channel averages. The two number settings, scaled by the
 * resolution rate of the layer kept by Initialize, give the number of cells across and down. A
 * first pass sums the four channels and counts pixels per cell, the sums are turned into byte
 * averages, and a second pass with the same cell mapping writes them back.
 */
using System;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Plugin;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using NiVE2.Drawing;
using NiVE2.Utils;
using NiVE2.Utils.Cache;
using NiVE2.Utils.Threading;

namespace NiVE2.PresetPlugin.Effect
{
	public class Mosaic : EffectBase
	{
		#region プロパティ
		public override string PluginName
		{
			get { return "モザイク"; }
		}
		public override string Author
		{
			get { return "preset_author"; }
		}
		public override string InfoLink
		{
			get { return ""; }
		}
		public override string Description
		{
			get { return "イメージにモザイクを適用します。"; }
		}
		public override string Category
		{
			get { return "スタイライズ"; }
		}
		public override bool IsAudioEffect
		{
			get { return false; }
		}
		public override bool IsVideoEffect
		{
			get { return true; }
		}
		#endregion
		#region メソッド
		/// <summary>
		/// Layer from Initialize; ProcessingImage reads its ResolutionRate, so Initialize must come
		/// first.
		/// </summary>
		private ILayer l;
		public override void Initialize(ILayer layer)
		{
			l = layer;
		}
		public override object SaveInnerData()
		{
			return null;
		}
		public override void LoadInnerData(object data)
		{
		}
		public override PropertyBase[] GetDefaultProperty()
		{
			return new PropertyBase[]{
				new NumberProperty("水平ブロック", 10, int.MaxValue, 1),
				new NumberProperty("垂直ブロック", 10, int.MaxValue, 1)
			};
		}
		public override PropertyEditControlBase[] GetControl()
		{
			return new PropertyEditControlBase[]{
				new NumberPropertyEditControl("水平ブロック", 1, NumberPropertyEditControlType.Double),
				new NumberPropertyEditControl("垂直ブロック", 1, NumberPropertyEditControlType.Double)
			};
		}

		public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
		{
			return roi;
		}

		public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
		{
			// width and height are cell counts, not pixel sizes, capped at the interest size. When
			// both caps are hit, every cell is one pixel and the image is returned untouched.
			int width = Util.Min(Util.Ceiling(((NumberProperty)property["水平ブロック"]).Int32Value * l.ResolutionRate), roi.InterestWidth);
			int height = Util.Min(Util.Ceiling(((NumberProperty)property["垂直ブロック"]).Int32Value * l.ResolutionRate), roi.InterestHeight);

			if (width >= roi.InterestWidth && height >= roi.InterestHeight)
			{
				return image;
			}

			// Five ints per cell (four channel sums plus one count) at 4 bytes each; a 10×10 grid
			// asks for 2000 bytes.
			CacheManager.Manager.DemandTemporalMemory((long)(width * height * 5 * 4));
			int[] temp = new int[width * height * 4];
			int[] tempCount = new int[temp.Length >> 2];
			CacheManager.Manager.AddWeakCache(temp, temp.Length * 4);
			CacheManager.Manager.AddWeakCache(tempCount, tempCount.Length * 4);

			// blockWidth is pixels per cell, and its reciprocal is added to px for each pixel so
			// (int)px is the cell column. With a 100-pixel interest and 10 cells, px grows by
			// about 0.1 per pixel, so pixels 0–9 fall roughly into cell 0, 10–19 into cell 1, and
			// so on.
			float blockWidth = roi.InterestWidth / (float)width;
			float blockHeight = roi.InterestHeight / (float)height;

			int left = roi.Interest.Left, right = roi.Interest.Right, bottom = roi.Interest.Bottom;

			int imageWidth = image.Width;
			float oneDevideBlockWidth = 1 / blockWidth;
			float oneDevideBlockHeight = 1 / blockHeight;

			float py = 0;
			byte[] b = image.GetData();
			for (int y = roi.Interest.Top; y < bottom; ++y)
			{
				// Start of this row's cell row in temp: cell row index times width cells times 4
				// channels.
				int yy = (int)py * width << 2;
				float px = 0;
				for (int x = left, i = y * imageWidth + left << 2; x < right; ++x, i += 4, px += oneDevideBlockWidth)
				{
					int j = yy + ((int)px << 2);

					temp[j] += b[i];
					temp[j + 1] += b[i + 1];
					temp[j + 2] += b[i + 2];
					temp[j + 3] += b[i + 3];

					tempCount[j >> 2]++;
				}
				py += oneDevideBlockHeight;
			}

			CacheManager.Manager.DemandTemporalMemory(temp.Length * 4);
			byte[] temp2 = new byte[temp.Length];
			CacheManager.Manager.AddWeakCache(temp2, temp2.Length);
			for (int k = 0, z = 0; k < temp2.Length; k += 4, ++z)
			{
				int count = tempCount[z];
				// Integer division truncates, so a cell whose two pixels have 255 and 254 in a
				// channel averages to 254.
				temp2[k] = (byte)(temp[k] / count);
				temp2[k + 1] = (byte)(temp[k + 1] / count);
				temp2[k + 2] = (byte)(temp[k + 2] / count);
				temp2[k + 3] = (byte)(temp[k + 3] / count);
			}

			py = 0;
			// Repeats the exact px/py stepping of the first pass so each pixel reads back the
			// average of the cell it was summed into, overwriting the input bytes.
			for (int y = roi.Interest.Top; y < bottom; ++y)
			{
				int yy = (int)py * width << 2;
				float px = 0;
				for (int x = left, i = y * imageWidth + left << 2; x < right; ++x, i += 4, px += oneDevideBlockWidth)
				{
					int j = yy + ((int)px << 2);

					b[i] = temp2[j];
					b[i + 1] = temp2[j + 1];
					b[i + 2] = temp2[j + 2];
					b[i + 3] = temp2[j + 3];
				}
				py += oneDevideBlockHeight;
			}

			return image;
		}
		public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
		{
			throw new NotSupportedException();
		}
		public override void Dispose()
		{
		}
		#endregion
	}
}
