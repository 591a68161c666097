using System;
using System.Drawing;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;

namespace NiVE2.Plugin.Property
{
	/// <summary>
	/// ベクトルプロパティの設定値
	/// </summary>
	[Serializable]
	public class VertexProperty : PropertyBase
	{
		/// <summary>
		/// ベクトルの値
		/// </summary>
		Vertex v = new Vertex();

		/// <summary>
		/// プロパティの最大値
		/// </summary>
		Vertex max = new Vertex();

		/// <summary>
		/// プロパティの最小値
		/// </summary>
		Vertex min = new Vertex();

		/// <summary>
		/// VertexProperty クラスの新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="name">プロパティ名</param>
		/// <param name="value">ベクトルの値</param>
		/// <param name="maxValue">プロパティの最大値</param>
		/// <param name="minValue">プロパティの最小値</param>
		public VertexProperty(string name, Vertex value, Vertex maxValue, Vertex minValue)
			:base(name)
		{
			// The bounds are stored as given and the value is not clamped here; only the X, Y and
			// Z setters and the paste and load paths clamp against them.
			v = value;
			max = maxValue;
			min = minValue;
		}
		
		/// <summary>
		/// VertexProperty クラスの新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="name">プロパティ名</param>
		/// <param name="value">ベクトルの値</param>
		/// <param name="maxValue">プロパティの最大値</param>
		/// <param name="minValue">プロパティの最小値</param>
		public VertexProperty(string name, Vertex value, double maxValue, double minValue)
			:base(name)
		{
			v = value;
			// A single scalar bound applies to all three axes, so Z gets the same range as X and
			// Y.
			max = new Vertex(maxValue, maxValue, maxValue);
			min = new Vertex(minValue, minValue, minValue);
		}
		
		/// <summary>
		/// ベクトル設定
		/// </summary>
		/// <param name="name">プロパティ名</param>
		/// <param name="value">ベクトルの値</param>
		/// <param name="maxValue">プロパティの最大値</param>
		/// <param name="minValue">プロパティの最小値</param>
		public VertexProperty(string name, PointF value, PointF maxValue, PointF minValue)
			:base(name)
		{
			// Two-dimensional inputs always set Z to 0, and the Z bounds are 0 as well, so any
			// later write to Z is clamped to 0.
			v = new Vertex(value.X, value.Y, 0);
			max = new Vertex(maxValue.X, maxValue.Y, 0);
			min = new Vertex(minValue.X, minValue.Y, 0);
		}

		/// <summary>
		/// VertexProperty クラスの新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="name">プロパティ名</param>
		/// <param name="value">ベクトルの値</param>
		/// <param name="maxValue">プロパティの最大値</param>
		/// <param name="minValue">プロパティの最小値</param>
		public VertexProperty(string name, PointF value, double maxValue, double minValue)
			:base(name)
		{
			v = new Vertex(value.X, value.Y, 0);
			// Here the Z range is pinned to 0 even though X and Y share the scalar bounds.
			max = new Vertex(maxValue, maxValue, 0);
			min = new Vertex(minValue, minValue, 0);
		}
		
		/// <summary>
		/// VertexProperty クラスの新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="name">プロパティ名</param>
		/// <param name="value">位置の値</param>
		/// <param name="maxValue">プロパティの最大値</param>
		/// <param name="minValue">プロパティの最小値</param>
		public VertexProperty(string name, Point value, Point maxValue, Point minValue)
			:base(name)
		{
			v = new Vertex(value.X, value.Y, 0);
			max = new Vertex(maxValue.X, maxValue.Y, 0);
			min = new Vertex(minValue.X, minValue.Y, 0);
		}

		/// <summary>
		/// VertexProperty クラスの新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="name">プロパティ名</param>
		/// <param name="value">ベクトルの値</param>
		/// <param name="maxValue">プロパティの最大値</param>
		/// <param name="minValue">プロパティの最小値</param>
		public VertexProperty(string name, Point value, double maxValue, double minValue)
			:base(name)
		{
			v = new Vertex(value.X, value.Y, 0);
			max = new Vertex(maxValue, maxValue, 0);
			min = new Vertex(minValue, minValue, 0);
		}
		
