/*
 * Builds the matrices that place layers and cameras and the perspective projection.
 * TransformLayer3D and TransformLayer2D walk from a layer up its parent chain. For each layer they
 * read position, anchor, scale and rotation from the property dictionary keyed by the layer's item
 * code and append them to the caller's matrix, so the child's transform comes first. The 3D path
 * measures in units where the given width is 1, flips Z, and uses CreateCameraMatrix for cameras
 * and lights. The remaining members are small numeric helpers and a user32 SendMessage import.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Utils;

namespace NiVE2.Plugin.Utils
{
	/// <summary>
	/// 数値と行列のヘルパーです。行列の組み立ては 008 の MatrixUtil と同じ規約です
	/// (プラグインのアセンブリはここから参照できないため)。
	/// </summary>
	internal static class InternalUtils
	{
		[DllImport("user32.dll")]
		public static extern int SendMessage(HandleRef hWnd, int msg, int wParam, int lParam);

		public static double Abs(double v) { return v < 0 ? -v : v; }

		public static float Min(float a, float b) { return a < b ? a : b; }

		public static float Max(float a, float b) { return a > b ? a : b; }

		/// <summary>
		/// A comparison with NaN is false, so these return the second argument: Min(NaN, 1) is 1,
		/// but Min(1, NaN) is NaN.
		/// </summary>
		public static double Min(double a, double b) { return a < b ? a : b; }

		public static double Max(double a, double b) { return a > b ? a : b; }

		public static double Min(double a, double b, double c) { return Min(Min(a, b), c); }

		public static double Max(double a, double b, double c) { return Max(Max(a, b), c); }

		public static double Min(double a, double b, double c, double d) { return Min(Min(a, b), Min(c, d)); }

		public static double Max(double a, double b, double c, double d) { return Max(Max(a, b), Max(c, d)); }

		/// <summary>
		/// Lights count as cameras here, so both get the camera handling in the transforms below.
		/// </summary>
		private static bool IsCamera(ILayer layer)
		{
			return layer.SpecialItemType == SpecialItemType.Camera || layer.SpecialItemType == SpecialItemType.Light;
		}

		/// <summary>
		/// レイヤーとその親の変形を、子から順に行列の後ろへ加えます (幅 1 の単位系、Z は反転)。
		/// </summary>
		public static void TransformLayer3D(ILayer layer, Matrix4D matrix, double width, ReadOnlyDictionary<int, LayerPropertyContainer> property)
		{
			// Set at the end of each step to whether that step's layer, which is the child of the
			// next one, is a camera.
			bool isParentIsCamara = false;
			for (ILayer nowLayer = layer; nowLayer != null; nowLayer = nowLayer.ParentLayer)
			{
				if (nowLayer.HaveVideo || nowLayer.IsImage || nowLayer.IsSpecialItem)
				{
					ReadOnlyDictionary<string, PropertyBase> p = property[nowLayer.ItemCode].LayerProperty;
					if (IsCamera(nowLayer))
					{
						// A camera contributes the inverse of its own camera matrix, built with
						// its parent's matrix as the set-time matrix.
						Matrix4D camera = CreateCameraMatrix(p, width, null, nowLayer.GetParentMatrix3D());
						camera.Invert();
						matrix.Multiple(camera);
					}
					else
					{
						if (isParentIsCamara)
							matrix.Invert();
						Vertex position = ((VertexProperty)p["位置"]).VertexValue;
						Vertex anchor = ((VertexProperty)p["アンカーポイント"]).VertexValue;
						Vertex scale = ((VertexProperty)p["スケール"]).VertexValue;
						// Dividing by width makes the width 1 unit; with a width of 640, an X of
						// 320 becomes 0.5.
						anchor.Multiple(1.0 / width);
						position.Multiple(1.0 / width);
						Matrix4D parentMatrix = nowLayer.GetParentMatrix3D();
						matrix.Translate(-anchor.X, -anchor.Y, anchor.Z);
						if (parentMatrix != null)
						{
							// 親の行列の平行移動は位置に含め、回転と拡大だけを加えます。
							parentMatrix.Invert();
							position.Z = -position.Z;
							position = parentMatrix.Transform(position);
							position.Z = -position.Z;
							parentMatrix.Translate(-parentMatrix[3, 0], -parentMatrix[3, 1], -parentMatrix[3, 2]);
							matrix.Multiple(parentMatrix);
						}
						// Scale is in percent: 50 becomes a factor of 0.5.
						matrix.Scale(scale.X * 0.01, scale.Y * 0.01, scale.Z * 0.01);
						matrix.Rotate(-((RadianProperty)p["X回転"]).Angle, -((RadianProperty)p["Y回転"]).Angle, ((RadianProperty)p["Z回転"]).Angle, true);
						matrix.Translate(position.X, position.Y, -position.Z);
					}
				}
				isParentIsCamara = nowLayer.SpecialItemType == SpecialItemType.Camera;
			}
		}

		/// <summary>
		/// TransformLayer3D の 2D 版 (ピクセル単位)。カメラとライトは目標点をアンカーにし、拡大しません。
		/// </summary>
		public static void TransformLayer2D(ILayer layer, Matrix3D matrix, ReadOnlyDictionary<int, LayerPropertyContainer> property)
		{
			for (ILayer nowLayer = layer; nowLayer != null; nowLayer = nowLayer.ParentLayer)
			{
				if (nowLayer.HaveVideo || nowLayer.IsImage || nowLayer.IsSpecialItem)
				{
					ReadOnlyDictionary<string, PropertyBase> p = property[nowLayer.ItemCode].LayerProperty;
					PointF position = ((VertexProperty)p["位置"]).PointFValue;
					PointF anchor;
					// Cameras and lights keep 100 percent, which is a factor of 1.
					SizeF scale = new SizeF(100, 100);
					if (IsCamera(nowLayer))
						anchor = ((VertexProperty)p["目標点"]).PointFValue;
					else
					{
						anchor = ((VertexProperty)p["アンカーポイント"]).PointFValue;
						scale = ((VertexProperty)p["スケール"]).SizeFValue;
					}
					// A scale within 1e-10 of zero, such as 0 or -1e-11, becomes 1e-10, so the
					// matrix never gets a zero factor.
					if (scale.Width <= 0.0000000001F && scale.Width > -0.0000000001F)
						scale.Width = 0.0000000001F;
					if (scale.Height <= 0.0000000001F && scale.Height > -0.0000000001F)
						scale.Height = 0.0000000001F;
					Matrix3D parentMatrix = nowLayer.GetParentMatrix2D();
					matrix.Translate(-anchor.X, -anchor.Y);
					if (parentMatrix != null)
					{
						// The parent's inverse moves the position into the parent's space; its
						// translation is then removed, so only its rotation and scale are
						// appended.
						parentMatrix.Invert();
						position = parentMatrix.GetPoint(position.X, position.Y);
						parentMatrix.Translate(-parentMatrix.M13, -parentMatrix.M23);
						matrix.Multiply(parentMatrix);
					}
					matrix.Scale(scale.Width / 100, scale.Height / 100);
					matrix.Rotate((float)((RadianProperty)p["Z回転"]).Angle);
					matrix.Translate(position.X, position.Y);
				}
			}
		}

		/// <summary>
		/// カメラ行列: parent × ビュー行列 × カメラの回転。parentSetTimeMatrix は反転され、目標点と位置に掛かります。
		/// </summary>
		public static Matrix4D CreateCameraMatrix(ReadOnlyDictionary<string, PropertyBase> property, double width, Matrix4D parent, Matrix4D parentSetTimeMatrix)
		{
			Vertex target = Vertex.Multiple(((VertexProperty)property["目標点"]).VertexValue, 1.0 / width);
			Vertex position = Vertex.Multiple(((VertexProperty)property["位置"]).VertexValue, 1.0 / width);
			Vertex up = new Vertex(0, 1, 0);
			target.Z *= -1;
			position.Z *= -1;
			if (parent == null)
				parent = new Matrix4D();
			if (parentSetTimeMatrix != null)
			{
				parentSetTimeMatrix.Invert();
				target = parentSetTimeMatrix.Transform(target);
				position = parentSetTimeMatrix.Transform(position);
			}

			Vertex direction = Vertex.Subtract(position, target);
			double length = direction.GetLength();
			// A camera closer to its target than NearZ is pushed out by NearZ along the line from
			// the target. A camera exactly on the target takes +Z as its direction, so its
			// position moves by (0, 0, NearZ).
			if (length < PickerObject.NearZ)
			{
				if (length == 0)
					direction.Z = 1;
				else
					direction.Normalize();
				position.Add(Vertex.Multiple(direction, PickerObject.NearZ));
			}
			else
				direction.Normalize();
			// 視線と上方向が平行なときは位置をずらします。
			if (up.Equals(direction) || up.Equals(Vertex.Multiple(direction, -1.0)))
				position.Add(new Vertex(0, 0, PickerObject.NearZ));

			Matrix4D cameraMatrix = new Matrix4D();
			cameraMatrix.Rotate(((RadianProperty)property["X回転"]).Angle, ((RadianProperty)property["Y回転"]).Angle, ((RadianProperty)property["Z回転"]).Angle, false);
			return Matrix4D.Multiple(parent, Matrix4D.Multiple(Matrix4D.View(position, target, up), cameraMatrix));
		}

		/// <summary>
		/// 透視投影行列 (fovy は度)。w には -z が入ります。
		/// </summary>
		public static Matrix4D Perspective(double fovy, double aspect, double far, double near)
		{
			// Half the vertical field of view in radians; fovy 90 gives pi/4, so f = cot(pi/4) =
			// 1.
			double angle = fovy * 0.5 * Math.PI / 180;
			double f = Math.Cos(angle) / Math.Sin(angle);
			// far comes before near in the arguments; equal values make diff 0 and the third-row
			// terms infinite or NaN.
			double diff = far - near;
			return new Matrix4D(new double[][] {
				new double[] { f / aspect, 0, 0, 0 },
				new double[] { 0, f, 0, 0 },
				new double[] { 0, 0, -(far + near) / diff, -1 },
				new double[] { 0, 0, -2 * near * far / diff, 0 }
			});
		}
	}
}
