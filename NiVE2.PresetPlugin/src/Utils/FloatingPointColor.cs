/*
 * Holds an RGB colour as three floats, nominally 0 to 1, so that chains of multiplications and
 * additions keep fractional precision until the result is rounded back to an 8-bit
 * System.Drawing.Color. It is a class, so assignment shares one mutable instance, while Copy gives
 * an independent one. The arithmetic methods change the instance in place and do not clamp, so
 * channels may leave 0 to 1 until Clip runs, and ToColor clips the instance itself before
 * converting. Alpha is not stored: conversion from Color drops it and ToColor always produces
 * alpha 255.
 */
using System;
using System.Drawing;
namespace NiVE2.PresetPlugin.Utils {
    /// <summary>
    /// この構造体はRGBをそれぞれ単精度浮動小数点数で表現します。
    /// <para />
    /// 他の色関係の構造体と相互に変換することが出来ます。
    /// <para />
    /// この色構造体をもとに関数などを使うと水増しを回避し少ない誤差で処理することが出来ます。
    /// </summary>
    /// <remarks>この構造体のコピーは参照コピーになります。</remarks>
    internal class FloatingPointColor {
        public FloatingPointColor() {
        }

        /// <summary>
        /// The factor is 1/255, so a channel byte of 255 maps to about 1f and 128 to about 0.502f;
        /// the source colour's alpha is ignored.
        /// </summary>
        public FloatingPointColor(Color color)
            : this(color.R * 0.00392156862745098f, color.G * 0.00392156862745098f, color.B * 0.00392156862745098f) {
        }

        public FloatingPointColor(float r, float g, float b) {
            this.tb = b;
            this.tg = g;
            this.tr = r;
        }

        /// <summary>
        /// 赤緑青は0~1の範囲で表現します。
        /// </summary>
        public float R {
            get {
                return this.tr;
            }
            set {
                this.tr = value;
            }
        }

        /// <summary>
        /// 赤緑青は0~1の範囲で表現します。
        /// </summary>
        public float G {
            get {
                return this.tg;
            }
            set {
                this.tg = value;
            }
        }

        /// <summary>
        /// 赤緑青は0~1の範囲で表現します。
        /// </summary>
        public float B {
            get {
                return this.tb;
            }
            set {
                this.tb = value;
            }
        }

        /// <summary>
        /// Built through the Color constructor, so each channel is 255 times the 1/255 factor.
        /// </summary>
        public static readonly FloatingPointColor White = new FloatingPointColor(Color.White);

        public static readonly FloatingPointColor Black = new FloatingPointColor(Color.Black);

        /// <summary>
        /// 色を白に設定します
        /// </summary>
        public void SetWhite() {
            this.tr = 1f;
            this.tg = 1f;
            this.tb = 1f;
        }

        /// <summary>
        /// 色を黒にリセットします
        /// </summary>
        public void SetBlack() {
            this.tr = 0f;
            this.tg = 0f;
            this.tb = 0f;
        }

        /// <summary>
        ///  0 ~ 1 の範囲外にあるRGBを 0 ~ 1 の範囲におさめます
        /// </summary>
        public void Clip() {
            // Min then Max clamps each channel to [0, 1]: 1.3 becomes 1, -0.2 becomes 0 and 0.4 is
            // unchanged.
            this.tb = Util.Max(Util.Min(this.tb, 1f), 0f);
            this.tg = Util.Max(Util.Min(this.tg, 1f), 0f);
            this.tr = Util.Max(Util.Min(this.tr, 1f), 0f);
        }

        /// <summary>
        /// 色の明るさを 0 ~ 1 の範囲で取得します
        /// </summary>
        /// <returns></returns>
        public float GetBrightness() {
            // Brightness here is the largest channel, so (0.2, 0.7, 0.5) gives 0.7; the result is
            // not clipped and can exceed 1 before Clip runs.
            return Util.Max(Util.Max(this.tr, this.tg), this.tb);
        }

        /// <summary>
        /// 色をコピーします。
        /// </summary>
        /// <remarks>コピーされた色はこの色と影響しません。</remarks>
        public FloatingPointColor Copy() {
            return new FloatingPointColor(this.tr, this.tg, this.tb);
        }

        /// <summary>
        /// 色を指定した色で精度付き乗算をします。
        /// </summary>
        /// <param name="color">起算する色</param>
        public void Multiple(FloatingPointColor color) {
            // Component-wise product: (1, 0.5, 0.2) times (0.5, 0.5, 1) gives (0.5, 0.25, 0.2);
            // the argument is only read.
            this.tr *= color.R;
            this.tg *= color.G;
            this.tb *= color.B;
        }

        /// <summary>
        /// 色を指定した値で乗算をします。
        /// </summary>
        /// <param name="s">乗算する値</param>
        public void Multiple(float s) {
            this.tr *= s;
            this.tg *= s;
            this.tb *= s;
        }

        /// <summary>
        /// 色を指定した色で加算をします
        /// </summary>
        /// <param name="color">加算する色</param>
        public void Add(FloatingPointColor color) {
            // Sums can go past 1, e.g. 0.8 + 0.5 = 1.3, and the excess remains until Clip or
            // ToColor.
            this.tr += color.R;
            this.tg += color.G;
            this.tb += color.B;
        }

        /// <summary>
        /// この構造体をColor構造体にして取得します
        /// </summary>
        /// <returns>Color 構造体に変換された色</returns>
        public Color ToColor() {
            // Clip writes back into this instance, so R, G and B read after ToColor return the
            // clamped values.
            this.Clip();
            // Each clamped channel is scaled to the 0–255 range and rounded by
            // Util.RoundToEvenByte; alpha is fixed at 255.
            return Color.FromArgb(255, (int)Util.RoundToEvenByte(this.tr * 255f), (int)Util.RoundToEvenByte(this.tg * 255f), (int)Util.RoundToEvenByte(this.tb * 255f));
        }

        /// <summary>
        /// 同一性の判断をします
        /// </summary>
        public bool Equals(FloatingPointColor obj) {
            // Exact float comparison, so colours that differ only by rounding error compare
            // unequal; a null argument throws NullReferenceException when obj.R is read.
            return this.tr == obj.R && this.tg == obj.G && this.tb == obj.B;
        }

        /// <summary>
        /// 同一性の判断をします
        /// </summary>
        public override bool Equals(object obj) {
            // The is test is false for null, so Equals(null) returns false here.
            if (!(obj is FloatingPointColor)) {
                return false;
            }

            FloatingPointColor floatingPointval = (FloatingPointColor)obj;
            return this.Equals(floatingPointval);
        }

        /// <summary>
        /// 文字列に変換します
        /// </summary>
        public override string ToString() {
            return this.tr.ToString() + ", " + this.tg.ToString() + ", " + this.tb.ToString();
        }

        /// <summary>
        /// ハッシュ コード.
        /// </summary>
        public override int GetHashCode() {
            // The hash comes from object identity, not from the channel values.
            return base.GetHashCode();
        }

        /// <summary>
        /// Backing fields for B, G and R; the setters store any float with no range check.
        /// </summary>
        private float tb;

        private float tg;

        private float tr;
    }
}
