/*
 * Brightness, contrast and gamma adjustments applied in place to the first three bytes of each
 * 4-byte pixel inside a rectangle of an NBitmap's raw data. Contrast and gamma first fill a
 * 256-entry lookup table, and each pixel byte is then replaced by its table entry. Rows are split
 * across threads by Parallel.For when multithreading is available, or walked in a plain loop
 * otherwise.
 */
using System;
using System.Drawing;
using NiVE2.Drawing;
using NiVE2.Utils.Threading;

namespace NiVE2.PresetPlugin.Utils
{
	internal static class ImageColorCorrection
	{
		/// <summary>
		/// Chooses one of three paths by which arguments are nonzero; when both luminance and
		/// contrast are zero no branch runs and the image is left unchanged.
		/// </summary>
		public static void LuminanceAndContrast(NBitmap image, int luminance, double contrast, Rectangle roi)
		{
			int x  = roi.Left;
			int y1 = roi.Top;
			// Rectangle.Right and Bottom lie one past the last column and row, so the loops stop
			// before them.
			int x1 = roi.Right;
			int y2 = roi.Bottom;

			// Bytes per row at four bytes per pixel; pixel (w, h) starts at h * line + w * 4.
			int line = image.Width << 2;

			byte[] data = image.GetData();
			// Luminance only: adds the offset to each colour byte, leaving the fourth byte of the
			// pixel as is.
			if (luminance != 0 && contrast == 0)
			{
				if (Parallel.CanMultiThreading)
				{
					// Each row writes only its own bytes, so rows can be processed concurrently
					// without locking.
					Parallel.For
					(
						fromInclusive: y1,
						toExclusive: y2,
						body: h => {
							for (int w = x, i = (h * line) + (x << 2); w < x1; w++, i += 4) {
								data[i    ] = Util.RoundToEvenByte(data[i    ] + luminance);
								data[i + 1] = Util.RoundToEvenByte(data[i + 1] + luminance);
								data[i + 2] = Util.RoundToEvenByte(data[i + 2] + luminance);
							}
						}
					);
				}
				else
				{
					for (int h = y1; h < y2; h++) {
						for (int w = x, i = (h * line) + (x << 2); w < x1; w++, i += 4) {
							data[i    ] = Util.RoundToEvenByte(data[i    ] + luminance);
							data[i + 1] = Util.RoundToEvenByte(data[i + 1] + luminance);
							data[i + 2] = Util.RoundToEvenByte(data[i + 2] + luminance);
						}
					}
				}
				return;
			}
			if (contrast != 0 && luminance == 0)
			{
				{
					// The table is filled before the row loops and only read by them, so threads
					// can share it.
					byte[] table = new byte[256];
					if (luminance > 0)
					{
						for (int i = 0; i < table.Length; i++)
						{
							if (contrast > i)
							{
								table[i] = 0;
							}
							else if ((255 - contrast) < i)
							{
								table[i] = 255;
							}
							else
							{
								// Inputs below contrast become 0 and inputs above 255 - contrast
								// become 255; the rest are multiplied by 255 / (255 - 2c), e.g. c
								// = 50 gives about 1.645, so 100 maps to about 164.5 before
								// rounding.
								table[i] = Util.RoundToEvenByte((255 / (255 - (contrast * 2))) * i);
							}
						}
					}
					else
					{
						// Negated so the formula below works with the magnitude of a negative
						// contrast.
						contrast = -contrast;
						for (int i = 0; i < table.Length; i++)
						{
							// Squeezes 0..255 into contrast..255 - contrast, e.g. contrast -50
							// maps 0 to 50 and 255 to 205.
							table[i] = Util.RoundToEvenByte((((255 - (contrast * 2)) / 255) * i) + contrast);
						}
					}
					if (Parallel.CanMultiThreading)
					{
						Parallel.For
						(
							fromInclusive: y1,
							toExclusive: y2,
							body: h => {
								for (int w = x, i = (h * line) + (x << 2); w < x1; w++, i += 4) {
									data[i    ] = table[data[i    ]];
									data[i + 1] = table[data[i + 1]];
									data[i + 2] = table[data[i + 2]];
								}
							}
						);
					}
					else
					{
						for (int h = y1; h < y2; h++) {
							for (int w = x, i = (h * line) + (x << 2); w < x1; w++, i += 4) {
								data[i    ] = table[data[i    ]];
								data[i + 1] = table[data[i + 1]];
								data[i + 2] = table[data[i + 2]];
							}
						}
					}
				}

				return;
			}
			// Both set: luminance is added and rounded to a byte first, and that byte indexes the
			// contrast table.
			if (contrast != 0 && luminance != 0)
			{
				{
					byte[] table = new byte[256];
					if (contrast > 0)
					{
						for (int i = 0; i < table.Length; i++)
						{
							if (contrast > i)
							{
								table[i] = 0;
							}
							else if ((255 - contrast) < i)
							{
								table[i] = 255;
							}
							else
							{
								table[i] = Util.RoundToEvenByte((255 / (255 - (contrast * 2))) * i);
							}
						}
					}
					else
					{
						contrast = -contrast;
						for (int i = 0; i < table.Length; i++)
						{
							table[i] = Util.RoundToEvenByte((((255 - (contrast * 2)) / 255) * i) + contrast);
						}
					}
					if (Parallel.CanMultiThreading)
					{
						Parallel.For
						(
							fromInclusive: y1,
							toExclusive: y2,
							body: h => {
								for (int w = x, i = (h * line) + (x << 2); w < x1; w++, i += 4) {
									data[i    ] = table[Util.RoundToEvenByte(data[i    ] + luminance)];
									data[i + 1] = table[Util.RoundToEvenByte(data[i + 1] + luminance)];
									data[i + 2] = table[Util.RoundToEvenByte(data[i + 2] + luminance)];
								}
							}
						);
					}
					else
					{
						for (int h = y1; h < y2; h++) {
							for (int w = x, i = (h * line) + (x << 2); w < x1; w++, i += 4) {
								data[i    ] = table[Util.RoundToEvenByte(data[i    ] + luminance)];
								data[i + 1] = table[Util.RoundToEvenByte(data[i + 1] + luminance)];
								data[i + 2] = table[Util.RoundToEvenByte(data[i + 2] + luminance)];
							}
						}
					}
				}

				return;
			}
		}

