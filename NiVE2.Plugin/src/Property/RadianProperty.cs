/*
 * Stores an angle in degrees as whole turns (rot) plus a remainder (ang), and re-normalizes the
 * pair through CheckValue after each public constructor call and each setter. Value, ScriptValue,
 * ToAngle, Equals and GetHashCode all work on the total rot * 360 + ang. Keyframe interpolation
 * also runs on that total, so a span from 0:0 to 2:0 sweeps through two full turns rather than
 * standing still.
 */
using System;
using System.Collections.Generic;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;

namespace NiVE2.Plugin.Property
{
	/// <summary>
	/// 角度プロパティの設定値
	/// </summary>
	[Serializable]
	public class RadianProperty : PropertyBase
	{
		/// <summary>
		/// 周回の値
		/// </summary>
		int rot;

		/// <summary>
		/// 角度の値
		/// </summary>
		double ang;
		
		/// <summary>
		/// RadianProperty クラスの新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="name">プロパティ名</param>
		/// <param name="rotation">周回</param>
		/// <param name="angle">角度</param>
		public RadianProperty(string name, int rotation = 0, double angle = 0)
			:base(name)
		{
			rot = rotation;
			ang = angle;
			CheckValue();
		}

		/// <summary>
		/// Copy constructor; it skips CheckValue because the source pair is already normalized.
		/// </summary>
		RadianProperty(RadianProperty r)
			:base(r.PropertyName)
		{
			rot = r.Rotation;
			ang = r.Angle;
		}
		
		/// <value>このプロパティをスクリプトが利用できる場合true</value>
		public override bool CanUseScript {
			get { return true; }
		}
		
		/// <summary>
		/// プロパティ値を取得/更新する
		/// </summary>
		public override object Value {
			get { return rot * 360d + ang; }
			set {
				// Zeroing rot makes the incoming value the whole total, which CheckValue then
				// splits. For example, 730 becomes 2 turns and 10 degrees.
				rot = 0;
				ang = (double)value;
				CheckValue();
			}
		}

		/// <summary>
		/// スクリプトが取得/更新するプロパティ値
		/// </summary>
		public override object ScriptValue {
			get { return ToAngle(); }
			set {
				rot = 0;
				ang = (double)value;
				CheckValue();
			}
		}

		/// <value>サポート補間タイプ</value>
		public override PropertyInterpolationType SupportInterpolationType {
			get { return
					PropertyInterpolationType.Fixed |
					PropertyInterpolationType.Liner |
					PropertyInterpolationType.CatmullRom; }
		}
		
		/// <summary>
		/// 周回
		/// </summary>
		public int Rotation
		{
			get { return rot; }
			// The current ang is kept and only the sum is re-split. For example, ang = -90 with
			// Rotation set to 2 gives a total of 630, which becomes rot 1, ang 270.
			set {
				rot = value;
				CheckValue();
			}
		}
		
		/// <summary>
		/// 角度
		/// </summary>
		public double Angle
		{
			get { return ang; }
			set {
				ang = value;
				CheckValue();
			}
		}
		
		/// <summary>
		/// 角度の値に変換します。
		/// </summary>
		/// <returns>角度</returns>
		public double ToAngle() {
			return rot * 360d + ang;
		}
		
