/*
 * Renders spheres into an existing bitmap. AddSphere projects each center through the Model matrix
 * and then the World matrix into a 0..2 normalized square. It derives a screen radius by
 * projecting a point offset by the radius along model Y, and keeps only spheres that overlap that
 * square. Rasterize then walks each row of the Clip rectangle and selects the spheres whose
 * vertical span covers the row. It hit-tests them per pixel into RenderingPixel slots, sorts the
 * hits by Depth and blends them into the canvas bytes. Model and World must be set before
 * AddSphere, and the four rasterizers share the same setup, differing in threading and sampling.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using NiVE2.Drawing;
using NiVE2.Drawing.Drawing2D;
using NiVE2.Plugin;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Utils;
using NiVE2.Utils.Threading;
using NiVE2.PresetPlugin.Utils;

namespace NiVE2.PresetPlugin.Effect {
	internal class SphereRenderer {
		/// <summary>
		/// Target bitmap, written in place, with its data read as 4 bytes per pixel.
		/// </summary>
		private NBitmap canvas;
		private Matrix4D model, world;
		private List<Sphere> sphere;
		private BlendMethod method;
		/// <summary>
		/// Samples per pixel side: 1 samples once per pixel, and n &gt; 1 takes an n by n grid.
		/// </summary>
		private int superSampling = 1;
		/// <summary>
		/// Scales the vertical step; at 1, the full height maps onto 0..2.
		/// </summary>
		private double aspect = 1;
		/// <summary>
		/// Pixel rectangle to rasterize, set to the whole canvas by the constructor. Byte offsets
		/// are computed from it directly, so it has to lie inside the canvas.
		/// </summary>
		private Rectangle roi = new Rectangle();
		public SphereRenderer(NBitmap image) {
			this.canvas = image;
			this.roi = new Rectangle(0, 0, image.Width, image.Height);
			this.sphere = new List<Sphere>();
		}
		public Int32 SuperSampling{
			set{
				this.superSampling = value;
			}
			get{
				return this.superSampling;
			}
		}
		public Double Aspect{
			set{
				this.aspect = value;
			}
			get{
				return this.aspect;
			}
		}
		public Rectangle Clip{
			set{
				this.roi = value;
			}
			get{
				return this.roi;
			}
		}
		public Matrix4D Model{
			set{
				this.model = value;
			}
			get{
				return this.model;
			}
		}
		public Matrix4D World{
			set{
				this.world = value;
			}
			get{
				return this.world;
			}
		}
		public BlendMethod Blend{
			set{
				this.method = value;
			}
			get{
				return this.method;
			}
		}
		/// <summary>
		/// The model transform treats position as a row vector with the translation in row 3: Mx =
		/// x*m[0,0] + y*m[1,0] + z*m[2,0] + m[3,0]. A sphere whose model-space Z exceeds NearZ is
		/// dropped.
		/// </summary>
		public void AddSphere(Vertex position, Double radius, Double feather, Color color){
			Double Mx = this.model[0, 0] * position.X + this.model[1, 0] * position.Y + this.model[2, 0] * position.Z + this.model[3, 0];
			Double My = this.model[0, 1] * position.X + this.model[1, 1] * position.Y + this.model[2, 1] * position.Z + this.model[3, 1];
			Double Mz = this.model[0, 2] * position.X + this.model[1, 2] * position.Y + this.model[2, 2] * position.Z + this.model[3, 2];
			Double Md = this.model[0, 3] * position.X + this.model[1, 3] * position.Y + this.model[2, 3] * position.Z + this.model[3, 3];
			if (Mz > ScanlineRenderingObject.NearZ){
				return ;
			}
			// World projection with a perspective divide by w. Adding 1 shifts x and y from -1..1
			// to 0..2, the range the rasterizers sample.
			Double w = this.world[0, 3] * Mx + this.world[1, 3] * My + this.world[2, 3] * Mz + this.world[3, 3] * Md;
			position = new Vertex(
				(this.world[0, 0] * Mx + this.world[1, 0] * My + this.world[2, 0] * Mz + this.world[3, 0] * Md) / w + 1,
				(this.world[0, 1] * Mx + this.world[1, 1] * My + this.world[2, 1] * Mz + this.world[3, 1] * Md) / w + 1,
				(this.world[0, 2] * Mx + this.world[1, 2] * My + this.world[2, 2] * Mz + this.world[3, 2] * Md) / w
			);
			if (position.Z < ScanlineRenderingObject.ToleranceZ ||
				position.Z > -ScanlineRenderingObject.ToleranceZ
			){
				return ;
			}
			// A second point, offset by the radius along model-space Y, is projected the same way.
			// Its screen distance from the projected center becomes the sphere's radius on screen.
			My += radius;
			w = this.world[0, 3] * Mx + this.world[1, 3] * My + this.world[2, 3] * Mz + this.world[3, 3] * Md;
			Vertex v = new Vertex(
				(this.world[0, 0] * Mx + this.world[1, 0] * My + this.world[2, 0] * Mz + this.world[3, 0] * Md) / w + 1,
				(this.world[0, 1] * Mx + this.world[1, 1] * My + this.world[2, 1] * Mz + this.world[3, 1] * Md) / w + 1,
				(this.world[0, 2] * Mx + this.world[1, 2] * My + this.world[2, 2] * Mz + this.world[3, 2] * Md) / w
			);
			Double r = VertexUtil.Subtract(ref position, ref v).GetLength();
			// A sphere is kept only with a positive radius and a bounding box that touches the
			// 0..2 square. For example, a center at x 2.3 with r 0.2 is dropped, because 2.1 > 2.
			if (r > 0 && position.X + r >= 0 && position.X - r <= 2 && position.Y + r >= 0 && position.Y - r <= 2){
				this.sphere.Add(new Sphere(position, r, feather, color));
			}
		}
		/// <summary>
		/// Picks one of four rasterizers: supersampled or not, and multithreaded when Parallel
		/// allows it. All of them write into the same canvas data.
		/// </summary>
		public void Rasterize(){
			if (this.superSampling > 1){
				if (Parallel.CanMultiThreading){
					this.RasterizeSuperSamplingMT();
				}else{
					this.RasterizeSuperSamplingST();
				}
			}else{
				if (Parallel.CanMultiThreading){
					this.RasterizeMT();
				}else{
					this.RasterizeST();
				}
			}
		}
		private void RasterizeST(){
			var width = this.canvas.Width;
			var height = this.canvas.Height;
			var startX = this.roi.Left;
			var startY = this.roi.Top;
			var endX = this.roi.Right;
			var endY = this.roi.Bottom;
			// Horizontal pixel step in normalized units, since the width spans 0..2. The vertical
			// range spans 2*aspect and starty centers it; for example, aspect 0.5 gives starty
			// 0.5, so the rows cover 0.5..1.5.
			var addX = 2d / width;
			var addY = 2d * this.aspect / height;
			var starty = (2d - (addY * height)) * 0.5;
			var data = this.canvas.GetData();
			var sp = this.sphere.ToArray();
			// Spheres are preselected per row by their vertical bounds, so the pixel loop tests
			// only those candidates. Rows with no candidate are skipped and left untouched.
			for (var y = startY;y < endY;y++){
				var sy = addY * y + starty;
				var x = addX * startX;
				var csp = Array.FindAll(
					sp,
					s => s.Top <= sy && s.Bottom > sy
				);
				if (csp.Length <= 0){ continue; }
				// One slot per candidate is enough, because each sphere gives at most one hit per
				// pixel.
				var render = new RenderingPixel[csp.Length];
				for (var i = 0;i < render.Length;i++){
					render[i] = new RenderingPixel();
					render[i].BlendMethod = this.method;
				}
				// Byte offset of the first ROI pixel in this row, at 4 bytes per pixel. x is
				// sampled at each pixel's left edge.
				var pos = (y * width + startX) * 4;
				for (var sx = startX;sx < endX;sx++){
					var spc = 0;
					for (var i = 0;i < csp.Length;i++){
						// Hits fill render from index 0, so spc counts the valid slots. A failed
						// Rasterize leaves its slot to be reused by the next sphere.
						if (csp[i].Left <= x && csp[i].Right > x && csp[i].Rasterize(x, sy, render[spc])){
							spc++;
						}
					}
					// Insertion sort of the hits by descending Depth, after which each hit is
					// blended in that order.
					for (var i = 1;i < spc;i++){
						var j = i;
						var RenderingPixel = render[i];
						while (j > 0 && RenderingPixel.Depth > render[j - 1].Depth){
							render[j] = render[j - 1];
							j--;
						}
						render[j] = RenderingPixel;
					}
					for (var i = 0;i < spc;i++){
						render[i].Blend(data, pos);
					}
					pos += 4;
					x += addX;
				}
			}
		}
		private void RasterizeMT(){
			var imageWidth = this.canvas.Width;
			var imageHeight = this.canvas.Height;
			var startX = this.roi.X;
			var startY = this.roi.Y;
			var endX = startX + this.roi.Width;
			var endY = startY + this.roi.Height;
			var addX = 2d / imageWidth;
			var addY = 2d * this.aspect / imageHeight;
			var startY2 = (2d - (addY * imageHeight)) * 0.5;
			var data = this.canvas.GetData();
			var sp = this.sphere.ToArray();
			// Rows run in parallel. Each row writes only its own byte range of data and allocates
			// its own render slots, and the shared sphere array is only read.
			Parallel.For(
				startY,
				endY,
				y => {
					var sy = addY * y + startY2;
					var x = addX * startX;
					var csp = Array.FindAll(
						sp,
						s => s.Top <= sy && s.Bottom > sy
					);
					if (csp.Length <= 0){ return ; }
					var render = new RenderingPixel[csp.Length];
					for (var i = 0;i < render.Length;i++){
						render[i] = new RenderingPixel();
						render[i].BlendMethod = this.method;
					}
					var pos = (y * imageWidth + startX) * 4;
					for (var sx = startX;sx < endX;sx++){
						var spc = 0;
						for (var i = 0;i < csp.Length;i++){
							if (csp[i].Left <= x && csp[i].Right > x && csp[i].Rasterize(x, sy, render[spc])){
								spc++;
							}
						}
						for (var i = 1;i < spc;i++){
							var j = i;
							var RenderingPixel = render[i];
							while (j > 0 && RenderingPixel.Depth > render[j - 1].Depth){
								render[j] = render[j - 1];
								j--;
							}
							render[j] = RenderingPixel;
						}
						for (var i = 0;i < spc;i++){
							render[i].Blend(data, pos);
						}
						pos += 4;
						x += addX;
					}
				}
			);
		}
		private void RasterizeSuperSamplingMT(){
			var imageWidth = this.canvas.Width;
			var imageHeight = this.canvas.Height;
			var startX = this.roi.X;
			var startY = this.roi.Y;
			var endX = startX + this.roi.Width;
			var endY = startY + this.roi.Height;
			var addX = 2d / imageWidth;
			var addY = 2d * this.aspect / imageHeight;
			// Sub-sample step. Samples sit at sub-cell centers, (k + 0.5) * saddX from the pixel's
			// left edge.
			var saddX = addX / this.superSampling;
			var saddY = addY / this.superSampling;
			var startY2 = (2d - (addY * imageHeight)) * 0.5;
			var data = this.canvas.GetData();
			var sp = this.sphere.ToArray();
			Parallel.For(
				startY,
				endY,
				y => {
					var sy = addY * y + startY2;
					var x = addX * startX;
					var csp = Array.FindAll(
						sp,
						s => s.Top <= sy && s.Bottom > sy
					);
					if (csp.Length <= 0){ return ; }
					var render = new RenderingPixel[csp.Length];
					// Holds the sub-sample hits for one sphere at a time and is reused for each
					// candidate.
					var render2 = new RenderingPixel[this.superSampling * this.superSampling];
					for (var i = 0;i < render2.Length;i++){
						render2[i] = new RenderingPixel();
					}
					for (var i = 0;i < render.Length;i++){
						render[i] = new RenderingPixel();
						render[i].BlendMethod = this.method;
					}
					var pos = (y * imageWidth + startX) * 4;
					for (var sx = startX;sx < endX;sx++){
						var spc = 0;
						for (var i = 0;i < csp.Length;i++){
							var rc = 0;
							for (var j = 0;j < this.superSampling;j++){
								var sy2 = sy + (j + 0.5) * saddY;
								for (var k = 0;k < this.superSampling;k++){
									var x2 = x + (k + 0.5) * saddX;
									if (csp[i].Left <= x2 && csp[i].Right > x2 && csp[i].Rasterize(x2, sy2, render2[rc])){
										rc++;
									}
								}
							}
							// Coverage-weighted merge: alpha is divided by all n*n samples, so
							// partial coverage fades the edge, while color and depth are averaged
							// over the hits only. For example, a 2x2 grid with 3 hits of A 255
							// gives A 191 and unchanged color.
							if (rc > 0){
								var a = 0;
								var r = 0;
								var g = 0;
								var b = 0;
								var z = 0.0;
								for (var j = 0;j < rc;j++){
									var pr = render2[j];
									a += pr.A;
									b += pr.B;
									g += pr.G;
									r += pr.R;
									z += pr.Depth;
								}
								var pr2 = render[spc];
								pr2.A = (Byte)(a / render2.Length);
								pr2.B = (Byte)(b / rc);
								pr2.G = (Byte)(g / rc);
								pr2.R = (Byte)(r / rc);
								pr2.Depth = z / rc;
								spc++;
							}
						}
						for (var i = 1;i < spc;i++){
							var j = i;
							var RenderingPixel = render[i];
							while (j > 0 && RenderingPixel.Depth > render[j - 1].Depth){
								render[j] = render[j - 1];
								j--;
							}
							render[j] = RenderingPixel;
						}
						for (var i = 0;i < spc;i++){
							render[i].Blend(data, pos);
						}
						pos += 4;
						x += addX;
					}
				}
			);
		}
		private void RasterizeSuperSamplingST(){
			var width = this.canvas.Width;
			var height = this.canvas.Height;
			var startX = this.roi.Left;
			var startY = this.roi.Top;
			var endX = this.roi.Right;
			var endY = this.roi.Bottom;
			var addX = 2d / width;
			var addY = 2d * this.aspect / height;
			var saddX = addX / this.superSampling;
			var saddY = addY / this.superSampling;
			var starty = (2d - (addY * height)) * 0.5;
			var data = this.canvas.GetData();
			var sp = this.sphere.ToArray();
			for (var y = startY;y < endY;y++){
				var sy = addY * y + starty;
				var x = addX * startX;
				var csp = Array.FindAll(
					sp,
					s => s.Top <= sy && s.Bottom > sy
				);
				if (csp.Length <= 0){ continue; }
				var render = new RenderingPixel[csp.Length];
				var render2 = new RenderingPixel[this.superSampling * this.superSampling];
				for (var i = 0;i < render2.Length;i++){
					render2[i] = new RenderingPixel();
				}
				for (var i = 0;i < render.Length;i++){
					render[i] = new RenderingPixel();
					render[i].BlendMethod = this.method;
				}
				var pos = (y * width + startX) * 4;
				for (var sx = startX;sx < endX;sx++){
					var spc = 0;
					for (var i = 0;i < csp.Length;i++){
						var rc = 0;
						for (var j = 0;j < this.superSampling;j++){
							var sy2 = sy + (j + 0.5) * saddY;
							for (var k = 0;k < this.superSampling;k++){
								var x2 = x + (k + 0.5) * saddX;
								if (csp[i].Left <= x2 && csp[i].Right > x2 && csp[i].Rasterize(x2, sy2, render2[rc])){
									rc++;
								}
							}
						}
						// Same merge as in the multithreaded version: alpha is divided by the full
						// sample count, and color and depth by the hit count.
						if (rc > 0){
							var a = 0;
							var r = 0;
							var g = 0;
							var b = 0;
							var z = 0.0;
								for (var j = 0;j < rc;j++){
									var pr = render2[j];
									a += pr.A;
									b += pr.B;
									g += pr.G;
									r += pr.R;
									z += pr.Depth;
								}
								var pr2 = render[spc];
								pr2.A = (Byte)(a / render2.Length);
								pr2.B = (Byte)(b / rc);
								pr2.G = (Byte)(g / rc);
								pr2.R = (Byte)(r / rc);
								pr2.Depth = z / rc;
								spc++;
						}
					}
					for (var i = 1;i < spc;i++){
						var j = i;
						var RenderingPixel = render[i];
						while (j > 0 && RenderingPixel.Depth > render[j - 1].Depth){
							render[j] = render[j - 1];
							j--;
						}
						render[j] = RenderingPixel;
					}
					for (var i = 0;i < spc;i++){
						render[i].Blend(data, pos);
					}
					pos += 4;
					x += addX;
				}
			}
		}
	}
	/// <summary>
	/// Screen-space sphere in the renderer's 0..2 units, with precomputed bounds, squared radius,
	/// inverse radius and a 1/feather factor.
	/// </summary>
	internal class Sphere {
		private Double top, left, bottom, right;
		private Double tx, ty, tz, sr2, r, ir, f;
		private Byte tr, tg, tb, ta;
		public Sphere(Vertex position, Double radius, Double feather, Color color){
			this.tx = position.X;
			this.ty = position.Y;
			this.tz = position.Z;
			this.top = this.ty - radius;
			this.left = this.tx - radius;
			this.bottom = this.ty + radius;
			this.right = this.tx + radius;
			this.sr2 = radius * radius;
			this.r = radius;
			this.ir = 1 / radius;
			this.f = feather;
			this.tr = color.R;
			this.tg = color.G;
			this.tb = color.B;
			this.ta = color.A;
			// A feather of zero or less stores Double.MaxValue as the marker for a hard edge;
			// otherwise f holds 1/feather.
			if (this.f > 0){
				this.f = 1 / this.f;
			}else{
				this.f = Double.MaxValue;
			}
		}
		public Double Top{
			get{
				return this.top;
			}
		}
		public Double Bottom{
			get{
				return this.bottom;
			}
		}
		public Double Left{
			get{
				return this.left;
			}
		}
		public Double Right{
			get{
				return this.right;
			}
		}
		/// <summary>
		/// Hit test against the projected disk. On a hit it fills result and returns true; on a
		/// miss it returns false before writing anything.
		/// </summary>
		public Boolean Rasterize(Double x, Double y, RenderingPixel result){
			x -= this.tx;
			y -= this.ty;
			var sx2 = x * x + y * y;
			var sx = Math.Sqrt(sx2);
			if (this.r < sx){
				return false;
			}
			if (this.f < Double.MaxValue){
				// Edge falloff: alpha is (1 - d/r)/feather times the color's alpha. For example,
				// feather 0.5 at d/r 0.9 gives 0.2 * A. With a feather below 1, the factor exceeds
				// 1 toward the center.
				sx = (1 - sx * this.ir) * this.f;
				result.A = Util.RoundToEvenByte(sx * this.ta);
			}else{
				result.A = this.ta;
			}
			result.B = this.tb;
			result.G = this.tg;
			result.R = this.tr;
			// Depth is the center Z minus the sphere's surface height at this point, sqrt(r^2 -
			// d^2). It runs from tz - r at the center to tz at the rim.
			result.Depth = this.tz - Math.Sqrt(this.sr2 - sx2);
			return true;
		}
	}
	/// <summary>
	/// Plain field container with no methods. Position starts as a new Vertex, and Color holds no
	/// array until one is assigned.
	/// </summary>
	internal class SphereData {
		public Vertex Position = new Vertex();
		public Single Transparent;
		public Double Radius;
		public Double Disperse;
		public Double Fractal;
		public Byte[] Color;
	}
}