		/// <summary>
		/// Applies gamma through a lookup table, using 1 / gamma as the exponent.
		/// </summary>
		public static void Gamma(NBitmap image, double gamma, Rectangle roi)
		{
			int x  = roi.Left;
			int y1 = roi.Top;
			int x1 = roi.Right;
			int y2 = roi.Bottom;

			int stride = image.Width;

			byte[] data = image.GetData();
			byte[] table = new byte[256];

			gamma = 1.0 / gamma;
			for (int i = 0; i < table.Length; i++)
			{
				// For gamma 2, entry 64 is (64/255)^0.5 * 255, about 127.75, before rounding.
				table[i] = Util.RoundToEvenByte((Math.Pow(i * (1.0 / 255), gamma) * 255));
			}

			if (Parallel.CanMultiThreading)
			{
				Parallel.For
				(
					fromInclusive: y1,
					toExclusive: y2,
					body: h => {
						// Same byte offset as in LuminanceAndContrast, with the row width given in
						// pixels and shifted to bytes afterwards.
						for (int w = x, i = (h * stride + x) << 2; w < x1; w++, i += 4) {
							data[i    ] = table[data[i    ]];
							data[i + 1] = table[data[i + 1]];
							data[i + 2] = table[data[i + 2]];
						}
					}
				);
			}
			else
			{
				for (int h = y1; h < y2; h++) {
					for (int w = x, i = (h * stride + x) << 2; w < x1; w++, i += 4) {
						data[i    ] = table[data[i    ]];
						data[i + 1] = table[data[i + 1]];
						data[i + 2] = table[data[i + 2]];
					}
				}
			}
		}
	}
}
