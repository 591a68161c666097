/*
 * Recolors a video layer by turning each pixel into a phase on a 0–360 circle and interpolating
 * between the colors of remap points placed at given phases. ProcessingImage gathers the points
 * from the 出力 property, drops duplicate phases, brings the initial phase into range and calls
 * Remap. Remap picks a per-pixel phase function from the 入力 selection, sorts the points and
 * rewrites the BGRA bytes inside the region of interest. When the circle display is on, a
 * grayscale ring whose gray level encodes angle is drawn with one cursor per point. That ring goes
 * through the same Remap so it shows the resulting gradient, and is then drawn onto the image's
 * top-left corner.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using NiVE2.Drawing;
using NiVE2.Drawing.Drawing2D;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Utils;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Utils;
using NiVE2.Utils.Cache;
using NiVE2.Utils.Threading;

using Rectangle = System.Drawing.Rectangle;
using Color = System.Drawing.Color;
using PointF = System.Drawing.PointF;

namespace NiVE2.PresetPlugin.Effect
{
	public class ColorRemap : EffectBase
	{
		/// <summary>
		/// Builds the 10×10 cursor as an alpha mask only: column i and its mirror Width-i-1 are
		/// opaque in rows 0 to a-1, where a = 2(i+1). For i = 0 that is rows 0 and 1; the middle
		/// columns (i = 4, a = 10) are opaque in all ten rows, giving a wedge whose tip is at the
		/// bottom centre. ProcessingImage overwrites the RGB bytes of each copy before drawing it.
		/// </summary>
		static ColorRemap()
		{
			CursorImage = new NBitmap(10,10);
			byte[] cursorImageData = CursorImage.GetData();
			for (int i = 0; i < CursorImage.Width >> 1; i++)
			{
				float a = (i + 1) * 2;
				for (int j = 0, positionTop = i * 4 + 3, positionBottom = (CursorImage.Width - i - 1) * 4 + 3; j < CursorImage.Height; j++, positionTop += CursorImage.Width * 4, positionBottom += CursorImage.Width * 4)
				{
					// Because a and j are whole numbers the clamp yields only 0 or 1, so each
					// alpha is 0 or 255.
					byte d = (Util.Min(Util.Max(a - j, 0), 1) * 255).RoundToEvenByte();
					cursorImageData[positionTop] = d;
					cursorImageData[positionBottom] = d;
				}
			}
		}
		private readonly int CircleSize = 200;
		private readonly int HalfCircleSize = 100;
		/// <summary>
		/// Works out to exactly 1.0, so the ring test below compares plain pixel distances.
		/// </summary>
		private readonly double Length = 200 / Math.Sqrt(200 * 200);
		/// <summary>
		/// Scale from radians to a byte: an angle of 2π becomes 255.
		/// </summary>
		private readonly double Radian = 255 / (Math.PI * 2);
		/// <summary>
		/// Transparent margin around the 200-pixel ring, making the circle bitmap 230 pixels
		/// square; the cursors sit in this margin just outside the ring.
		/// </summary>
		private readonly int GapSize = 15;
		/// <summary>
		/// Shared by every instance and only read here, through Copy, when cursors are drawn.
		/// </summary>
		private static NBitmap CursorImage;

		public override string PluginName
		{
			get { return "カラーリマップ"; }
		}

		public override string Author
		{
			get { return "hanako"; }
		}

		public override string InfoLink
		{
			get { return ""; }
		}

		public override string Description
		{
			get { return "イメージの指定された値を元に新しい色を設定します。"; }
		}

		public override string Category
		{
			get { return "色調補正"; }
		}

		public override bool IsAudioEffect
		{
			get { return false; }
		}

		public override bool IsVideoEffect
		{
			get { return true; }
		}

		public override void Initialize(ILayer layer)
		{
		}

		/// <summary>
		/// The effect keeps no per-layer state, so nothing is saved or restored.
		/// </summary>
		public override object SaveInnerData()
		{
			return null;
		}

		public override void LoadInnerData(object data)
		{
		}

		/// <summary>
		/// The order of the 入力 options is the sourceType index that Remap switches on, 0 for
		/// luminance through 8 for zero. These names are the keys ProcessingImage looks up and must
		/// match those in GetControl.
		/// </summary>
		public override PropertyBase[] GetDefaultProperty()
		{
			return new PropertyBase[]{
				new SelectableProperty("入力" , 0 , new string[]{"ルミナンス" , "赤" , "緑" , "青" , "アルファ" , "色相" , "彩度" , "明度" , "ゼロ"} ),
				new RadianProperty("初期位相" , 0 , 0),
				new ColorRemapAddableProperty("出力"),
				new BooleanProperty("アルファを変更" , true),
				new BooleanProperty("空ピクセルを変更" , false),
				new BooleanProperty("カラーサークルの表示" , false)
			};
		}

		public override PropertyEditControlBase[] GetControl()
		{
			return new PropertyEditControlBase[]{
				new SelectablePropertyEditControl("入力"),
				new RadianPropertyEditControl("初期位相"),
				new AddablePropertyEditControl("出力" , typeof(ColorRemapAddableProperty)),
				new BooleanPropertyEditControl("アルファを変更"),
				new BooleanPropertyEditControl("空ピクセルを変更"),
				new BooleanPropertyEditControl("カラーサークルの表示")
			};
		}

		/// <summary>
		/// Returns the region unchanged, since Remap reads and writes each pixel only at its own
		/// position.
		/// </summary>
		public override NiVE2.Drawing.Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
		{
			return roi;
		}

		/// <summary>
		/// Maps the pixel whose B byte is at pos to a phase in degrees, shifted by the initial
		/// phase.
		/// </summary>
		private delegate double GetPhaseDelegate(byte[] data, double phase, int pos);

		public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
		{
			ColorRemapAddableProperty propertySet = (ColorRemapAddableProperty)property["出力"];
			// With no output entries the image is returned as it came in.
			if (propertySet.Properties.Length > 0)
			{
				ColorRemapElement[] remap;
				List<ColorRemapElement> points = new List<ColorRemapElement>();
				// Each output entry carries its own point list; all of them are flattened into one
				// set of remap elements.
				foreach (ColorRemapPropertySet p in propertySet.Properties)
					foreach (PointPropertySet point in p.ColorMap.Properties)
						points.Add(new ColorRemapElement(point.Position));
				remap = points.ToArray();
				List<ColorRemapElement> listremap = new List<ColorRemapElement>();
				bool changeAlpha = ((BooleanProperty)property["アルファを変更"]).Boolean;
				bool changeNullPixel = ((BooleanProperty)property["空ピクセルを変更"]).Boolean;
				// Keeps only the first element for each phase, so a later point at the same phase
				// loses its color and every phase in the list is distinct.
				for (int i = 0; i < remap.Length; i++)
				{
					if (listremap.FindIndex(e => e.Phase == remap[i].Phase) == -1)
					{
						listremap.Add(remap[i]);
					}
				}
				remap = listremap.ToArray();
				double phase = ((RadianProperty)property["初期位相"]).Angle;
				// Brings a negative angle into range, e.g. -30 becomes 330; the phase functions
				// add it and take the result modulo 360.
				if (phase < 0) phase = 360 + phase;
				Remap(image, ((SelectableProperty)property["入力"]).Selected, phase, remap, roi.Interest, changeAlpha, changeNullPixel);
				if (((BooleanProperty)property["カラーサークルの表示"]).Boolean)
				{
					// Reserves room for the 230×230 BGRA circle, 211,600 bytes, before allocating
					// it.
					CacheManager.Manager.DemandTemporalMemory((CircleSize + GapSize + GapSize) * (CircleSize + GapSize + GapSize) * 4);
					NBitmap circle = new NBitmap(CircleSize + GapSize + GapSize, CircleSize + GapSize + GapSize);
					CacheManager.Manager.AddWeakCache(circle, circle.DataSize);
					byte[] data = circle.GetData();
					if (Parallel.CanMultiThreading)
					{
						// Each row h writes only its own bytes, so rows can run in parallel; the
						// serial branch below fills the same ring.
						Parallel.For(0, CircleSize, h =>
						{
							// g is the vertical offset from the ring centre and f the horizontal
							// one, positive towards the left.
							double g = h - HalfCircleSize;
							for (int i = 0, positon = ((h + GapSize) * circle.Width + GapSize) * 4; i < CircleSize; i++, positon += 4)
							{
								double f = HalfCircleSize - i;
								double d = Length * Math.Sqrt(g * g + f * f);
								// Keeps the annulus between radius 50 and 100; the centre and
								// corners stay transparent, so the later Remap skips them.
								if (d > HalfCircleSize * 0.5 && d < HalfCircleSize)
								{
									// Encodes angle as gray: the top of the ring is the 0/255 seam
									// and the value grows clockwise, about 63 at the right, 127 at
									// the bottom and 191 at the left. The luminance weights sum to
									// about 1, so the luminance phase turns a gray back into about
									// gray/255·360 degrees.
									byte c = (byte)Math.Max(Math.Min((Math.Atan2(f, g) + Math.PI) * Radian, 255), 0);
									data[positon] = c;
									data[positon + 1] = c;
									data[positon + 2] = c;
									data[positon + 3] = 255;
								}
							}
						});
					}
					else
					{
						for (int h = 0; h < CircleSize; h++)
						{
							double g = h - HalfCircleSize;
							for (int i = 0, positon = ((h + GapSize) * circle.Width + GapSize) * 4; i < CircleSize; i++, positon += 4)
							{
								double f = HalfCircleSize - i;
								double d = Length * Math.Sqrt(g * g + f * f);
								if (d > HalfCircleSize * 0.5 && d < HalfCircleSize)
								{
									byte c = (byte)Math.Max(Math.Min((Math.Atan2(f, g) + Math.PI) * Radian, 255), 0);
									data[positon] = c;
									data[positon + 1] = c;
									data[positon + 2] = c;
									data[positon + 3] = 255;
								}
							}
						}
					}
					// Interpolation smooths the edges of the rotated cursors.
					BlendableGraphics graphics = new BlendableGraphics(circle);
					graphics.Interpolation = true;
					Matrix3D r = new Matrix3D();
					// Holds cache memory for the cursor copies while they are drawn and releases
					// it after the loop.
					LockTemporalCache cursorCache = new LockTemporalCache(CursorImage.DataSize);
					cursorCache.Lock();
					// Cursors are drawn in ascending phase order, because the first Remap call
					// sorted remap in place.
					for (int i = 0; i < remap.Length; i++)
					{
						NBitmap nd = CursorImage.Copy();
						byte[] cursorData = nd.GetData();
						// Gray level for the element's phase, e.g. 90° gives 63.75, rounded to 64,
						// so after the luminance remap the cursor shows that element's color.
						byte y = (255.0 / 360 * remap[i].Phase).RoundToEvenByte();
						for (int j = 0; j < cursorData.Length; j += 4)
						{
							cursorData[j] = y;
							cursorData[j + 1] = y;
							cursorData[j + 2] = y;
						}
						// The cursor's bottom centre goes to the origin, the cursor turns by the
						// phase about the point 100 below it, and the shift moves that point to
						// the circle centre at (115, 115). At phase 0 the tip touches the top of
						// the ring at (115, 15).
						r.LoadIdentity();
						r.Translate(nd.Width * -0.5f, -nd.Height);
						r.RotateAt(0, HalfCircleSize, (float)remap[i].Phase);
						r.Translate(HalfCircleSize + GapSize, GapSize);
						graphics.Transform = r;
						graphics.DrawImage(nd, new PointF());
						nd.Dispose();
					}
					cursorCache.Unlock();
					// Runs the ring and cursors through the luminance mapping with phase 0, alpha
					// changes on and empty pixels excluded, so only they take the remap colors.
					Remap(circle, 0, 0, remap, new Rectangle(0, 0, circle.Width, circle.Height), true, false);
					graphics = new BlendableGraphics(image);
					// Draws the circle unscaled at the image's top-left corner, clipped to its
					// 230×230 size.
					graphics.Clip = new Rectangle(0, 0, circle.Width, circle.Height);
					graphics.Interpolation = false;
					graphics.DrawImage(circle, new PointF());
					circle.Dispose();
				}
			}

			return image;
		}

		/// <summary>
		/// Rewrites each pixel in the interest rectangle of a BGRA buffer whose rows are width·4
		/// bytes. With two or more elements it interpolates by phase; with one it applies that
		/// element's color directly. changeAlpha decides whether the alpha byte takes the mapped
		/// alpha, and changeNullPixel whether pixels with alpha 0 are processed at all.
		/// </summary>
		private void Remap(NBitmap image, int sourceType, double phase, ColorRemapElement[] remap, Rectangle interest, bool changeAlpha, bool changeNullPixel)
		{
			int left = interest.Left;
			int top = interest.Top;
			int right = interest.Right;
			int bottom = interest.Bottom;
			int imageWidth = image.Width;
			byte[] data = image.GetData();
			if (remap.Length > 1)
			{
				GetPhaseDelegate GetPhase = null;
				// The cases follow the order of the 入力 options in GetDefaultProperty.
				switch (sourceType)
				{
					case 0:
						GetPhase = LuminousPhase;
						break;
					case 1:
						GetPhase = RedPhase;
						break;
					case 2:
						GetPhase = GreenPhase;
						break;
					case 3:
						GetPhase = BluePhase;
						break;
					case 4:
						GetPhase = AlphaPhase;
						break;
					case 5:
						GetPhase = HuePhase;
						break;
					case 6:
						GetPhase = SaturationPhase;
						break;
					case 7:
						GetPhase = BrightnessPhase;
						break;
					case 8:
						GetPhase = ZeroPhase;
						break;
				}
				// Sorts the caller's array in place; FindElement and the wrap-around below rely on
				// ascending phases.
				Array.Sort(remap, (a, b) => a.Phase.CompareTo(b.Phase));
				// Both flags: every pixel is rewritten, alpha included.
				if (changeAlpha && changeNullPixel)
				{
					if (Parallel.CanMultiThreading)
					{
						Parallel.For(top, bottom, h =>
						{
							Color color = new Color();
							for (int w = left, p = (h * imageWidth + left) * 4; w < right; w++, p += 4)
							{
								double hue = GetPhase(data, phase, p);
								int index = FindElement(remap, hue);
								// FindElement gives -1 when the phase lies below every element, so
								// the span wraps from the last element to the first plus 360 and
								// the phase is lifted by 360. E.g. elements at 30 and 240 with
								// phase 10 interpolate from 240 to 390 at 370.
								if (index == -1)
								{
									if (hue < remap[0].Phase)
									{
										index = remap.Length - 1;
										hue += 360;
									}
									else
									{
										index = remap.Length - 2;
									}
								}
								// Past the last element the span also closes over to the first
								// element plus 360: elements at 0 and 240 with phase 300 give the
								// midpoint of their two colors.
								if (index == remap.Length - 1)
								{
									color = ValueInterpolationMethod.Linear(remap[index].Phase, remap[index].Color, remap[0].Phase + 360, remap[0].Color, hue);
								}
								else
								{
									color = ValueInterpolationMethod.Linear(remap[index].Phase, remap[index].Color, remap[index + 1].Phase, remap[index + 1].Color, hue);
								}
								// Stored back in B, G, R, A byte order.
								data[p] = color.B;
								data[p + 1] = color.G;
								data[p + 2] = color.R;
								data[p + 3] = color.A;
							}
						});
					}
					else
					{
						// Same per-pixel work as the parallel branch, one row after another.
						Color color = new Color();
						for (int h = top; h < bottom; h++)
						{
							for (int w = left, p = (h * imageWidth + left) * 4; w < right; w++, p += 4)
							{
								double hue = GetPhase(data, phase, p);
								int index = FindElement(remap, hue);
								if (index == -1)
								{
									if (hue < remap[0].Phase)
									{
										index = remap.Length - 1;
										hue += 360;
									}
									else
									{
										index = remap.Length - 2;
									}
								}
								if (index == remap.Length - 1)
								{
									color = ValueInterpolationMethod.Linear(remap[index].Phase, remap[index].Color, remap[0].Phase + 360, remap[0].Color, hue);
								}
								else
								{
									color = ValueInterpolationMethod.Linear(remap[index].Phase, remap[index].Color, remap[index + 1].Phase, remap[index + 1].Color, hue);
								}
								data[p] = color.B;
								data[p + 1] = color.G;
								data[p + 2] = color.R;
								data[p + 3] = color.A;
							}
						}
					}
				}
				else if (changeAlpha)
				{
					if (Parallel.CanMultiThreading)
					{
						Parallel.For(top, bottom, h =>
						{
							Color color = new Color();
							for (int w = left, p = (h * imageWidth + left) * 4; w < right; w++, p += 4)
							{
								if (data[p + 3] > 0)
								{
									double hue = GetPhase(data, phase, p);
									int index = FindElement(remap, hue);
									if (index == -1)
									{
										if (hue < remap[0].Phase)
										{
											index = remap.Length - 1;
											hue += 360;
										}
										else
										{
											index = remap.Length - 2;
										}
									}
									if (index == remap.Length - 1)
									{
										color = ValueInterpolationMethod.Linear(remap[index].Phase, remap[index].Color, remap[0].Phase + 360, remap[0].Color, hue);
									}
									else
									{
										color = ValueInterpolationMethod.Linear(remap[index].Phase, remap[index].Color, remap[index + 1].Phase, remap[index + 1].Color, hue);
									}
									data[p] = color.B;
									data[p + 1] = color.G;
									data[p + 2] = color.R;
									data[p + 3] = color.A;
								}
							}
						});
					}
					else
					{
						Color color = new Color();
						for (int h = top; h < bottom; h++)
						{
							for (int w = left, p = (h * imageWidth + left) * 4; w < right; w++, p += 4)
							{
								if (data[p + 3] > 0)
								{
									double hue = GetPhase(data, phase, p);
									int index = FindElement(remap, hue);
									if (index == -1)
									{
										if (hue < remap[0].Phase)
										{
											index = remap.Length - 1;
											hue += 360;
										}
										else
										{
											index = remap.Length - 2;
										}
									}
									if (index == remap.Length - 1)
									{
										color = ValueInterpolationMethod.Linear(remap[index].Phase, remap[index].Color, remap[0].Phase + 360, remap[0].Color, hue);
									}
									else
									{
										color = ValueInterpolationMethod.Linear(remap[index].Phase, remap[index].Color, remap[index + 1].Phase, remap[index + 1].Color, hue);
									}
									data[p] = color.B;
									data[p + 1] = color.G;
									data[p + 2] = color.R;
									data[p + 3] = color.A;
								}
							}
						}
					}
				}
				else if (changeNullPixel)
				{
					if (Parallel.CanMultiThreading)
					{
						Parallel.For(top, bottom, h =>
						{
							Color color = new Color();
							for (int w = left, p = (h * imageWidth + left) * 4; w < right; w++, p += 4)
							{
								double hue = GetPhase(data, phase, p);
								int index = FindElement(remap, hue);
								if (index == -1)
								{
									if (hue < remap[0].Phase)
									{
										index = remap.Length - 1;
										hue += 360;
									}
									else
									{
										index = remap.Length - 2;
									}
								}
								if (index == remap.Length - 1)
								{
									color = ValueInterpolationMethod.Linear(remap[index].Phase, Color.FromArgb(data[p + 3], remap[index].Color), remap[0].Phase + 360, Color.FromArgb(data[p + 3], remap[0].Color), hue);
								}
								else
								{
									color = ValueInterpolationMethod.Linear(remap[index].Phase, Color.FromArgb(data[p + 3], remap[index].Color), remap[index + 1].Phase, Color.FromArgb(data[p + 3], remap[index + 1].Color), hue);
								}
								data[p] = color.B;
								data[p + 1] = color.G;
								data[p + 2] = color.R;
								data[p + 3] = color.A;
							}
						});
					}
					else
					{
						Color color = new Color();
						for (int h = top; h < bottom; h++)
						{
							for (int w = left, p = (h * imageWidth + left) * 4; w < right; w++, p += 4)
							{
								double hue = GetPhase(data, phase, p);
								int index = FindElement(remap, hue);
								if (index == -1)
								{
									if (hue < remap[0].Phase)
									{
										index = remap.Length - 1;
										hue += 360;
									}
									else
									{
										index = remap.Length - 2;
									}
								}
								if (index == remap.Length - 1)
								{
									color = ValueInterpolationMethod.Linear(remap[index].Phase, Color.FromArgb(data[p + 3], remap[index].Color), remap[0].Phase + 360, Color.FromArgb(data[p + 3], remap[0].Color), hue);
								}
								else
								{
									color = ValueInterpolationMethod.Linear(remap[index].Phase, Color.FromArgb(data[p + 3], remap[index].Color), remap[index + 1].Phase, Color.FromArgb(data[p + 3], remap[index + 1].Color), hue);
								}
								data[p] = color.B;
								data[p + 1] = color.G;
								data[p + 2] = color.R;
								data[p + 3] = color.A;
							}
						}
					}
				}
				else
				{
					if (Parallel.CanMultiThreading)
					{
						Parallel.For(top, bottom, h =>
						{
							Color color = new Color();
							for (int w = left, p = (h * imageWidth + left) * 4; w < right; w++, p += 4)
							{
								if (data[p + 3] > 0)
								{
									double hue = GetPhase(data, phase, p);
									int index = FindElement(remap, hue);
									if (index == -1)
									{
										if (hue < remap[0].Phase)
										{
											index = remap.Length - 1;
											hue += 360;
										}
										else
										{
											index = remap.Length - 2;
										}
									}
									if (index == remap.Length - 1)
									{
										color = ValueInterpolationMethod.Linear(remap[index].Phase, Color.FromArgb(data[p + 3], remap[index].Color), remap[0].Phase + 360, Color.FromArgb(data[p + 3], remap[0].Color), hue);
									}
									else
									{
										color = ValueInterpolationMethod.Linear(remap[index].Phase, Color.FromArgb(data[p + 3], remap[index].Color), remap[index + 1].Phase, Color.FromArgb(data[p + 3], remap[index + 1].Color), hue);
									}
									data[p] = color.B;
									data[p + 1] = color.G;
									data[p + 2] = color.R;
									data[p + 3] = color.A;
								}
							}
						});
					}
					else
					{
						Color color = new Color();
						for (int h = top; h < bottom; h++)
						{
							for (int w = left, p = (h * imageWidth + left) * 4; w < right; w++, p += 4)
							{
								if (data[p + 3] > 0)
								{
									double hue = GetPhase(data, phase, p);
									int index = FindElement(remap, hue);
									if (index == -1)
									{
										if (hue < remap[0].Phase)
										{
											index = remap.Length - 1;
											hue += 360;
										}
										else
										{
											index = remap.Length - 2;
										}
									}
									if (index == remap.Length - 1)
									{
										color = ValueInterpolationMethod.Linear(remap[index].Phase, Color.FromArgb(data[p + 3], remap[index].Color), remap[0].Phase + 360, Color.FromArgb(data[p + 3], remap[0].Color), hue);
									}
									else
									{
										color = ValueInterpolationMethod.Linear(remap[index].Phase, Color.FromArgb(data[p + 3], remap[index].Color), remap[index + 1].Phase, Color.FromArgb(data[p + 3], remap[index + 1].Color), hue);
									}
									data[p] = color.B;
									data[p + 1] = color.G;
									data[p + 2] = color.R;
									data[p + 3] = color.A;
								}
							}
						}
					}
				}
			}
			else
			{
				// At least one element is needed here; no phase is computed and each selected
				// pixel takes this one color.
				ColorRemapElement e = remap[0];
				if (changeAlpha && changeNullPixel)
				{
					// FillRect writes the whole rectangle with the packed ARGB value, alpha
					// included.
					Util.FillRect(image.GetData(), e.Color.ToArgb(), left, top, right, bottom, imageWidth * 4);
					return;
				}
				byte b = e.Color.B;
				byte g = e.Color.G;
				byte r = e.Color.R;
				byte a = e.Color.A;
				// Only pixels with alpha above 0 change, alpha included.
				if (changeAlpha)
				{
					if (Parallel.CanMultiThreading)
					{
						Parallel.For(top, bottom, h =>
						{
							for (int w = left, p = (h * imageWidth + left) * 4; w < right; w++, p += 4)
							{
								if (data[p + 3] > 0)
								{
									data[p] = b;
									data[p + 1] = g;
									data[p + 2] = r;
									data[p + 3] = a;
								}
							}
						});
					}
					else
					{
						for (int h = top; h < bottom; h++)
						{
							for (int w = left, p = (h * imageWidth + left) * 4; w < right; w++, p += 4)
							{
								if (data[p + 3] > 0)
								{
									data[p] = b;
									data[p + 1] = g;
									data[p + 2] = r;
									data[p + 3] = a;
								}
							}
						}
					}
				}
				else if (changeNullPixel)
				{
					if (Parallel.CanMultiThreading)
					{
						Parallel.For(top, bottom, h =>
						{
							for (int w = left, p = (h * imageWidth + left) * 4; w < right; w++, p += 4)
							{
								data[p] = b;
								data[p + 1] = g;
								data[p + 2] = r;
							}
						});
					}
					else
					{
						for (int h = top; h < bottom; h++)
						{
							for (int w = left, p = (h * imageWidth + left) * 4; w < right; w++, p += 4)
							{
								data[p] = b;
								data[p + 1] = g;
								data[p + 2] = r;
							}
						}
					}
				}
				else
				{
					if (Parallel.CanMultiThreading)
					{
						Parallel.For(top, bottom, h =>
						{
							for (int w = left, p = (h * imageWidth + left) * 4; w < right; w++, p += 4)
							{
								if (data[p + 3] > 0)
								{
									data[p] = b;
									data[p + 1] = g;
									data[p + 2] = r;
								}
							}
						});
					}
					else
					{
						for (int h = top; h < bottom; h++)
						{
							for (int w = left, p = (h * imageWidth + left) * 4; w < right; w++, p += 4)
							{
								if (data[p + 3] > 0)
								{
									data[p] = b;
									data[p + 1] = g;
									data[p + 2] = r;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Weights B, G and R by 0.114478, 0.586611 and 0.298912, scales the 0–255 result to
		/// degrees and adds the initial phase modulo 360. White with phase 90 gives about 450 %
		/// 360, so about 90.
		/// </summary>
		private double LuminousPhase(byte[] data, double phase, int pos)
		{
			return (((data[pos] * 0.114478 + data[pos + 1] * 0.586611 + data[pos + 2] * 0.298912) / 255) * 360 + phase) % 360;
		}

		/// <summary>
		/// Red sits at byte offset 2 in BGRA; 128 with phase 0 gives about 180.7, and 255 maps to
		/// 360, which wraps back to the initial phase.
		/// </summary>
		private double RedPhase(byte[] data, double phase, int pos)
		{
			return ((data[pos + 2] / 255.0) * 360 + phase) % 360;
		}
		private double GreenPhase(byte[] data, double phase, int pos)
		{
			return ((data[pos + 1] / 255.0) * 360 + phase) % 360;
		}
		private double BluePhase(byte[] data, double phase, int pos)
		{
			return ((data[pos] / 255.0) * 360 + phase) % 360;
		}
		private double AlphaPhase(byte[] data, double phase, int pos)
		{
			return ((data[pos + 3] / 255.0) * 360 + phase) % 360;
		}
		/// <summary>
		/// HLS is built from R, G and B; its H is added as it stands, whereas L and S below are
		/// scaled by 360.
		/// </summary>
		private double HuePhase(byte[] data, double phase, int pos)
		{
			HLS hls = new HLS(data[pos + 2], data[pos + 1], data[pos]);
			return (hls.H + phase) % 360;
		}
		private double BrightnessPhase(byte[] data, double phase, int pos)
		{
			HLS hls = new HLS(data[pos + 2], data[pos + 1], data[pos]);
			return (hls.L * 360 + phase) % 360;
		}
		private double SaturationPhase(byte[] data, double phase, int pos)
		{
			HLS hls = new HLS(data[pos + 2], data[pos + 1], data[pos]);
			return (hls.S * 360 + phase) % 360;
		}
		/// <summary>
		/// Every pixel gets the same phase, so the region takes the single color at that phase;
		/// unlike the others this value is not reduced modulo 360.
		/// </summary>
		private double ZeroPhase(byte[] data, double phase, int pos)
		{
			return phase;
		}

		// 任意の位相に最も近い1つ下のカラーリマップ要素を探す
		private int FindElement(ColorRemapElement[] remap, double phase)
		{
			// Scans from the end for the last element whose phase is at most the given one. In an
			// ascending array that is the lower end of the span holding the phase, and -1 when the
			// phase is below every element.
			int index = Array.FindLastIndex(remap, x => x.Phase <= phase);
			return index;
		}

		/// <summary>
		/// Audio passes through untouched; IsAudioEffect is false.
		/// </summary>
		public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
		{
			return audio;
		}

		public override void Dispose()
		{

		}
	}
}