		/// <summary>
		/// VertexProperty クラスの新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="name">プロパティ名</param>
		/// <param name="value">サイズの値</param>
		/// <param name="maxValue">プロパティの最大値</param>
		/// <param name="minValue">プロパティの最小値</param>
		public VertexProperty(string name, SizeF value, SizeF maxValue, SizeF minValue)
			:base(name)
		{
			v = new Vertex(value.Width, value.Height, 0);
			max = new Vertex(maxValue.Width, maxValue.Height, 0);
			min = new Vertex(minValue.Width, minValue.Height, 0);
		}

		/// <summary>
		/// VertexProperty クラスの新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="name">プロパティ名</param>
		/// <param name="value">ベクトルの値</param>
		/// <param name="maxValue">プロパティの最大値</param>
		/// <param name="minValue">プロパティの最小値</param>
		public VertexProperty(string name, SizeF value, double maxValue, double minValue)
			:base(name)
		{
			v = new Vertex(value.Width, value.Height, 0);
			max = new Vertex(maxValue, maxValue, 0);
			min = new Vertex(minValue, minValue, 0);
		}
		
		/// <summary>
		/// VertexProperty クラスの新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="name">プロパティ名</param>
		/// <param name="value">サイズの値</param>
		/// <param name="maxValue">プロパティの最大値</param>
		/// <param name="minValue">プロパティの最小値</param>
		public VertexProperty(string name, Size value, Size maxValue, Size minValue)
			:base(name)
		{
			v = new Vertex(value.Width, value.Height, 0);
			max = new Vertex(maxValue.Width, maxValue.Height, 0);
			min = new Vertex(minValue.Width, minValue.Height, 0);
		}

		/// <summary>
		/// VertexProperty クラスの新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="name">プロパティ名</param>
		/// <param name="value">ベクトルの値</param>
		/// <param name="maxValue">プロパティの最大値</param>
		/// <param name="minValue">プロパティの最小値</param>
		public VertexProperty(string name, Size value, double maxValue, double minValue)
			:base(name)
		{
			v = new Vertex(value.Width, value.Height, 0);
			max = new Vertex(maxValue, maxValue, 0);
			min = new Vertex(minValue, minValue, 0);
		}
		/// <summary>
		/// VertexProperty クラスの新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="value">ベクトルの値</param>
		/// <param name="setting">プロパティの設定値</param>
		public VertexProperty(Vertex value, VertexProperty setting)
			:base(setting.PropertyName)
		{
			// The value and bounds come from different sources; the value is stored as given and
			// not clamped to the bounds taken from setting.
			v = value;
			max = setting.Max;
			min = setting.Min;
		}

		/// <summary>
		/// VertexProperty クラスの新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="value">位置の値</param>
		/// <param name="setting">プロパティの設定値</param>
		public VertexProperty(PointF value, VertexProperty setting)
			:base(setting.PropertyName)
		{
			v = new Vertex(value.X, value.Y, 0);
			max = setting.Max;
			min = setting.Min;
		}
		/// <summary>
		/// VertexProperty クラスの新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="value">位置の値</param>
		/// <param name="setting">プロパティの設定値</param>
		public VertexProperty(Point value, VertexProperty setting)
			:base(setting.PropertyName)
		{
			v = new Vertex(value.X, value.Y, 0);
			max = setting.Max;
			min = setting.Min;
		}
		/// <summary>
		/// VertexProperty クラスの新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="value">サイズの値</param>
		/// <param name="setting">プロパティの設定値</param>
		public VertexProperty(SizeF value, VertexProperty setting)
			:base(setting.PropertyName)
		{
			v = new Vertex(value.Width, value.Height, 0);
			max = setting.Max;
			min = setting.Min;
		}
		/// <summary>
		/// VertexProperty クラスの新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="value">サイズの値</param>
		/// <param name="setting">プロパティの設定値</param>
		public VertexProperty(Size value, VertexProperty setting)
			:base(setting.PropertyName)
		{
			v = new Vertex(value.Width, value.Height, 0);
			max = setting.Max;
			min = setting.Min;
		}
		
