using System;
using System.Drawing;
using System.Collections.Generic;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;

namespace NiVE2.Plugin.Property
{
	/// <summary>
	/// 色プロパティの設定値
	/// </summary>
	[Serializable]
	public class ColorProperty : PropertyBase
	{
		/// <summary>
		/// 色の値
		/// </summary>
		Color c = new Color();

		/// <summary>
		/// ColorProperty クラスの新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="name">プロパティ名</param>
		/// <param name="color">色の値</param>
		public ColorProperty(string name, Color color)
			:base(name)
		{
			c = color;
		}

		/// <summary>
		/// プロパティ値を取得/更新する
		/// </summary>
		public override object Value {
			get { return c; }
			set { c = (Color)value; }
		}

		/// <summary>
		/// 色の値
		/// </summary>
		public Color Color
		{
			get { return c; }
			set { c = value; }
		}

		/// <summary>
		/// Rの値
		/// </summary>
		public byte R
		{
			get { return c.R; }
			// Color is immutable, so changing one channel means building a new Color from the
			// other three.
			set { c = Color.FromArgb(c.A, value, c.G, c.B); }
		}
		
		/// <summary>
		/// Gの値
		/// </summary>
		public byte G
		{
			get { return c.G; }
			set { c = Color.FromArgb(c.A, c.R, value, c.B); }
		}
		
		/// <summary>
		/// Bの値
		/// </summary>
		public byte B
		{
			get { return c.B; }
			set { c = Color.FromArgb(c.A, c.R, c.G, value); }
		}
		
		/// <summary>
		/// 不透明度の値
		/// </summary>
		public byte A
		{
			get { return c.A; }
			set { c = Color.FromArgb(value, c.R, c.G, c.B); }
		}
		
		/// <value>サポート補間タイプ</value>
		public override PropertyInterpolationType SupportInterpolationType {
			get { return
					PropertyInterpolationType.Fixed |
					PropertyInterpolationType.Liner |
					PropertyInterpolationType.CatmullRom; }
		}

		/// <summary>
		/// キーフレームを元に値を補間します。
		/// </summary>
		/// <param name="keyFrame">キーフレーム</param>
		/// <param name="time">時間</param>
		/// <returns>補間値</returns>
		public override PropertyBase Interpolation(KeyFrame[] keyFrame, double time)
		{
			int eIndex = Array.FindLastIndex(keyFrame, x => x.Time <= time);
			
			if (eIndex < 0) {
				return keyFrame[0].Property.Copy();
			}

			KeyFrame start = keyFrame[eIndex];
			if (eIndex < keyFrame.Length - 1) {
				switch (start.Type)
				{
					case PropertyInterpolationType.Liner:
					{
						KeyFrame end = keyFrame[eIndex + 1];
						// The name comes from the start keyframe's property, not from this
						// instance.
						return new ColorProperty(
							start.Property.PropertyName,
							ValueInterpolationMethod.Linear(
								start.Time, ((ColorProperty)start.Property).Color,
								end.Time, ((ColorProperty)end.Property).Color, time));
					}
					
					case PropertyInterpolationType.CatmullRom:
					{
						double p1 = start.Time;
						double p2 = keyFrame[eIndex + 1].Time;
						ColorProperty v0 = null, v1 = (ColorProperty)start.Property;
						ColorProperty v2 = (ColorProperty)keyFrame[eIndex + 1].Property, v3 = null;

						// At the ends the missing neighbour is duplicated so there are always four
						// control points.
						if (eIndex > 0) {
							v0 = (ColorProperty)keyFrame[eIndex - 1].Property;
						} else {
							v0 = v1;
						}

						if (eIndex < keyFrame.Length - 2) {
							v3 = (ColorProperty)keyFrame[eIndex + 2].Property;
						} else {
							v3 = v2;
						}
						
						return new ColorProperty(
							start.Property.PropertyName,
							ValueInterpolationMethod.CatmullRom(
								v0.Color, v1.Color, v2.Color, v3.Color,
								p1, p2, time));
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
			return new ColorProperty(PropertyName, c);
		}
		
		/// <summary>
		/// 等しいクラスかを調べ、設定値にコピーします
		/// </summary>
		/// <param name="property">プロパティ</param>
		/// <returns>コピーした結果のプロパティ</returns>
		public override PropertyBase PasteProperty(PropertyBase property)
		{
			ColorProperty np = property as ColorProperty;
			if (np != null)
			{
				return new ColorProperty(PropertyName, np.Color);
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
			List<PropertyBase> list = new List<PropertyBase>();
			for (int i = 0; i < property.Length; i++) {
				ColorProperty np = property[i] as ColorProperty;
				if (np != null)
				{
					list.Add(new ColorProperty(PropertyName, np.Color));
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
			return property;
		}

		/// <summary>
		/// 引数に指定した ColorProperty オブジェクトが、現在の ColorProperty オブジェクトと等しいかどうかを判断します。
		/// </summary>
		/// <param name="obj">ColorPropertyオブジェクト</param>
		/// <returns>指定した Object が、現在の Object と同じ値を持つ場合は true。それ以外の場合は false。</returns>
		public override bool Equals(PropertyBase obj) {
			// Color's == operator also compares the name and known-colour state, so a named colour
			// and an ARGB colour with the same channels can compare as not equal.
			return ((obj is ColorProperty) && ((ColorProperty)obj).Color == this.c);
		}

		/// <summary>
		/// 引数に指定した ColorProperty オブジェクトが、現在の ColorProperty オブジェクトと等しいかどうかを判断します。
		/// </summary>
		/// <param name="obj">ColorPropertyオブジェクト</param>
		/// <returns>指定した Object が、現在の Object と同じ値を持つ場合は true。それ以外の場合は false。</returns>
		public override bool Equals(object obj) {
			return ((obj is PropertyBase) && this.Equals((PropertyBase)obj));
		}

		/// <summary>
		/// 特定の型のハッシュ関数として機能します。
		/// </summary>
		/// <returns>ハッシュ関数</returns>
		public override int GetHashCode() {
			return c.GetHashCode();
		}

		/// <summary>
		/// 現在のColorPropertyが表現する文字列を返します。
		/// </summary>
		/// <returns>プロパティ</returns>
		public override string ToString() {
			return c.ToString();
		}
	}
}
