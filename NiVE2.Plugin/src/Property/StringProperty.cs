using System;
using System.Collections.Generic;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;

namespace NiVE2.Plugin.Property
{
	/// <summary>
	/// 文字列プロパティの設定値
	/// </summary>
	[Serializable]
	public class StringProperty : PropertyBase
	{
		/// <summary>
		/// 文字列の値
		/// </summary>
		string s = "";

		/// <summary>
		/// StringProperty クラスの新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="name">プロパティ名</param>
		/// <param name="text">文字列</param>
		public StringProperty(string name, string text)
			:base(name)
		{
			// text is stored as given, so s can be null even though the field starts out as an
			// empty string.
			s = text;
		}
		
		/// <value>このプロパティをスクリプトが利用できる場合true</value>
		public override bool CanUseScript {
			get { return true; }
		}

		/// <summary>
		/// プロパティ値を取得/更新する
		/// </summary>
		public override object Value {
			get { return s; }
			set { s = (string)value; }
		}

		/// <summary>
		/// スクリプトが取得/更新するプロパティ値
		/// </summary>
		public override object ScriptValue {
			get { return s; }
			set { s = (string)value; }
		}
		
		/// <summary>
		/// 文字列の値
		/// </summary>
		public string Text
		{
			get { return s; }
			set { s = value; }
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
			return new StringProperty(PropertyName, s);
		}
		
		/// <summary>
		/// 等しいクラスかを調べ、設定値にコピーします
		/// </summary>
		/// <param name="property">プロパティ</param>
		/// <returns>コピーした結果のプロパティ</returns>
		public override PropertyBase PasteProperty(PropertyBase property)
		{
			StringProperty np = property as StringProperty;
			if (np != null)
			{
				return new StringProperty(PropertyName, np.Text);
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
				// Entries of any other property type are skipped, so the result may be shorter
				// than the input.
				StringProperty np = property[i] as StringProperty;
				if (np != null)
				{
					list.Add(new StringProperty(PropertyName, np.Text));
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
		/// 引数に指定した StringProperty オブジェクトが、現在の StringProperty オブジェクトと等しいかどうかを判断します。
		/// </summary>
		/// <param name="obj">StringPropertyオブジェクト</param>
		/// <returns>指定した Object が、現在の Object と同じ値を持つ場合は true。それ以外の場合は false。</returns>
		public override bool Equals(PropertyBase obj) {
			// If s is null, both Equals and GetHashCode throw.
			return ((obj is StringProperty) && this.s.Equals(((StringProperty)obj).Text));
		}

		/// <summary>
		/// 引数に指定した StringProperty オブジェクトが、現在の StringProperty オブジェクトと等しいかどうかを判断します。
		/// </summary>
		/// <param name="obj">StringPropertyオブジェクト</param>
		/// <returns>指定した Object が、現在の Object と同じ値を持つ場合は true。それ以外の場合は false。</returns>
		public override bool Equals(object obj) {
			return ((obj is PropertyBase) && this.Equals((PropertyBase)obj));
		}

		/// <summary>
		/// 特定の型のハッシュ関数として機能します。
		/// </summary>
		/// <returns>ハッシュ関数</returns>
		public override int GetHashCode() {
			return s.GetHashCode();
		}

		/// <summary>
		/// 現在のStringPropertyが表現する文字列を返します。
		/// </summary>
		/// <returns>プロパティ</returns>
		public override string ToString() {
			return s;
		}
		
		/// <summary>
		/// string型への明示的な型変換
		/// </summary>
		/// <param name="value">値</param>
		/// <returns>string型</returns>
		public static explicit operator string(StringProperty value)
		{
			return value.Text;
		}
	}
}