		/// <value>このプロパティをスクリプトが利用できる場合true</value>
		public override bool CanUseScript {
			get { return true; }
		}
		
		/// <summary>
		/// プロパティ値を取得/更新する
		/// </summary>
		public override object Value {
			get { return v; }
			// This setter stores the vertex directly with no clamping, unlike ScriptValue and
			// VertexValue, which go through the clamping axis setters.
			set { v = (Vertex)value; }
		}

		/// <summary>
		/// スクリプトが取得/更新するプロパティ値
		/// </summary>
		public override object ScriptValue {
			get { return v; }
			// Values set by a script go through VertexValue, so each axis is clamped to Min and
			// Max.
			set { VertexValue = (Vertex)value; }
		}

		/// <value>サポート補間タイプ</value>
		public override PropertyInterpolationType SupportInterpolationType {
			get { return
					PropertyInterpolationType.Fixed |
					PropertyInterpolationType.Liner |
					PropertyInterpolationType.CatmullRom; }
		}

		/// <summary>
		/// X値
		/// </summary>
		public double X
		{
			get { return v.X; }
			// Min is applied after the cap at Max, so if min.X > max.X the result is min.X. For
			// example, with max 10 and min 0, an input of 15 becomes 10 and an input of -3 becomes
			// 0.
			set { v.X = Math.Max(Math.Min(value, max.X), min.X); }
		}
		
		/// <summary>
		/// Y値
		/// </summary>
		public double Y
		{
			get { return v.Y; }
			set { v.Y = Math.Max(Math.Min(value, max.Y), min.Y); }
		}
		
		/// <summary>
		/// Z値
		/// </summary>
		public double Z
		{
			get { return v.Z; }
			set { v.Z = Math.Max(Math.Min(value, max.Z), min.Z); }
		}
		
		/// <summary>
		/// ベクトルの値
		/// </summary>
		public Vertex VertexValue {
			get { return v; }
			// The axes are assigned one at a time so that each one is clamped on its own.
			set {
				X = value.X;
				Y = value.Y;
				Z = value.Z;
			}
		}

		/// <summary>
		/// 浮動小数座標値
		/// </summary>
		public PointF PointFValue
		{
			get { return new PointF((float)v.X, (float)v.Y); }
			set {
				X = value.X;
				Y = value.Y;
			}
		}
		
		/// <summary>
		/// 座標値
		/// </summary>
		public Point PointValue
		{
			// The int cast truncates toward zero, so 2.7 becomes 2 and -2.7 becomes -2.
			get { return new Point((int)v.X, (int)v.Y); }
			set {
				X = value.X;
				Y = value.Y;
			}
		}
		
		/// <summary>
		/// 浮動小数サイズ値
		/// </summary>
		public SizeF SizeFValue
		{
			get { return new SizeF((float)v.X, (float)v.Y); }
			set {
				X = value.Width;
				Y = value.Height;
			}
		}
		
		/// <summary>
		/// サイズ値
		/// </summary>
		public Size SizeValue
		{
			get { return new Size((int)v.X, (int)v.Y); }
			set {
				X = value.Width;
				Y = value.Height;
			}
		}
		
		/// <summary>
		/// プロパティの最大値
		/// </summary>
		public Vertex Max
		{
			get { return max; }
			set { max = value; }
		}
		
		/// <summary>
		/// プロパティの最小値
		/// </summary>
		public Vertex Min
		{
			get { return min; }
			set { min = value; }
		}

