/*
 * Warps the layer image so that its rectangle is mapped onto a quadrilateral given by four
 * editable corner points. GetDefaultProperty seeds those corners at the image's full-resolution
 * corners, and ProcessingImage scales them by the current resolution rate. For every output pixel
 * inside the region of interest, ProcessingImage solves the inverse bilinear mapping to find where
 * in the source to sample. Pixels outside the interest area are copied unchanged, and the boolean
 * property picks bilinear or nearest-pixel sampling. Initialize must run before either method
 * because both read the stored layer.
 */
using System;
using System.Drawing;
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
	public class FreeTransform : EffectBase
	{
		/// <summary>
		/// Layer passed to Initialize; GetDefaultProperty and ProcessingImage read its image bounds
		/// and ResolutionRate, so calling either before Initialize dereferences null.
		/// </summary>
		private ILayer l;

		#region プロパティ
		public override string PluginName
		{
			get { return "自由変形"; }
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
			get { return "イメージを4隅の座標にあわせて変形します。"; }
		}
		public override string Category
		{
			get { return "ディストーション"; }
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
			SizeF z;
			{
				// Bounds at time 0 are divided by ResolutionRate so the defaults are stored in
				// full-resolution units; ProcessingImage multiplies them back. A 960×540 bounds
				// rectangle at rate 0.5 gives defaults spanning (0,0) to (1920,1080).
				RectangleF r = l.GetImageBounds(0);
				z = r.Size;
				z.Width = (float)(z.Width / l.ResolutionRate);
				z.Height = (float)(z.Height / l.ResolutionRate);
			}
			// Keys must match the lookups in ProcessingImage and the names in GetControl. The
			// corners default to the bounding rectangle ("左上" (0,0), "左下" (0,h), "右下" (w,h), "右上"
			// (w,0)), which ProcessingImage treats as no change when the region has the same size.
			return new PropertyBase[]{
				new VertexProperty("左上",
					new PointF(0,0),float.MaxValue,float.MinValue),
				new VertexProperty("左下",
					new PointF(0,z.Height),float.MaxValue,float.MinValue),
				new VertexProperty("右下",
					new PointF(z.Width,z.Height),float.MaxValue,float.MinValue),
				new VertexProperty("右上",
					new PointF(z.Width,0),float.MaxValue,float.MinValue),
				new BooleanProperty("補間",true)
			};
		}
		public override PropertyEditControlBase[] GetControl()
		{
			// Each control names one property from GetDefaultProperty, in the same order.
			return new PropertyEditControlBase[]{
				new VertexPropertyEditControl("左上",1,VertexPropertyEditControlType.PointFOrSizeF),
				new VertexPropertyEditControl("左下",1,VertexPropertyEditControlType.PointFOrSizeF),
				new VertexPropertyEditControl("右下",1,VertexPropertyEditControlType.PointFOrSizeF),
				new VertexPropertyEditControl("右上",1,VertexPropertyEditControlType.PointFOrSizeF),
				new BooleanPropertyEditControl("補間")
			};
		}

		public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
		{
			return roi;
		}

		/// <summary>
		/// Returns a new bitmap and disposes the input when the quadrilateral differs from the
		/// region rectangle. It returns the input itself untouched when all corners coincide or the
		/// interest area is empty.
		/// </summary>
		public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
		{
			int left = roi.Interest.Left;
			int top = roi.Interest.Top;
			int right = roi.Interest.Right;
			int bottom = roi.Interest.Bottom;

			int imageW = image.Width;
			int imageH = image.Height;

			int roiW = roi.ImageWidth;
			int roiH = roi.ImageHeight;
			int roiX = roi.ImageX;
			int roiY = roi.ImageY;

			// Bytes per row at 4 bytes per pixel; row offsets below are h * imageW << 2, since the
			// shift binds looser than the multiply.
			int line = imageW * 4;

			// P1..P4 go around the quadrilateral as 左下, 左上, 右上, 右下, and Q1..Q4 take the region
			// rectangle's corners in the same order, so Pn and Qn are matching corners.
			PointF P1 = ((VertexProperty)property["左下"]).PointFValue;
			PointF P2 = ((VertexProperty)property["左上"]).PointFValue;
			PointF P3 = ((VertexProperty)property["右上"]).PointFValue;
			PointF P4 = ((VertexProperty)property["右下"]).PointFValue;

			// Stored corners are in full-resolution units; multiplying by the rate puts them on
			// the pixel grid being processed, e.g. (1920,1080) at rate 0.5 becomes (960,540).
			if (l.ResolutionRate != 1)
			{
				float d = (float)l.ResolutionRate;
				P1.X *= d;
				P1.Y *= d;
				P2.X *= d;
				P2.Y *= d;
				P3.X *= d;
				P3.Y *= d;
				P4.X *= d;
				P4.Y *= d;
			}

			// Corners of the source rectangle, which starts at (roiX, roiY) and spans roiW × roiH.
			PointF Q1 = new PointF(roiX, roiH + roiY);
			PointF Q2 = new PointF(roiX, roiY);
			PointF Q3 = new PointF(roiW + roiX, roiY);
			PointF Q4 = new PointF(roiW + roiX, roiH + roiY);

			// Corners are shifted by the region offset into Q's coordinates and rounded to 7
			// decimal places before the exact comparison below.
			P1.X = (float)Math.Round(P1.X + roiX, 7);
			P2.X = (float)Math.Round(P2.X + roiX, 7);
			P3.X = (float)Math.Round(P3.X + roiX, 7);
			P4.X = (float)Math.Round(P4.X + roiX, 7);
			P1.Y = (float)Math.Round(P1.Y + roiY, 7);
			P2.Y = (float)Math.Round(P2.Y + roiY, 7);
			P3.Y = (float)Math.Round(P3.Y + roiY, 7);
			P4.Y = (float)Math.Round(P4.Y + roiY, 7);

			if (!Q1.Equals(P1) ||
				!Q2.Equals(P2) ||
				!Q3.Equals(P3) ||
				!Q4.Equals(P4))
			{
				// An empty interest area falls through and returns the input.
				if (roi.InterestWidth > 0 && roi.InterestHeight > 0)
				{
					// Room for one image-sized buffer is requested before the result bitmap is
					// allocated, and the bitmap is then registered as a weak cache entry.
					CacheManager.Manager.DemandTemporalMemory(image.DataSize);
					NBitmap result = new NBitmap(image.Width, image.Height);
					CacheManager.Manager.AddWeakCache(result, result.DataSize);
					byte[] data = image.GetData();
					byte[] result2 = result.GetData();


					// The quadrilateral is the bilinear patch P1 + k·(ve,vf) + j·(vc,vd) +
					// k·j·(va,vb): k runs from P1 toward P2, j runs from P1 toward P4, and at k =
					// j = 1 the terms sum to P3.
					float va = P3.X - P4.X - P2.X + P1.X;
					float vb = P3.Y - P4.Y - P2.Y + P1.Y;
					float vc = P4.X - P1.X;
					float vd = P4.Y - P1.Y;
					float ve = P2.X - P1.X;
					float vf = P2.Y - P1.Y;

					// Substituting j = (dx − ve·k)/(va·k + vc) into the y equation gives tpre3·k²
					// + qb·k + qc = 0 per pixel. tpre3 and tpre2 depend only on the corners, so
					// they are computed once.
					float tpre3 = va * vf - ve * vb;
					float tpre2 = ve * vd - vc * vf;
					// true samples the source bilinearly; false reads the source pixel at the
					// truncated mapped coordinates.
					bool a = ((BooleanProperty)property["補間"]).Boolean;
					if (a)
					{
						// Each iteration writes only its own row of result2 and only reads data,
						// so the parallel and sequential loops give the same output.
						if (Parallel.CanMultiThreading)
						{
							Parallel.For(0, imageH, (h) =>
							{
								// Rows in the interest band copy the pixels left and right of it
								// and map the pixels between; other rows are copied whole with one
								// BlockCopy.
								if (h >= top && h < bottom)
								{
									int e = h * imageW << 2;
									for (int x = 0; x < left; ++x, e += 4)
									{
										result2[e] = data[e];
										result2[e + 1] = data[e + 1];
										result2[e + 2] = data[e + 2];
										result2[e + 3] = data[e + 3];
									}
									for (int x = left; x < right; ++x, e += 4)
									{
										double k = 0;
										double j = 0;
										// va2 and vf2 are this pixel's offset (dx, dy) from P1.
										double va2 = x - P1.X;
										double vf2 = h - P1.Y;
										double qb = va2 * vb - tpre2 - va * vf2;
										double qc = va2 * vd - vc * vf2;
										// With tpre3 zero the equation is linear, qb·k + qc = 0,
										// and k falls back to 0 if qb is also zero. Worked case:
										// corners P1=(0,50), P2=(0,0), P3=(50,0), P4=(50,50) with
										// a 100×100 region at (0,0) give va=vb=0, vc=50, vf=−50
										// and tpre2=2500. For pixel (25,25), qb=−2500 and qc=1250,
										// so k=0.5 and j=25/50=0.5.
										if (tpre3 == 0)
										{
											if (qb == 0)
											{
												k = 0;
											}
											else
											{
												k = -1 * qc / qb;
											}
											// j comes from the x equation; a zero denominator
											// falls back to j = 0.
											double tpre1 = va * k + vc;
											if (tpre1 == 0)
											{
												j = 0;
											}
											else
											{
												j = (va2 - ve * k) / tpre1;
											}
											// The same (k, j) are applied to the Q rectangle: the
											// point k along Q1→Q2 and the point k along Q4→Q3 are
											// blended by j. In the worked case these are (0,50)
											// and (100,50), so pixel (25,25) samples the source at
											// (50,50).
											double vg = (Q1.X + (k * (Q2.X - Q1.X)));
											double vh = (Q1.Y + (k * (Q2.Y - Q1.Y)));
											byte[] s = InterpolationMethods.Bilinear(data, new PointF((float)(vg + (j * ((Q4.X + (k * (Q3.X - Q4.X))) - vg))), (float)(vh + (j * ((Q4.Y + (k * (Q3.Y - Q4.Y))) - vh)))), imageW, imageH);
											result2[e] = s[0];
											result2[e + 1] = s[1];
											result2[e + 2] = s[2];
											result2[e + 3] = s[3];
										}
										else
										{
											// Discriminant of the quadratic; when it is negative
											// no real k exists and this output pixel is not
											// written.
											double vg = qb * qb - 4f * tpre3 * qc;
											if (vg >= 0)
											{
												double z2 = Math.Sqrt(vg);
												// Only the root (−qb − √disc)/(2·tpre3) is used.
												k = (-qb - z2) / (2f * tpre3);
												double tpre1 = va * k + vc;
												if (tpre1 == 0)
												{
													j = 0;
												}
												else
												{
													j = (va2 - ve * k) / tpre1;
												}
												double vh = (Q1.X + (k * (Q2.X - Q1.X)));
												double vi = (Q1.Y + (k * (Q2.Y - Q1.Y)));
												byte[] s = InterpolationMethods.Bilinear(data, new PointF((float)(vh + (j * ((Q4.X + (k * (Q3.X - Q4.X))) - vh))), (float)(vi + (j * ((Q4.Y + (k * (Q3.Y - Q4.Y))) - vi)))), imageW, imageH);
												result2[e] = s[0];
												result2[e + 1] = s[1];
												result2[e + 2] = s[2];
												result2[e + 3] = s[3];
											}
										}
									}
									// Pixels right of the interest area are copied from the input
									// unchanged.
									for (int x = right; x < imageW; ++x, e += 4)
									{
										result2[e] = data[e];
										result2[e + 1] = data[e + 1];
										result2[e + 2] = data[e + 2];
										result2[e + 3] = data[e + 3];
									}
								}
								else
								{
									int e = h * imageW << 2;
									Buffer.BlockCopy(data, e, result2, e, line);
								}
							});
						}
						else
						{
							// Same per-row work as the parallel branch, run on the calling thread.
							for (int h = 0; h < imageH; ++h)
							{
								if (h >= top && h < bottom)
								{
									int e = h * imageW << 2;
									for (int x = 0; x < left; ++x, e += 4)
									{
										result2[e] = data[e];
										result2[e + 1] = data[e + 1];
										result2[e + 2] = data[e + 2];
										result2[e + 3] = data[e + 3];
									}
									for (int x = left; x < right; ++x, e += 4)
									{
										double k = 0;
										double j = 0;
										double va2 = x - P1.X;
										double vf2 = h - P1.Y;
										double qb = va2 * vb - tpre2 - va * vf2;
										double qc = va2 * vd - vc * vf2;
										if (tpre3 == 0)
										{
											if (qb == 0)
											{
												k = 0;
											}
											else
											{
												k = -1 * qc / qb;
											}
											double tpre1 = va * k + vc;
											if (tpre1 == 0)
											{
												j = 0;
											}
											else
											{
												j = (va2 - ve * k) / tpre1;
											}
											double vg = (Q1.X + (k * (Q2.X - Q1.X)));
											double vh = (Q1.Y + (k * (Q2.Y - Q1.Y)));
											byte[] s = InterpolationMethods.Bilinear(data, new PointF((float)(vg + (j * ((Q4.X + (k * (Q3.X - Q4.X))) - vg))), (float)(vh + (j * ((Q4.Y + (k * (Q3.Y - Q4.Y))) - vh)))), imageW, imageH);
											result2[e] = s[0];
											result2[e + 1] = s[1];
											result2[e + 2] = s[2];
											result2[e + 3] = s[3];
										}
										else
										{
											double vg = qb * qb - 4f * tpre3 * qc;
											if (vg >= 0)
											{
												double z2 = Math.Sqrt(vg);
												k = (-qb - z2) / (2f * tpre3);
												double tpre1 = va * k + vc;
												if (tpre1 == 0)
												{
													j = 0;
												}
												else
												{
													j = (va2 - ve * k) / tpre1;
												}
												double vh = (Q1.X + (k * (Q2.X - Q1.X)));
												double vi = (Q1.Y + (k * (Q2.Y - Q1.Y)));
												byte[] s = InterpolationMethods.Bilinear(data, new PointF((float)(vh + (j * ((Q4.X + (k * (Q3.X - Q4.X))) - vh))), (float)(vi + (j * ((Q4.Y + (k * (Q3.Y - Q4.Y))) - vi)))), imageW, imageH);
												result2[e] = s[0];
												result2[e + 1] = s[1];
												result2[e + 2] = s[2];
												result2[e + 3] = s[3];
											}
										}
									}
									for (int x = right; x < imageW; ++x, e += 4)
									{
										result2[e] = data[e];
										result2[e + 1] = data[e + 1];
										result2[e + 2] = data[e + 2];
										result2[e + 3] = data[e + 3];
									}
								}
								else
								{
									int e = h * imageW << 2;
									Buffer.BlockCopy(data, e, result2, e, line);
								}
							}
						}
					}
					else
					{
						if (Parallel.CanMultiThreading)
						{
							// Nearest-pixel variant: the (k, j) solve is identical, but the mapped
							// source point is read directly instead of being sampled bilinearly.
							Parallel.For(0, imageH, (h) =>
							{
								if (h >= top && h < bottom)
								{
									int e = h * imageW << 2;
									for (int x = 0; x < left; ++x, e += 4)
									{
										result2[e] = data[e];
										result2[e + 1] = data[e + 1];
										result2[e + 2] = data[e + 2];
										result2[e + 3] = data[e + 3];
									}
									for (int x = left; x < right; ++x, e += 4)
									{
										double k = 0;
										double j = 0;
										double va2 = x - P1.X;
										double vf2 = h - P1.Y;
										double qb = va2 * vb - tpre2 - va * vf2;
										double qc = va2 * vd - vc * vf2;
										if (tpre3 == 0)
										{
											if (qb == 0)
											{
												k = 0;
											}
											else
											{
												k = -1 * qc / qb;
											}
											double tpre1 = va * k + vc;
											if (tpre1 == 0)
											{
												j = 0;
											}
											else
											{
												j = (va2 - ve * k) / tpre1;
											}
											double vg = (Q1.X + (k * (Q2.X - Q1.X)));
											double vh = (Q1.Y + (k * (Q2.Y - Q1.Y)));
											double vi = (vg + (j * ((Q4.X + (k * (Q3.X - Q4.X))) - vg)));
											double vj = (vh + (j * ((Q4.Y + (k * (Q3.Y - Q4.Y))) - vh)));
											// Points outside [0, imageW−1] × [0, imageH−1] leave
											// the output pixel unwritten. Inside, the int casts
											// truncate, so (50.7, 12.2) reads pixel (50, 12).
											if (vi >= 0 && vi <= imageW - 1 && vj >= 0 && vj <= imageH - 1)
											{
												int vk = ((int)vj * imageW + (int)vi) << 2;
												result2[e] = data[vk];
												result2[e + 1] = data[vk + 1];
												result2[e + 2] = data[vk + 2];
												result2[e + 3] = data[vk + 3];
											}
										}
										else
										{
											double vg = qb * qb - 4f * tpre3 * qc;
											if (vg >= 0)
											{
												double z2 = Math.Sqrt(vg);
												k = (-qb - z2) / (2f * tpre3);
												double tpre1 = va * k + vc;
												if (tpre1 == 0)
												{
													j = 0;
												}
												else
												{
													j = (va2 - ve * k) / tpre1;
												}

												double vh = (Q1.X + (k * (Q2.X - Q1.X)));
												double vi = (Q1.Y + (k * (Q2.Y - Q1.Y)));
												double vj = (vh + (j * ((Q4.X + (k * (Q3.X - Q4.X))) - vh)));
												double vk = (vi + (j * ((Q4.Y + (k * (Q3.Y - Q4.Y))) - vi)));
												if (vj >= 0 && vj <= imageW - 1 && vk >= 0 && vk <= imageH - 1)
												{
													int vl = ((int)vk * imageW + (int)vj) << 2;
													result2[e] = data[vl];
													result2[e + 1] = data[vl + 1];
													result2[e + 2] = data[vl + 2];
													result2[e + 3] = data[vl + 3];
												}
											}
										}
									}
									for (int x = right; x < imageW; ++x, e += 4)
									{
										result2[e] = data[e];
										result2[e + 1] = data[e + 1];
										result2[e + 2] = data[e + 2];
										result2[e + 3] = data[e + 3];
									}
								}
								else
								{
									int e = h * imageW << 2;
									Buffer.BlockCopy(data, e, result2, e, line);
								}
							});
						}
						else
						{
							for (int h = 0; h < imageH; ++h)
							{
								if (h >= top && h < bottom)
								{
									int e = h * imageW << 2;
									for (int x = 0; x < left; ++x, e += 4)
									{
										result2[e] = data[e];
										result2[e + 1] = data[e + 1];
										result2[e + 2] = data[e + 2];
										result2[e + 3] = data[e + 3];
									}
									for (int x = left; x < right; ++x, e += 4)
									{
										double k = 0;
										double j = 0;
										double va2 = x - P1.X;
										double vf2 = h - P1.Y;
										double qb = va2 * vb - tpre2 - va * vf2;
										double qc = va2 * vd - vc * vf2;
										if (tpre3 == 0)
										{
											if (qb == 0)
											{
												k = 0;
											}
											else
											{
												k = -1 * qc / qb;
											}
											double tpre1 = va * k + vc;
											if (tpre1 == 0)
											{
												j = 0;
											}
											else
											{
												j = (va2 - ve * k) / tpre1;
											}
											double vg = (Q1.X + (k * (Q2.X - Q1.X)));
											double vh = (Q1.Y + (k * (Q2.Y - Q1.Y)));
											double vi = (vg + (j * ((Q4.X + (k * (Q3.X - Q4.X))) - vg)));
											double vj = (vh + (j * ((Q4.Y + (k * (Q3.Y - Q4.Y))) - vh)));
											if (vi >= 0 && vi <= imageW - 1 && vj >= 0 && vj <= imageH - 1)
											{
												int vk = ((int)vj * imageW + (int)vi) << 2;
												result2[e] = data[vk];
												result2[e + 1] = data[vk + 1];
												result2[e + 2] = data[vk + 2];
												result2[e + 3] = data[vk + 3];
											}
										}
										else
										{
											double vg = qb * qb - 4f * tpre3 * qc;
											if (vg >= 0)
											{
												double z2 = Math.Sqrt(vg);
												k = (-qb - z2) / (2f * tpre3);
												double tpre1 = va * k + vc;
												if (tpre1 == 0)
												{
													j = 0;
												}
												else
												{
													j = (va2 - ve * k) / tpre1;
												}

												double vh = (Q1.X + (k * (Q2.X - Q1.X)));
												double vi = (Q1.Y + (k * (Q2.Y - Q1.Y)));
												double vj = (vh + (j * ((Q4.X + (k * (Q3.X - Q4.X))) - vh)));
												double vk = (vi + (j * ((Q4.Y + (k * (Q3.Y - Q4.Y))) - vi)));
												if (vj >= 0 && vj <= imageW - 1 && vk >= 0 && vk <= imageH - 1)
												{
													int vl = ((int)vk * imageW + (int)vj) << 2;
													result2[e] = data[vl];
													result2[e + 1] = data[vl + 1];
													result2[e + 2] = data[vl + 2];
													result2[e + 3] = data[vl + 3];
												}
											}
										}
									}
									for (int x = right; x < imageW; ++x, e += 4)
									{
										result2[e] = data[e];
										result2[e + 1] = data[e + 1];
										result2[e + 2] = data[e + 2];
										result2[e + 3] = data[e + 3];
									}
								}
								else
								{
									int e = h * imageW << 2;
									Buffer.BlockCopy(data, e, result2, e, line);
								}
							}
						}
					}
					// The input is disposed and only the new bitmap is returned, so the caller's
					// image must not be used after this branch.
					image.Dispose();
					return result;
				}
			}
			return image;
		}
		public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
		{
			// Only video is handled, matching IsAudioEffect returning false.
			throw new NotSupportedException();
		}
		public override void Dispose()
		{
		}
		#endregion
	}
}
