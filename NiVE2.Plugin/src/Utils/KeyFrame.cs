/*
 * Holds a time, a property value and an interpolation type for one animation point. The time is
 * rounded on every write, and the constructor replaces an unsupported type with one the property
 * supports.
 */
using System;

namespace NiVE2.Plugin.Utils
{
    /// <summary>
    /// キーフレームを表します。
    /// </summary>
    [Serializable()]
    public class KeyFrame
    {
        private double t;
        private Interface.PropertyBase pr;
        private PropertyInterpolationType tp;

        /// <summary>
        /// 指定した時間、プロパティ、補間方法でオブジェクトを初期化します。
        /// </summary>
        /// <param name="time">補間の基準となる時間を指定します。</param>
        /// <param name="property">補間の基で使用するプロパティを指定します。</param>
        /// <param name="type">プロパティの補間方法を指定します。</param>
        public KeyFrame(double time, NiVE2.Plugin.Interface.PropertyBase property, PropertyInterpolationType type)
        {
            // Rounds to MinimumTimeDigit digits with banker's rounding, so Time and equality
            // checks always use the rounded value.
            t = Math.Round(time, NiVE2.Utils.ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven);
            pr = property;
            PropertyInterpolationType property_support = property.SupportInterpolationType;

            // Keeps the requested type if it shares any flag with what the property supports.
            // Otherwise it tries Liner, then CatmullRom, then Fixed. For example, asking for Liner
            // on a Fixed-only property yields Fixed.
            if ((property_support & type) != PropertyInterpolationType.None)
            {
                tp = type;
            }
            else if ((property_support & PropertyInterpolationType.Liner) == PropertyInterpolationType.Liner)
            {
                tp = PropertyInterpolationType.Liner;
            }
            else if ((property_support & PropertyInterpolationType.CatmullRom) == PropertyInterpolationType.CatmullRom)
            {
                tp = PropertyInterpolationType.CatmullRom;
            }
            else
            {
                tp = PropertyInterpolationType.Fixed;
            }
        }

        /// <summary>
        /// キーフレームの時間を取得または設定します。
        /// </summary>
        public double Time
        {
            get { return t; }
            set { t = Math.Round(value, NiVE2.Utils.ReferenceData.MinimumTimeDigit, MidpointRounding.ToEven); }
        }

        /// <summary>
        /// このキーフレームで使用されるプロパティを取得または設定します。
        /// </summary>
        public Interface.PropertyBase Property
        {
            get { return pr; }
            set { pr = value; }
        }

        /// <summary>
        /// この補間フレームで使用する補間方法を取得または設定します。
        /// </summary>
        public PropertyInterpolationType Type
        {
            get { return tp; }
            // Unlike the constructor, this setter doesn't check the value against the property's
            // supported types.
            set { tp = value; }
        }

        /// <summary>
        /// オブジェクトのコピーを生成します。
        /// </summary>
        /// <returns>新しいオブジェクトの参照を返します。</returns>
        public KeyFrame Copy()
        {
            // Goes back through the constructor, so the copy's type is checked again against the
            // copied property's support.
            return new KeyFrame(t, pr.Copy(), tp);
        }

        /// <summary>
        /// オブジェクトが等しいかどうかを判別します。
        /// </summary>
        /// <param name="obj">比較するオブジェクトを指定します。</param>
        /// <returns>指定したオブジェクトが等しい場合は true を、等しくない場合は false を返します。</returns>
        public bool Equals(KeyFrame obj)
        {
            // Compares time, type and property by value. The Equals(object) override below uses
            // reference equality, so only this overload compares contents.
            return this.t == obj.Time && this.tp == obj.Type && this.pr.Equals(obj.Property);
        }

        /// <summary>
        /// オブジェクトが等しいかどうかを判別します。
        /// </summary>
        /// <param name="obj">比較するオブジェクトを指定します。</param>
        /// <returns>指定したオブジェクトが等しい場合は true を、等しくない場合は false を返します。</returns>
        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        /// <summary>
        /// 特定の型のハッシュ関数として機能します。
        /// </summary>
        /// <returns>現在の System.Object のハッシュ コード。</returns>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// オブジェクトを文字列で表現します。
        /// </summary>
        /// <returns>オブジェクトを表す文字列を返します。</returns>
        public override string ToString()
        {
            return base.ToString();
        }
    }
}