		/// <summary>
		/// キーフレームを元に値を補間します。
		/// </summary>
		/// <param name="keyFrame">キーフレーム</param>
		/// <param name="time">時間</param>
		/// <returns>補間値</returns>
		public override PropertyBase Interpolation(KeyFrame[] keyFrame, double time)
		{
			// This assumes keyFrame is sorted by Time and is not empty; an empty array makes
			// keyFrame[0] throw.
			int eIndex = Array.FindLastIndex(keyFrame, x => x.Time <= time);
			
			// Before the first keyframe the value holds at the first keyframe instead of
			// extrapolating.
			if (eIndex < 0) {
				return keyFrame[0].Property.Copy();
			}

			KeyFrame start = keyFrame[eIndex];
			// The last keyframe, and any type other than Liner or CatmullRom such as Fixed, falls
			// through and returns a copy of the start value.
			if (eIndex < keyFrame.Length - 1) {
				switch (start.Type)
				{
					case PropertyInterpolationType.Liner:
					{
						KeyFrame end = keyFrame[eIndex + 1];
						// Passing this as the setting gives the result this instance's name and
						// bounds; the interpolated value itself is not clamped.
						return new VertexProperty(
							ValueInterpolationMethod.Linear(
								start.Time, ((VertexProperty)start.Property).VertexValue,
								end.Time, ((VertexProperty)end.Property).VertexValue, time), this);
					}
					
					case PropertyInterpolationType.CatmullRom:
					{
						double p1 = start.Time;
						double p2 = keyFrame[eIndex + 1].Time;
						VertexProperty v0 = null, v1 = (VertexProperty)start.Property;
						VertexProperty v2 = (VertexProperty)keyFrame[eIndex + 1].Property, v3 = null;

						// At the ends the missing neighbour is duplicated (v0 = v1 or v3 = v2) so
						// the curve still has four control points.
						if (eIndex > 0) {
							v0 = (VertexProperty)keyFrame[eIndex - 1].Property;
						} else {
							v0 = v1;
						}

						if (eIndex < keyFrame.Length - 2) {
							v3 = (VertexProperty)keyFrame[eIndex + 2].Property;
						} else {
							v3 = v2;
						}
						
						return new VertexProperty(
							ValueInterpolationMethod.CatmullRom(
								v0.VertexValue, v1.VertexValue, v2.VertexValue, v3.VertexValue,
								p1, p2, time), this);
					}
				}
			}
			
			return start.Property.Copy();
		}
		
		/// <summary>
		/// プロパティのディープコピー
		/// </summary>
		/// <returns>プロパティのコピー</returns>
		public override PropertyBase Copy()
		{
			// This returns a copy of the property object, with v, max and min passed straight
			// through to the constructor.
			return new VertexProperty(this.PropertyName, this.v, this.max, this.min);
		}
		
		/// <summary>
		/// 等しいクラスかを調べ、設定値にコピーします
		/// </summary>
		/// <param name="property">プロパティ</param>
		/// <returns>コピーした結果のプロパティ</returns>
		public override PropertyBase PasteProperty(PropertyBase property)
		{
			VertexProperty vp = property as VertexProperty;
			if (vp != null)
			{
				// The source value is clamped to this property's own bounds rather than the bounds
				// of the source, because the pasted result takes on this property's name and
				// range.
				Vertex ver = vp.VertexValue;
				
				if (ver.X > max.X) {
					ver.X = max.X;
				} else if (ver.X < min.X) {
					ver.X = min.X;
				}

				if (ver.Y > max.Y) {
					ver.Y = max.Y;
				} else if (ver.Y < min.Y) {
					ver.Y = min.Y;
				}
				
				if (ver.Z > max.Z) {
					ver.Z = max.Z;
				} else if (ver.Z < min.Z) {
					ver.Z = min.Z;
				}
				
				return new VertexProperty(PropertyName, ver, max, min);
			}
			
			return null;
		}

		/// <summary>
		/// 等しいクラスかを調べ、設定値にコピーします
		/// </summary>
		/// <param name="property">プロパティ</param>
		/// <returns>コピーした結果のプロパティ</returns>
		public override PropertyBase[] PasteProperty(PropertyBase[] property)
		{
			// Entries that are not VertexProperty are dropped, so the result can be shorter than
			// the input.
			System.Collections.Generic.List<PropertyBase> list = new System.Collections.Generic.List<PropertyBase>();
			for (int i = 0; i < property.Length; i++) {
				VertexProperty vp = property[i] as VertexProperty;
				if (vp != null)
				{
					Vertex ver = vp.VertexValue;

					if (ver.X > max.X) {
						ver.X = max.X;
					} else if (ver.X < min.X) {
						ver.X = min.X;
					}

					if (ver.Y > max.Y) {
						ver.Y = max.Y;
					} else if (ver.Y < min.Y) {
						ver.Y = min.Y;
					}
					
					if (ver.Z > max.Z) {
						ver.Z = max.Z;
					} else if (ver.Z < min.Z) {
						ver.Z = min.Z;
					}
					
					list.Add(new VertexProperty(PropertyName, ver, max, min));
				}
			}
			return list.ToArray();
		}

