/*
 * Fills a video frame's region of interest with one color at a chosen opacity, and works on images
 * only. ProcessingImage looks up by name the two properties declared in GetDefaultProperty and
 * edited through the matching controls in GetControl, so the names "色" and "不透明度" must match in
 * all three places. It folds the opacity into the color's alpha and hands the packed value, the
 * ROI bounds and the row stride in bytes to Util.FillRect, which writes into the frame's pixel
 * data. No inner state is kept, so saving, loading, initialization and disposal do nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Property;
using NiVE2.Drawing;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Utils;

namespace NiVE2.PresetPlugin.Effect
{
    /// <summary>
    /// 塗りつぶす
    /// </summary>
    public class FillColor : EffectBase
    {
        /// <summary>
        /// エフェクト名
        /// </summary>
        public override string PluginName { get { return "塗り"; } }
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
        public override string Description { get { return "イメージを指定色で塗りつぶします"; } }
        /// <summary>
        /// 表示カテゴリ
        /// </summary>
        public override string Category { get { return "描画"; } }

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
            // The properties hold all of the settings, so there is nothing extra to store, and
            // LoadInnerData likewise ignores what it is given.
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
            // These names are the keys ProcessingImage reads, and it treats opacity as a
            // percentage up to 100.
            return new PropertyBase[]
                       {
                           new ColorProperty("色",Color.Red),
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
                           new ColorPropertyEditControl("色"),
                           new NumberPropertyEditControl("不透明度",1.0,NumberPropertyEditControlType.Double),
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
            // The fill stays inside the region it is given, so the ROI is returned unchanged.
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
            // An empty ROI has nothing to fill, so the frame is returned untouched.
            if (roi.InterestWidth > 0 && roi.InterestHeight > 0)
            {
                // The percentage becomes a byte alpha: 100 gives 255 and 50 gives 127.5 before
                // Util.RoundToEvenByte turns it into a byte.
                byte a = Util.RoundToEvenByte(((NumberProperty)property["不透明度"]).DoubleValue * 2.55);
                // Color.FromArgb replaces the chosen color's own alpha with a, and ToArgb packs
                // the result into one int. The last argument is the row stride at four bytes per
                // pixel, so a width of 640 gives 2560.
                Util.FillRect(image.GetData(), Color.FromArgb(a, ((ColorProperty)property["色"]).Color).ToArgb(),
                    roi.Interest.Left, roi.Interest.Top, roi.Interest.Right, roi.Interest.Bottom, image.Width << 2);
            }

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
            // IsAudioEffect is false, and any audio call ends in NotImplementedException.
            throw new NotImplementedException();
        }

        /// <summary>
        /// リソースを破棄
        /// </summary>
        public override void Dispose()
        {

        }
    }
}
