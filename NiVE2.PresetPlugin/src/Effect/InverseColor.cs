/*
 * Inverts colors inside a video frame's region of interest, either in all of RGB, in one channel
 * of RGB, HLS or YIQ, or in alpha alone, and mixes the result with the original by an opacity
 * percentage. ProcessingImage looks up by name the two properties declared in GetDefaultProperty,
 * and the index chosen in "色空間" selects a switch case. It edits the frame's byte array in place
 * and reads each pixel as blue, green, red and alpha bytes. The switch appears twice, once run per
 * row through Parallel.For and once as plain loops, so any change to a case has to be made in
 * both.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Interface;
using NiVE2.Utils;
using NiVE2.Drawing;
using NiVE2.Utils.Threading;
using NiVE2.PresetPlugin.Utils;

namespace NiVE2.PresetPlugin.Effect
{
    /// <summary>
    /// 反転
    /// </summary>
    public class InverseColor : EffectBase
    {
        #region 基底クラスの実装

        /// <summary>
        /// エフェクト名
        /// </summary>
        public override string PluginName { get { return "反転"; } }

        /// <summary>
        /// 制作者
        /// </summary>
        public override string Author { get { return "Example Author"; } }
        /// <summary>
        /// 外部リンク情報
        /// </summary>
        public override string InfoLink { get { return ""; } }
        /// <summary>
        /// エフェクトに関する短い説明
        /// </summary>
        public override string Description { get { return "指定した色空間で色を反転します。"; } }
        /// <summary>
        /// 表示カテゴリ
        /// </summary>
        public override string Category { get { return "チャンネル"; } }
        /// <summary>
        /// 音声に効果をつけるかどうか
        /// </summary>
        public override bool IsAudioEffect { get { return false; } }
        /// <summary>
        /// 映像に効果をつけるかどうか
        /// </summary>
        public override bool IsVideoEffect { get { return true; } }

        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="layer">エフェクトを適用するレイヤー</param>
        public override void Initialize(ILayer layer)
        {
        }

        /// <summary>
        /// 内部データをファイルに保存するときに使用
        /// </summary>
        /// <returns>保存するデータ</returns>
        public override object SaveInnerData()
        {
            // The properties alone define the effect, so there is no inner data to save.
            return null;
        }

        /// <summary>
        /// 内部データをファイルから取得するときに使用
        /// </summary>
        /// <param name="data">エフェクトクラスが保存したデータ</param>
        public override void LoadInnerData(object data)
        {
        }

        /// <summary>
        /// プロパティの初期設定を取得
        /// </summary>
        /// <returns>プロパティの初期設定</returns>
        public override PropertyBase[] GetDefaultProperty()
        {
            // The order of these thirteen names fixes the indices the switches test. Index 0,
            // which is all of RGB, is handled by the default case, and index 12 is alpha.
            return new PropertyBase[]
            {
                new SelectableProperty("色空間", 0, new string[] {"RGB","赤","緑","青","HLS","色相","明度","彩度","YIQ","輝度","I色差","Q色差","アルファ"}),
                new NumberProperty("不透明度",100,100,0),
            };
        }

        /// <summary>
        /// プロパティの設定コントロール
        /// </summary>
        /// <returns></returns>
        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]
                       {
                           new SelectablePropertyEditControl("色空間"),
                           new NumberPropertyEditControl("不透明度", 1.0, NumberPropertyEditControlType.Double),
                       };
        }

        /// <summary>
        /// プロパティを設定変更時にROIの補正の必要が出る可能性があるかを調査
        /// </summary>
        /// <param name="roi">元のROI</param>
        /// <param name="property">現在のプロパティ</param>
        /// <param name="time">現在時刻</param>
        /// <returns>補正後のROI</returns>
        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            // Each pixel is changed only where it is, so the ROI needs no adjustment.
            return roi;
        }

        /// <summary>
        /// 映像に効果をつける
        /// </summary>
        /// <param name="image">ソース画像</param>
        /// <param name="property">プロパティ</param>
        /// <param name="roi">処理範囲</param>
        /// <param name="time">現在時刻</param>
        /// <returns>適用後の画像</returns>
        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            // Right and Bottom act as exclusive ends, because the loops run while h < maxy and w <
            // maxx.
            int minx = roi.Interest.Left, miny = roi.Interest.Top, maxx = roi.Interest.Right, maxy = roi.Interest.Bottom;

            int imageWidth = image.Width;
            // Each pixel takes four bytes, so the byte offset of (x, y) is (y * imageWidth + x) *
            // 4, which the loops write as a shift left by 2.
            byte[] data = image.GetData();

            // A percentage of 100 gives 255 and 0 gives 0. The value a is the blend weight for
            // every case except alpha, which uses its own fraction.
            byte a = Util.RoundToEvenByte(((NumberProperty)property["不透明度"]).DoubleValue * 2.55);
            #region 各色空間に変換し反転
            // At zero opacity the output would equal the input, so the whole pass is skipped and
            // the image is returned as it is.
            if (a > 0)
            {
                // Each pixel is read and written only at its own offset, so rows share no bytes
                // and can run on separate threads.
                if (Parallel.CanMultiThreading)
                {
                    switch (((SelectableProperty)property["色空間"]).Selected)
                    {
                        // Only the red byte at offset + 2 is inverted while green and blue pass
                        // through, so the blend changes red alone.
                        case 1://RGB 赤
                            Parallel.For(miny, maxy, (h => 
                                {
                                    // The offset starts at the first ROI pixel of row h and moves
                                    // four bytes per column. For example, width 100, h 3 and minx
                                    // 10 give (310) << 2 = 1240.
                                    for (int w = minx, offset = (h * imageWidth + minx) << 2; w < maxx; ++w, offset += 4)
                                    {
                                        // Blend.Normal takes red, green and blue in that order,
                                        // then the weight a and the offset of the pixel to write.
                                        Blend.Normal(data, (byte)(255 - data[offset + 2]), data[offset + 1], data[offset + 0], a, offset);
                                    }
                                }));
                            break;
                        case 2://RGB 緑
                            Parallel.For(miny, maxy, (h => 
                                {
                                    for (int w = minx, offset = (h * imageWidth + minx) << 2; w < maxx; ++w, offset += 4)
                                    {
                                        // Green sits at offset + 1 and is the only byte inverted
                                        // here.
                                        Blend.Normal(data, data[offset + 2], (byte)(255 - data[offset + 1]), data[offset + 0], a, offset);
                                    }
                                }));
                            break;
                        case 3://RGB 青
                            Parallel.For(miny, maxy, (h =>
                            {
                                for (int w = minx, offset = (h * imageWidth + minx) << 2; w < maxx; ++w, offset += 4)
                                {
                                    // Blue sits at offset + 0, the lowest byte of the pixel, and
                                    // is the only byte inverted here.
                                    Blend.Normal(data, data[offset + 2], data[offset + 1], (byte)(255 - data[offset + 0]), a, offset);
                                }
                            }));
                            break;
                        case 4://HLS
                            Parallel.For(miny, maxy, (h =>
                            {
                                for (int w = minx, offset = (h * imageWidth + minx) << 2; w < maxx; ++w, offset += 4)
                                {
                                    // The HLS value is built from red, green and blue. The code
                                    // below treats L and S as fractions from 0 to 1 and H as
                                    // degrees.
                                    HLS hls = new HLS(data[offset + 2], data[offset + 1], data[offset + 0]);
                                    // Hue is rotated by 180 degrees and wrapped into 0 to 360;
                                    // a hue of 30 becomes 210.
                                    hls.H = (hls.H + 180.0f) % 360.0f;
                                    // Lightness and saturation are mirrored within 0 to 1, so 0.2
                                    // becomes 0.8.
                                    hls.L = 1.0f - hls.L;
                                    hls.S = 1.0f - hls.S;
                                    // The result is converted back to RGB so Blend.Normal receives
                                    // byte channels.
                                    Color c = hls.ToRgb();

                                    Blend.Normal(data, c.R, c.G, c.B, a, offset);
                                }
                            }));
                            break;
                        case 5://HLS H
                            Parallel.For(miny, maxy, (h =>
                            {
                                for (int w = minx, offset = (h * imageWidth + minx) << 2; w < maxx; ++w, offset += 4)
                                {
                                    HLS hls = new HLS(data[offset + 2], data[offset + 1], data[offset + 0]);
                                    // Only the hue turns, so 250 degrees becomes 430 % 360 = 70
                                    // while lightness and saturation stay.
                                    hls.H = (hls.H + 180.0f) % 360.0f;
                                 
                                    Color c = hls.ToRgb();

                                    Blend.Normal(data, c.R, c.G, c.B, a, offset);
                                }
                            }));
                            break;
                        case 6://HLS L
                            Parallel.For(miny, maxy, (h =>
                            {
                                for (int w = minx, offset = (h * imageWidth + minx) << 2; w < maxx; ++w, offset += 4)
                                {
                                    HLS hls = new HLS(data[offset + 2], data[offset + 1], data[offset + 0]);
                                    // Only the lightness is mirrored, so 0.25 becomes 0.75 while
                                    // hue and saturation stay.
                                    hls.L = 1.0f - hls.L;

                                    Color c = hls.ToRgb();

                                    Blend.Normal(data, c.R, c.G, c.B, a, offset);
                                }
                            }));
                            break;
                        case 7://HLS S
                            Parallel.For(miny, maxy, (h =>
                            {
                                for (int w = minx, offset = (h * imageWidth + minx) << 2; w < maxx; ++w, offset += 4)
                                {
                                    HLS hls = new HLS(data[offset + 2], data[offset + 1], data[offset + 0]);
                                    // Only the saturation is mirrored, so 0.9 becomes 0.1 while
                                    // hue and lightness stay.
                                    hls.S = 1.0f - hls.S;

                                    Color c = hls.ToRgb();

                                    Blend.Normal(data, c.R, c.G, c.B, a, offset);
                                }
                            }));
                            break;
                        case 8://YIQ
                            Parallel.For(miny, maxy, (h =>
                            {
                                for (int w = minx, offset = (h * imageWidth + minx) << 2; w < maxx; ++w, offset += 4)
                                {
                                    YIQ yiq = new YIQ(data[offset + 2], data[offset + 1], data[offset + 0]);
                                    yiq.Y = 255.0 - yiq.Y;
                                    yiq.I = -yiq.I;
                                    yiq.Q = -yiq.Q;

                                    // ToR, ToG and ToB turn the changed YIQ value back into
                                    // channel values for blending.
                                    Blend.Normal(data, yiq.ToR(), yiq.ToG(), yiq.ToB(), a, offset);
                                }
                            }));
                            break;
                        case 9://YIQ Y
                            Parallel.For(miny, maxy, (h =>
                            {
                                for (int w = minx, offset = (h * imageWidth + minx) << 2; w < maxx; ++w, offset += 4)
                                {
                                    YIQ yiq = new YIQ(data[offset + 2], data[offset + 1], data[offset + 0]);
                                    yiq.Y = 255.0 - yiq.Y;

                                    Blend.Normal(data, yiq.ToR(), yiq.ToG(), yiq.ToB(), a, offset);
                                }
                            }));
                            break;
                        case 10://YIQ I
                            Parallel.For(miny, maxy, (h =>
                            {
                                for (int w = minx, offset = (h * imageWidth + minx) << 2; w < maxx; ++w, offset += 4)
                                {
                                    YIQ yiq = new YIQ(data[offset + 2], data[offset + 1], data[offset + 0]);
                                    yiq.I = -yiq.I;

                                    Blend.Normal(data, yiq.ToR(), yiq.ToG(), yiq.ToB(), a, offset);
                                }
                            }));
                            break;
                        case 11://YIQ Q
                            Parallel.For(miny, maxy, (h =>
                            {
                                for (int w = minx, offset = (h * imageWidth + minx) << 2; w < maxx; ++w, offset += 4)
                                {
                                    YIQ yiq = new YIQ(data[offset + 2], data[offset + 1], data[offset + 0]);
                                    yiq.Q = -yiq.Q;

                                    Blend.Normal(data, yiq.ToR(), yiq.ToG(), yiq.ToB(), a, offset);
                                }
                            }));
                            break;
                        case 12://アルファ
                            // This case skips Blend.Normal and uses the opacity as a fraction, so
                            // 100 gives an ap of 1.0 and 40 gives 0.4.
                            float ap = ((NumberProperty)property["不透明度"]).SingleValue * 0.01f;
                            Parallel.For(miny, maxy, (h =>
                            {
                                // The shifted value is a multiple of four, so | 3 adds 3 and
                                // places the start offset on the first pixel's alpha byte.
                                // Stepping by 4 then visits only alpha bytes.
                                for (int w = minx, offset = (h * imageWidth + minx) << 2 | 3; w < maxx; ++w, offset += 4)
                                {
                                    float t = data[offset];
                                    // The result is a linear mix between t and 255 - t. With ap 1
                                    // it is 255 - t. With ap 0.5 and t 55 it is 55 + 145 * 0.5 =
                                    // 127.5, which is then rounded to a byte.
                                    data[offset] = Util.RoundToEvenByte(t + (255.0f - t * 2.0f) * ap);
                                }
                            }));
                            break;
                        // Index 0, which is all of RGB, and any index outside 1 to 12 invert all
                        // three color bytes together.
                        default:
                            Parallel.For(miny, maxy, (h =>
                            {
                                for (int w = minx, offset = (h * imageWidth + minx) << 2; w < maxx; ++w, offset += 4)
                                {
                                    Blend.Normal(data, (byte)(255 - data[offset + 2]), (byte)(255 - data[offset + 1]), (byte)(255 - data[offset + 0]), a, offset);
                                }
                            }));
                            break;
                    }
                }
                else
                {
                    // This single-threaded path uses the same cases and formulas as the parallel
                    // switch and walks the rows in order.
                    switch (((SelectableProperty)property["色空間"]).Selected)
                    {
                        case 1://RGB 赤
                            for (int h = miny; h < maxy; ++h)
                            {
                                for (int w = minx, offset = (h * imageWidth + minx) << 2; w < maxx; ++w, offset += 4)
                                {
                                    Blend.Normal(data, (byte)(255 - data[offset + 2]), data[offset + 1], data[offset + 0], a, offset);
                                }
                            }
                            break;
                        case 2://RGB 緑
                            for (int h = miny; h < maxy; ++h)
                            {
                                for (int w = minx, offset = (h * imageWidth + minx) << 2; w < maxx; ++w, offset += 4)
                                {
                                    Blend.Normal(data, data[offset + 2], (byte)(255 - data[offset + 1]), data[offset + 0], a, offset);
                                }
                            }
                            break;
                        case 3://RGB 青
                            for (int h = miny; h < maxy; ++h)
                            {
                                for (int w = minx, offset = (h * imageWidth + minx) << 2; w < maxx; ++w, offset += 4)
                                {
                                    Blend.Normal(data, data[offset + 2], data[offset + 1], (byte)(255 - data[offset + 0]), a, offset);
                                }
                            }
                            break;
                        // This is the same full HLS inversion as parallel case 4: hue turned 180
                        // degrees, with lightness and saturation mirrored.
                        case 4://HLS
                            for (int h = miny; h < maxy; ++h)
                            {
                                for (int w = minx, offset = (h * imageWidth + minx) << 2; w < maxx; ++w, offset += 4)
                                {
                                    HLS hls = new HLS(data[offset + 2], data[offset + 1], data[offset + 0]);
                                    hls.H = (hls.H + 180.0f) % 360.0f;
                                    hls.L = 1.0f - hls.L;
                                    hls.S = 1.0f - hls.S;
                                    Color c = hls.ToRgb();

                                    Blend.Normal(data, c.R, c.G, c.B, a, offset);
                                }
                            }
                            break;
                        case 5://HLS H
                            for (int h = miny; h < maxy; ++h)
                            {
                                for (int w = minx, offset = (h * imageWidth + minx) << 2; w < maxx; ++w, offset += 4)
                                {
                                    HLS hls = new HLS(data[offset + 2], data[offset + 1], data[offset + 0]);
                                    hls.H = (hls.H + 180.0f) % 360.0f;

                                    Color c = hls.ToRgb();

                                    Blend.Normal(data, c.R, c.G, c.B, a, offset);
                                }
                            }
                            break;
                        case 6://HLS L
                            for (int h = miny; h < maxy; ++h)
                            {
                                for (int w = minx, offset = (h * imageWidth + minx) << 2; w < maxx; ++w, offset += 4)
                                {
                                    HLS hls = new HLS(data[offset + 2], data[offset + 1], data[offset + 0]);
                                    hls.L = 1.0f - hls.L;

                                    Color c = hls.ToRgb();

                                    Blend.Normal(data, c.R, c.G, c.B, a, offset);
                                }
                            }
                            break;
                        case 7://HLS S
                            for (int h = miny; h < maxy; ++h)
                            {
                                for (int w = minx, offset = (h * imageWidth + minx) << 2; w < maxx; ++w, offset += 4)
                                {
                                    HLS hls = new HLS(data[offset + 2], data[offset + 1], data[offset + 0]);
                                    hls.S = 1.0f - hls.S;

                                    Color c = hls.ToRgb();

                                    Blend.Normal(data, c.R, c.G, c.B, a, offset);
                                }
                            }
                            break;
                        // This is the same full YIQ inversion as parallel case 8.
                        case 8://YIQ
                            for (int h = miny; h < maxy; ++h)
                            {
                                for (int w = minx, offset = (h * imageWidth + minx) << 2; w < maxx; ++w, offset += 4)
                                {
                                    YIQ yiq = new YIQ(data[offset + 2], data[offset + 1], data[offset + 0]);
                                    yiq.Y = 255.0 - yiq.Y;
                                    yiq.I = -yiq.I;
                                    yiq.Q = -yiq.Q;

                                    Blend.Normal(data, yiq.ToR(), yiq.ToG(), yiq.ToB(), a, offset);
                                }
                            }
                            break;
                        case 9://YIQ Y
                            for (int h = miny; h < maxy; ++h)
                            {
                                for (int w = minx, offset = (h * imageWidth + minx) << 2; w < maxx; ++w, offset += 4)
                                {
                                    YIQ yiq = new YIQ(data[offset + 2], data[offset + 1], data[offset + 0]);
                                    yiq.Y = 255.0 - yiq.Y;

                                    Blend.Normal(data, yiq.ToR(), yiq.ToG(), yiq.ToB(), a, offset);
                                }
                            }
                            break;
                        case 10://YIQ I
                            for (int h = miny; h < maxy; ++h)
                            {
                                for (int w = minx, offset = (h * imageWidth + minx) << 2; w < maxx; ++w, offset += 4)
                                {
                                    YIQ yiq = new YIQ(data[offset + 2], data[offset + 1], data[offset + 0]);
                                    yiq.I = -yiq.I;

                                    Blend.Normal(data, yiq.ToR(), yiq.ToG(), yiq.ToB(), a, offset);
                                }
                            }
                            break;
                        case 11://YIQ Q
                            for (int h = miny; h < maxy; ++h)
                            {
                                for (int w = minx, offset = (h * imageWidth + minx) << 2; w < maxx; ++w, offset += 4)
                                {
                                    YIQ yiq = new YIQ(data[offset + 2], data[offset + 1], data[offset + 0]);
                                    yiq.Q = -yiq.Q;

                                    Blend.Normal(data, yiq.ToR(), yiq.ToG(), yiq.ToB(), a, offset);
                                }
                            }
                            break;
                        case 12://アルファ
                            // The fraction is computed again because this switch is a separate
                            // block from the parallel one.
                            float ap = ((NumberProperty)property["不透明度"]).SingleValue * 0.01f;
                            for (int h = miny; h < maxy; ++h)
                            {
                                // As in the parallel alpha case, | 3 aims the offset at the alpha
                                // byte of each pixel.
                                for (int w = minx, offset = (h * imageWidth + minx) << 2 | 3; w < maxx; ++w, offset += 4)
                                {
                                    float t = data[offset];
                                    data[offset] = Util.RoundToEvenByte(t + (255.0f - t * 2.0f) * ap);
                                }
                            }
                            break;
                        // As in the parallel default, index 0 and unknown indices invert red,
                        // green and blue together.
                        default:
                            for (int h = miny; h < maxy; ++h)
                            {
                                for (int w = minx, offset = (h * imageWidth + minx) << 2; w < maxx; ++w, offset += 4)
                                {
                                    Blend.Normal(data, (byte)(255 - data[offset + 2]), (byte)(255 - data[offset + 1]), (byte)(255 - data[offset + 0]), a, offset);
                                }
                            }
                            break;
                    }
                }
            }
            #endregion
            // The same NBitmap object that was passed in is returned.
            return image;
        }

        /// <summary>
        /// 音声に効果をつける
        /// </summary>
        /// <param name="audio">ソース音声(16bit,ステレオ)</param>
        /// <param name="property">プロパティ</param>
        /// <param name="time">現在時刻</param>
        /// <returns>適用後の音声</returns>
        public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            // IsAudioEffect is false, and calling this throws NotImplementedException.
            throw new NotImplementedException();
        }

        /// <summary>
        /// リソースを破棄
        /// </summary>
        public override void Dispose()
        {
        }
        #endregion
    }
}