		/// <summary>
		/// プロパティを読み込むときに設定値を読み込んだ値に対して補正する
		/// </summary>
		/// <param name="property">プロパティ</param>
		/// <returns>補正値</returns>
		public override PropertyBase ValidateLoadProperty(PropertyBase property)
		{
			// property must be a VertexProperty, otherwise vp is null and the next line throws.
			VertexProperty vp = property as VertexProperty;
			Vertex ver = vp.VertexValue;

			if (ver.X > max.X) {
				ver.X = max.X;
			} else if (ver.X < min.X) {
				ver.X = min.X;
			}

			if (ver.Y > max.Y) {
				ver.Y = max.Y;
			} else if (ver.Y < min.Y) {
				ver.Y = min.Y;
			}
			
			if (ver.Z > max.Z) {
				ver.Z = max.Z;
			} else if (ver.Z < min.Z) {
				ver.Z = min.Z;
			}
			
			// This writes back through VertexValue, so the clamping happens a second time, and the
			// incoming object itself is modified and returned.
			vp.VertexValue = ver;
			
			return vp;
		}

		/// <summary>
		/// 引数に指定した VertexProperty オブジェクトが、現在の VertexProperty オブジェクトと等しいかどうかを判断します。
		/// </summary>
		/// <param name="obj">VertexPropertyオブジェクト</param>
		/// <returns>指定した Object が、現在の Object と同じ値を持つ場合は true。それ以外の場合は false。</returns>
		public override bool Equals(PropertyBase obj) {
			// Only the value is compared; the name and the bounds are ignored.
			return ((obj is VertexProperty) && this.v.Equals(((VertexProperty)obj).VertexValue));
		}

		/// <summary>
		/// 引数に指定した VertexProperty オブジェクトが、現在の VertexProperty オブジェクトと等しいかどうかを判断します。
		/// </summary>
		/// <param name="obj">VertexPropertyオブジェクト</param>
		/// <returns>指定した Object が、現在の Object と同じ値を持つ場合は true。それ以外の場合は false。</returns>
		public override bool Equals(object obj) {
			return ((obj is PropertyBase) && this.Equals((PropertyBase)obj));
		}

		/// <summary>
		/// 特定の型のハッシュ関数として機能します。
		/// </summary>
		/// <returns>ハッシュ関数</returns>
		public override int GetHashCode() {
			return v.GetHashCode();
		}

		/// <summary>
		/// 現在のVertexPropertyが表現する文字列を返します。
		/// </summary>
		/// <returns>プロパティ</returns>
		public override string ToString() {
			return v.ToString();
		}
		
		/// <summary>
		/// Vertex型への明示的な型変換
		/// </summary>
		/// <param name="value">値</param>
		/// <returns>Vertex型</returns>
		public static explicit operator Vertex(VertexProperty value)
		{
			return value.VertexValue;
		}
		/// <summary>
		/// PointF型への明示的な型変換
		/// </summary>
		/// <param name="value">値</param>
		/// <returns>PointF型</returns>
		public static explicit operator PointF(VertexProperty value)
		{
			return value.PointFValue;
		}
		/// <summary>
		/// Point型への明示的な型変換
		/// </summary>
		/// <param name="value">値</param>
		/// <returns>Point型</returns>
		public static explicit operator Point(VertexProperty value)
		{
			return value.PointValue;
		}
		/// <summary>
		/// SizeF型への明示的な型変換
		/// </summary>
		/// <param name="value">値</param>
		/// <returns>SizeF型</returns>
		public static explicit operator SizeF(VertexProperty value)
		{
			return value.SizeFValue;
		}
		/// <summary>
		/// Size型への明示的な型変換
		/// </summary>
		/// <param name="value">値</param>
		/// <returns>Size型</returns>
		public static explicit operator Size(VertexProperty value)
		{
			return value.SizeValue;
		}
	}
}
