using System;
using System.Collections.Generic;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;

namespace NiVE2.Plugin.Property
{
	/// <summary>
	/// 真偽値プロパティの設定値
	/// </summary>
	[Serializable]
	public class BooleanProperty : PropertyBase
	{
		/// <summary>
		/// Boolean の値
		/// </summary>
		bool v;

		/// <summary>
		/// BooleanProperty クラスの新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="name">プロパティ名</param>
		/// <param name="value">Boolean の値</param>
		public BooleanProperty(string name, bool value)
			:base(name)
		{
			v = value;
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
			set { v = (bool)value; }
		}

		/// <summary>
		/// スクリプトが取得/更新するプロパティ値
		/// </summary>
		public override object ScriptValue {
			get { return v; }
			set { v = (bool)value; }
		}
		
		/// <summary>
		/// Boolean の値
		/// </summary>
		public bool Boolean
		{
			get { return v; }
			set { v = value; }
		}

		/// <value>サポート補間タイプ</value>
		public override PropertyInterpolationType SupportInterpolationType {
			get { return PropertyInterpolationType.Fixed; }
		}

		/// <summary>
		/// キーフレームを元に値を補間します。
		/// </summary>
		/// <param name="keyFrame">キーフレーム</param>
		/// <param name="time">時間</param>
		/// <returns>補間値</returns>
		public override PropertyBase Interpolation(KeyFrame[] keyFrame, double time)
		{
			// This is step interpolation only: the latest keyframe at or before time is used, and
			// the first keyframe is used before any of them. keyFrame must not be empty.
			KeyFrame start = Array.FindLast(keyFrame, x => x.Time <= time);
			
			if (start != null) {
				return start.Property.Copy();
			}
			
			return keyFrame[0].Property.Copy();
		}

		/// <summary>
		/// プロパティのディープコピー
		/// </summary>
		/// <returns>プロパティのコピー</returns>
		public override PropertyBase Copy()
		{
			return new BooleanProperty(PropertyName, v);
		}
		
		/// <summary>
		/// 等しいクラスかを調べ、設定値にコピーします
		/// </summary>
		/// <param name="property">プロパティ</param>
		/// <returns>コピーした結果のプロパティ</returns>
		public override PropertyBase PasteProperty(PropertyBase property)
		{
			BooleanProperty np = property as BooleanProperty;
			if (np != null)
			{
				return new BooleanProperty(PropertyName, np.Boolean);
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
				BooleanProperty np = property[i] as BooleanProperty;
				if (np != null)
				{
					list.Add(new BooleanProperty(PropertyName, np.Boolean));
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
		/// 引数に指定した BooleanProperty オブジェクトが、現在の BooleanProperty オブジェクトと等しいかどうかを判断します。
		/// </summary>
		/// <param name="obj">BooleanPropertyオブジェクト</param>
		/// <returns>指定した Object が、現在の Object と同じ値を持つ場合は true。それ以外の場合は false。</returns>
		public override bool Equals(PropertyBase obj) {
			// Equality compares only the value; the property name is ignored.
			return ((obj is BooleanProperty) && this.v == ((BooleanProperty)obj).Boolean);
		}

		/// <summary>
		/// 引数に指定した BooleanProperty オブジェクトが、現在の BooleanProperty オブジェクトと等しいかどうかを判断します。
		/// </summary>
		/// <param name="obj">BooleanPropertyオブジェクト</param>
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
		/// 現在のBooleanPropertyが表現する文字列を返します。
		/// </summary>
		/// <returns>プロパティ</returns>
		public override string ToString() {
			return v.ToString();
		}
		
		/// <summary>
		/// bool型への明示的な型変換
		/// </summary>
		/// <param name="property">プロパティ</param>
		/// <returns>bool型</returns>
		public static explicit operator bool(BooleanProperty property)
		{
			return property.Boolean;
		}
	}
}