		/// <summary>
		/// キーフレームを元に値を補間します。
		/// </summary>
		/// <param name="keyFrame">キーフレーム</param>
		/// <param name="time">時間</param>
		/// <returns>補間値</returns>
		public override PropertyBase Interpolation(KeyFrame[] keyFrame, double time)
		{
			// Picks the last keyframe at or before time; the neighbour pairing below treats the
			// array as ordered by Time.
			int eIndex = Array.FindLastIndex(keyFrame, x => x.Time <= time);
			
			// A time before every keyframe holds the first keyframe's value, and an empty array
			// throws here.
			if (eIndex < 0) {
				return keyFrame[0].Property.Copy();
			}

			KeyFrame start = keyFrame[eIndex];
			// Liner and CatmullRom apply only when a next keyframe exists; the last keyframe, and
			// any other type, fall through to a plain copy of start.
			if (eIndex < keyFrame.Length - 1) {
				switch (start.Type)
				{
					case PropertyInterpolationType.Liner:
					{
						KeyFrame end = keyFrame[eIndex + 1];
						// The result takes this property's name with rot 0, and the constructor's
						// CheckValue splits the interpolated total back into turns.
						return new RadianProperty(PropertyName, 0,
							ValueInterpolationMethod.Linear(
								start.Time, ((RadianProperty)start.Property).ToAngle(),
								end.Time, ((RadianProperty)end.Property).ToAngle(), time));
					}
					
					case PropertyInterpolationType.CatmullRom:
					{
						double p1 = start.Time;
						double p2 = keyFrame[eIndex + 1].Time;
						RadianProperty v0 = null, v1 = (RadianProperty)start.Property;
						RadianProperty v2 = (RadianProperty)keyFrame[eIndex + 1].Property, v3 = null;

						// At the ends of the array the missing outer control points reuse the
						// nearest segment endpoint, so the curve still has four points.
						if (eIndex > 0) {
							v0 = (RadianProperty)keyFrame[eIndex - 1].Property;
						} else {
							v0 = v1;
						}

						if (eIndex < keyFrame.Length - 2) {
							v3 = (RadianProperty)keyFrame[eIndex + 2].Property;
						} else {
							v3 = v2;
						}
						
						return new RadianProperty(PropertyName, 0,
							ValueInterpolationMethod.CatmullRom(
								v0.ToAngle(), v1.ToAngle(), v2.ToAngle(), v3.ToAngle(),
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
			return new RadianProperty(this);
		}
		
		/// <summary>
		/// 等しいクラスかを調べ、設定値にコピーします
		/// </summary>
		/// <param name="property">プロパティ</param>
		/// <returns>コピーした結果のプロパティ</returns>
		public override PropertyBase PasteProperty(PropertyBase property)
		{
			RadianProperty rp = property as RadianProperty;
			if (rp != null)
			{
				return new RadianProperty(PropertyName, rp.Rotation, rp.Angle);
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
				RadianProperty rp = property[i] as RadianProperty;
				if (rp != null)
				{
					list.Add(new RadianProperty(PropertyName, rp.Rotation, rp.Angle));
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
		/// 引数に指定した RadianProperty オブジェクトが、現在の RadianProperty オブジェクトと等しいかどうかを判断します。
		/// </summary>
		/// <param name="obj">RadianPropertyオブジェクト</param>
		/// <returns>指定した Object が、現在の Object と同じ値を持つ場合は true。それ以外の場合は false。</returns>
		public override bool Equals(PropertyBase obj) {
			// Values with the same total are equal, which keeps this consistent with GetHashCode.
			return ((obj is RadianProperty) && this.ToAngle() == ((RadianProperty)obj).ToAngle());
		}

		/// <summary>
		/// 引数に指定した RadianProperty オブジェクトが、現在の RadianProperty オブジェクトと等しいかどうかを判断します。
		/// </summary>
		/// <param name="obj">RadianPropertyオブジェクト</param>
		/// <returns>指定した Object が、現在の Object と同じ値を持つ場合は true。それ以外の場合は false。</returns>
		public override bool Equals(object obj) {
			return ((obj is PropertyBase) && this.Equals((PropertyBase)obj));
		}

		/// <summary>
		/// 特定の型のハッシュ関数として機能します。
		/// </summary>
		/// <returns>ハッシュ関数</returns>
		public override int GetHashCode() {
			return ToAngle().GetHashCode();
		}

		/// <summary>
		/// 現在のRadianPropertyが表現する文字列を返します。
		/// </summary>
		/// <returns>プロパティ</returns>
		public override string ToString() {
			// Formats as "turns:degrees", using the round-trip "R" format so the remainder keeps
			// full double precision.
			return rot.ToString() + ":" + ang.ToString("R");
		}
		
		/// <summary>
		/// double型への明示的な型変換
		/// </summary>
		/// <param name="value">値</param>
		/// <returns>double型</returns>
		public static explicit operator double(RadianProperty value)
		{
			return value.ToAngle();
		}
		
		/// <summary>
		/// プロパティ値の検証
		/// </summary>
		void CheckValue()
		{
			// A positive total floors and any other total ceils, so ang always takes the sign of
			// the total. For example, 730 gives 2 and 10, and -450 gives -1 and -90.
			double angle = rot * 360d + ang;
			if (angle > 0) {
				rot = (int)Math.Floor(angle / 360d);
			} else {
				rot = (int)Math.Ceiling(angle / 360d);
			}
			// The subtraction runs in decimal to keep double rounding residue out of the
			// remainder. The decimal conversion throws OverflowException for NaN, infinity or
			// magnitudes beyond decimal's range.
			ang = Convert.ToDouble(new decimal(angle) - new decimal(rot * 360d));
		}
	}
}
