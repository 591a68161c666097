/*
 * Gives a video frame a cartoon look inside the region of interest. First a bilateral blur smooths
 * the area. Then each pixel's luminance is quantized into shading steps, or the area is reduced to
 * an edge map drawn over white, or both are done and the edge map is multiplied onto the shading.
 * ProcessingImage reads every setting by the names declared in GetDefaultProperty and scales pixel
 * sizes by the layer stored in Initialize, so Initialize must run before any frame is processed.
 * ProcessingShading rewrites the frame's bytes in place, while ProcessingEdge tone-adjusts a
 * separate edge bitmap before it is composited.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Plugin.Property;
using NiVE2.Plugin.Controls;
using NiVE2.Drawing;
using NiVE2.Drawing.Drawing2D;
using NiVE2.Utils;

namespace NiVE2.PresetPlugin.Effect
{
    public class Cartoon : EffectBase
    {
        public override string PluginName
        {
            get { return "カートゥーン"; }
        }

        public override string Author
        {
            get { return "Sample Author"; }
        }

        public override string InfoLink
        {
            get { return ""; }
        }

        public override string Description
        {
            get { return "イメージアニメ調に変更します。"; }
        }

        public override string Category
        {
            get { return "スタイライズ"; }
        }

        public override bool IsAudioEffect
        {
            get { return false; }
        }
        public override bool IsVideoEffect
        {
            get { return true; }
        }

        /// <summary>
        /// Layer given by Initialize; its ResolutionRate scales the edge width and detail radius,
        /// so a width of 1 at rate 0.5 becomes 0.5 pixels.
        /// </summary>
        private ILayer l;

        public override void Initialize(ILayer layer)
        {
            l = layer;
        }

        public override object SaveInnerData()
        {
            return null;
        }

        public override void LoadInnerData(object data)
        {
            return;
        }

        /// <summary>
        /// Default index 2 selects both fill and edge. ProcessingImage, ProcessingShading and
        /// ProcessingEdge look these settings up by these exact names, so renaming one means
        /// renaming every lookup and its edit control. Smoothness is used as 100.0 / value in
        /// ProcessingShading, and its last argument is 0.001 rather than 0.
        /// </summary>
        public override PropertyBase[] GetDefaultProperty()
        {
            return new PropertyBase[]
            {
                (PropertyBase)new SelectableProperty("レンダリング", 2, new string[]{"塗り", "エッジ", "塗り&エッジ"}),
                (PropertyBase)new NumberProperty("ディテールの半径",8.0,40.0,0.0),
                (PropertyBase)new NumberProperty("ディテールの閾値",10.0,100.0,0.0),
                (PropertyBase)new NumberProperty("シェーディングのステップ数",8.0,30.0,3.0),
                (PropertyBase)new NumberProperty("シェーディングの滑らかさ",70.0,100.0,0.001),
                (PropertyBase)new NumberProperty("幅",1.0,3.0,0.0),
                (PropertyBase)new NumberProperty("不透明度",100.0,100.0,0.0),
                (PropertyBase)new NumberProperty("エッジのガンマ",1.3,10.0,0.0),
                (PropertyBase)new NumberProperty("エッジの黒レベル",0.0,10.0,-10.0),
                (PropertyBase)new NumberProperty("エッジのコントラスト",10.0,10.0,-10.0)
            };
        }

        /// <summary>
        /// Groups the shading settings under 塗り and the edge settings under エッジ, each begin control
        /// closed by the next PropertyNestEndControl; every name here must match one in
        /// GetDefaultProperty.
        /// </summary>
        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]
            {
                (PropertyEditControlBase)new SelectablePropertyEditControl("レンダリング"),
                (PropertyEditControlBase)new NumberPropertyEditControl("ディテールの半径",1.0,NumberPropertyEditControlType.Double),
                (PropertyEditControlBase)new NumberPropertyEditControl("ディテールの閾値",1.0,NumberPropertyEditControlType.Double),
                
                (PropertyEditControlBase)new PropertyNestBeginControl("塗り"),
                (PropertyEditControlBase)new NumberPropertyEditControl("シェーディングのステップ数",0.1,NumberPropertyEditControlType.Double),
                (PropertyEditControlBase)new NumberPropertyEditControl("シェーディングの滑らかさ",1.0,NumberPropertyEditControlType.Double),
                (PropertyEditControlBase)new PropertyNestEndControl(),
                
                (PropertyEditControlBase)new PropertyNestBeginControl("エッジ"),
                (PropertyEditControlBase)new NumberPropertyEditControl("幅",0.1,NumberPropertyEditControlType.Double),
                (PropertyEditControlBase)new NumberPropertyEditControl("不透明度",1.0,NumberPropertyEditControlType.Double),

                (PropertyEditControlBase)new NumberPropertyEditControl("エッジのガンマ",0.1,NumberPropertyEditControlType.Double),
                (PropertyEditControlBase)new NumberPropertyEditControl("エッジの黒レベル",0.1,NumberPropertyEditControlType.Double),
                (PropertyEditControlBase)new NumberPropertyEditControl("エッジのコントラスト",0.1,NumberPropertyEditControlType.Double),

                (PropertyEditControlBase)new PropertyNestEndControl()
            };
        }

        /// <summary>
        /// Returns the requested region unchanged, so every step below works only inside
        /// roi.Interest.
        /// </summary>
        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        }

        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            #region 變數定義
            // Edge width and, below, detail radius are multiplied by the layer's resolution rate
            // so they scale with the render resolution.
            float edgeWidth = ((NumberProperty)property["幅"]).SingleValue * (float)l.ResolutionRate;
            // Maps opacity 0 to 100 onto a byte: 100 × 2.55 = 255, and 50 × 2.55 = 127.5 rounds to
            // even as 128.
            byte edgeOpacity = Utils.Util.RoundToEvenByte(((NumberProperty)property["不透明度"]).SingleValue * 2.55);
            #endregion
            #region 如果不需要輪廓
            int rendering = ((SelectableProperty)property["レンダリング"]).Selected;
            // Edges-only mode with zero width or zero opacity would draw nothing, so the region is
            // painted white and blurring is skipped.
            if (rendering == 1 && (edgeWidth <= 0 || edgeOpacity <= 0))
            {
                Utils.Util.FillRect(image.GetData(), Color.White.ToArgb(), roi.Interest.Left, roi.Interest.Top, roi.Interest.Right, roi.Interest.Bottom, image.Width * 4);
            }
            else
            #endregion
            {
                #region 模糊
                // The blur runs before both shading and edge detection, so both work from the
                // smoothed colors; a radius of 0 skips it.
                float detailRadius = ((NumberProperty)property["ディテールの半径"]).SingleValue * (float)l.ResolutionRate;
                if (detailRadius > 0)
                {
                    Utils.Blur.BilateralBlur(image, roi.Interest, detailRadius, ((NumberProperty)property["ディテールの閾値"]).SingleValue, false);
                }
                #endregion
                #region 塗り
                // Declared outside the switch so the edge-only and combined cases can share it.
                NBitmap edge;
                switch (((SelectableProperty)property["レンダリング"]).Selected)
                {
                    case 0://塗り
                        ProcessingShading(image, property, roi);
                        break;
                    case 1://エッジのみ
                        // Builds a separate edge bitmap from the blurred frame and tone-adjusts
                        // it. The frame is then cleared to white and the edge map drawn over it
                        // with normal blending, which leaves the edges on white.
                        edge = Utils.Edge.FindEdge(image, edgeWidth, true, true, true, edgeOpacity, roi.Interest);
                        ProcessingEdge(edge, property, roi);

                        Utils.Util.FillRect(image.GetData(), Color.White.ToArgb(), roi.Interest.Left, roi.Interest.Top, roi.Interest.Right, roi.Interest.Bottom, image.Width * 4);
                        BlendableGraphics bg2 = new BlendableGraphics(image);
                        bg2.BlendMethod = 0; // Normal
                        bg2.Interpolation = false;
                        bg2.Clip = roi.Interest;
                        bg2.DrawImage(edge, new PointF());
                        // The edge bitmap is released once it has been composited.
                        edge.Dispose();

                        break;
                    case 2://両方
                        // Edges are detected before ProcessingShading overwrites the frame, so
                        // they follow the blurred colors rather than the stepped shading; zero
                        // width or opacity leaves edge null and only shading is applied.
                        edge = null;
                        if (edgeWidth > 0 && edgeOpacity > 0)
                            edge = Utils.Edge.FindEdge(image, edgeWidth, true, true, true, edgeOpacity, roi.Interest);

                        ProcessingShading(image, property, roi);

                        if (edge != null)
                        {
                            ProcessingEdge(edge, property, roi);
                            BlendableGraphics bg = new BlendableGraphics(image);
                            // Multiply darkens the shaded frame where the edge map is dark and
                            // leaves it unchanged where the edge map is white.
                            bg.BlendMethod = 4; // Multiply
                            bg.Interpolation = false;
                            bg.Clip = roi.Interest;
                            bg.DrawImage(edge, new PointF());
                            edge.Dispose();
                        }

                        break;
                }
                #endregion
            }
            return image;
        }

        /// <summary>
        /// Video-only effect; audio calls throw NotSupportedException.
        /// </summary>
        public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            throw new NotSupportedException();
        }

        public override void Dispose()
        {

        }

        /// <summary>
        /// Quantizes each pixel's luminance in roi.Interest in place. threshold is the step count
        /// and ith is the byte size of one step, so 8 steps give ith = 255 / 8 = 31.875. smooth
        /// sets the width of the soft ramp between steps. At smoothness 100 it is 1, v equals a −
        /// l, and b is just a × ith with no visible steps. At 70 it is about 1.43, and near 0.001
        /// it is huge, so each pixel snaps to a step.
        /// </summary>
        private void ProcessingShading(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi)
        {
            byte[] d = image.GetData();
            #region 定義局部場變數
            int left = roi.Interest.Left;
            int top = roi.Interest.Top;
            int right = roi.Interest.Right;
            int bottom = roi.Interest.Bottom;
            int w = image.Width;
            double threshold = ((NumberProperty)property["シェーディングのステップ数"]).DoubleValue;
            double ith = 0xFF / threshold;
            double smooth = 100.0 / ((NumberProperty)property["シェーディングの滑らかさ"]).DoubleValue;
            #endregion
            // Rows are independent, so when multithreading is available each row h is handed to
            // Parallel.For; the body repeats the serial loop's math.
            if (NiVE2.Utils.Threading.Parallel.CanMultiThreading)
            {
                int startY = top;
                int count = bottom;
                NiVE2.Utils.Threading.Parallel.For(
                      startY
                    , count
                    , (h) =>
                    {
                        int x = left;
                        // Byte offset of the first pixel of row h inside the region: 4 bytes per
                        // pixel, w pixels per row.
                        int n = (h * w + left) * 4;
                        while (x < right)
                        {
                            byte b = 0;
                            // 計量輝度
                            double a = (uint)(d[n] * 1920622 + d[n + 1] * 9841699 + d[n + 2] * 5014911) / 4294967295.0 * threshold;
                            // a is the weighted sum of the first three bytes divided by 4294967295
                            // and multiplied by the step count. l and c are the steps below and
                            // above it, and this local l is that floor value, not the layer field.
                            double l = Utils.Util.Floor(a);
                            double c = Utils.Util.Ceiling(a);
                            // v places a on a ramp centred halfway between l and c. With smooth ≈
                            // 1.43 and a = 3.2, v ≈ (−0.3 × 1.43) + 0.5 ≈ 0.07, which is inside
                            // (0, 1), so b = round(3.07 × 31.875) = 98. At a = 3.05, v ≈ −0.14, so
                            // b snaps to 3 × 31.875 and rounds to 96.
                            double v = (a - l - 0.5) * smooth + 0.5;
                            if (0 < v && v < 1)
                            {
                                b = Utils.Util.RoundToEvenByte((l + v) * ith);
                            }
                            else if (0 < v)
                            {
                                b = Utils.Util.RoundToEvenByte(c * ith);
                            }
                            else
                            {
                                b = Utils.Util.RoundToEvenByte(l * ith);
                            }

                            // Passes the level b with full alpha to Blend.Luminance at this
                            // pixel's offset; then x and n advance one pixel, or 4 bytes.
                            Drawing.Blend.Luminance(d, b, b, b, 0xFF, n);
                            x++; n += 4;
                        }
                    }
                    );
            }
            else
            {
                // Serial path used when multithreading is unavailable; the per-pixel math is the
                // same, with p as the byte offset.
                for (int y = top; y < bottom; y++)
                {
                    int x = left;

                    int p = (y * w + left) * 4;
                    while (x < right)
                    {
                        byte b = 0;
                        // 計量輝度
                        double a = (uint)(d[p] * 1920622 + d[p + 1] * 9841699 + d[p + 2] * 5014911) / 4294967295.0 * threshold;
                        double l = Utils.Util.Floor(a);
                        double c = Utils.Util.Ceiling(a);
                        double v = (a - l - 0.5) * smooth + 0.5;
                        if (0 < v && v < 1)
                        {
                            b = Utils.Util.RoundToEvenByte((l + v) * ith);
                        }
                        else if (0 < v)
                        {
                            b = Utils.Util.RoundToEvenByte(c * ith);
                        }
                        else
                        {
                            b = Utils.Util.RoundToEvenByte(l * ith);
                        }

                        Drawing.Blend.Luminance(d, b, b, b, 0xFF, p);
                        x++; p += 4;
                    }
                }
            }
        }
        /// <summary>
        /// Tone-adjusts the edge bitmap within roi.Interest, gamma first and then black level and
        /// contrast. Black level is negated and scaled, so 2 gives RoundToEvenInt32(2 × −255 / 10)
        /// = −51. Contrast is scaled by 255 / 20, so the default 10 gives 127.5.
        /// </summary>
        private void ProcessingEdge(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi)
        {
            int bl = Utils.Util.RoundToEvenInt32(((NumberProperty)property["エッジの黒レベル"]).DoubleValue * -0xFF / 10);
            double ct = ((NumberProperty)property["エッジのコントラスト"]).DoubleValue * 0xFF / 20.0;

            Utils.ImageColorCorrection.Gamma(image, ((NumberProperty)property["エッジのガンマ"]).DoubleValue, roi.Interest);
            Utils.ImageColorCorrection.LuminanceAndContrast(image, bl, ct, roi.Interest);
        }
    }
}
