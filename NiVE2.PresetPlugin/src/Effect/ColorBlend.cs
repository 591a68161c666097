/*
 * A video effect that blends a solid colour into the image within the region of interest. It first
 * scales the source pixels' alpha by the source opacity. It then blends the colour, at its own
 * opacity, through the blend function Util.GetBlendMethod picks. At zero source opacity the region
 * is simply filled with the colour. The stacking order decides whether the colour sits in front of
 * or behind the source. Pixels are 4 bytes in B, G, R, A order, and rows are width * 4 bytes
 * apart. Rows are independent, so each pass runs per row, either through Parallel.For or in a
 * plain loop.
 */
using System;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Plugin.Controls;
using NiVE2.Utils;
using NiVE2.Drawing;
using NiVE2.Plugin.Property;
using NiVE2.PresetPlugin.Utils;
using NiVE2.Utils.Threading;

namespace NiVE2.PresetPlugin.Effect
{
    public class ColorBlend : EffectBase
    {
        public override string PluginName
        {
            get { return "単色合成"; }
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
            get { return "適用先のイメージに単色のイメージをブレンドします。"; }
        }

        public override string Category
        {
            get { return "チャンネル"; }
        }
        public override bool IsAudioEffect
        {
            get { return false; }
        }

        public override bool IsVideoEffect
        {
            get { return true; }
        }

        public override void Initialize(ILayer layer)
        {
        }

        public override object SaveInnerData()
        {
            return null;
        }

        public override void LoadInnerData(object data)
        {
        }

        /// <summary>
        /// These names are the dictionary keys ProcessingImage reads. The order of "重ね順" makes
        /// index 0 the front case and index 1 the back case.
        /// </summary>
        public override PropertyBase[] GetDefaultProperty()
        {
            return new PropertyBase[]{new NumberProperty("ソースの不透明度",100.0,100.0,0.0),
                new ColorProperty("カラー",System.Drawing.Color.White),
                new NumberProperty("不透明度",100.0,100.0,0.0),
                new SelectableProperty("ブレンドモード",0,Util.BlendMode),
                new SelectableProperty("重ね順",0,new string[]{ "前","後ろ"})
            };
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[]{
            new NumberPropertyEditControl("ソースの不透明度",1.0,NumberPropertyEditControlType.Double),
            new ColorPropertyEditControl("カラー"),
            new NumberPropertyEditControl("不透明度",1.0,NumberPropertyEditControlType.Double),
            new SelectablePropertyEditControl("ブレンドモード"),
            new SelectablePropertyEditControl("重ね順")};
        }

        public override Roi CheckRoi(Roi roi, ReadOnlyDictionary<string, PropertyBase> property, double time)
        {
            return roi;
        }

        public override NBitmap ProcessingImage(NBitmap image, ReadOnlyDictionary<string, PropertyBase> property, Roi roi, double time)
        {
            // Right and bottom are exclusive bounds in the loops below, and width is the full
            // bitmap width used for row offsets.
            int left = roi.Interest.Left, top = roi.Interest.Top, right = roi.Interest.Right, bottom = roi.Interest.Bottom, width = image.Width;
            
            // Percent to a factor, for example 50 becomes 0.5.
            float sr = ((NumberProperty)property["ソースの不透明度"]).SingleValue * 0.01f;
            // Percent to an alpha byte: 100 gives 255.0 and 255, and 50 gives 127.5 before
            // rounding.
            byte ar = Util.RoundToEvenByte(((NumberProperty)property["不透明度"]).DoubleValue * 2.55);
            byte[] datas = image.GetData();
            // With no source left, the colour replaces the region outright at alpha ar, even when
            // ar is 0, and blending is skipped.
            if (sr == 0)
            {
                Util.FillRect(datas, System.Drawing.Color.FromArgb(ar,((ColorProperty)property["カラー"]).Color).ToArgb(), left, top, right, bottom, width * 4);
                return image;
            }
            else if (sr < 1)
            {
                if (Parallel.CanMultiThreading)
                {
                    Parallel.For(top, bottom, (h) =>
                    {
                        // The index starts at the alpha byte (offset 3) of the row's first pixel
                        // inside the region and steps one pixel at a time.
                        for (int w = left, i = (h * width + left) * 4 + 3; w < right; w++, i += 4)
                            datas[i] = Util.RoundToEvenByte(datas[i] * sr);
                    });
                }
                else
                {
                    for (int h = top; h < bottom; h++)
                        for (int w = left, i = (h * width + left) * 4 + 3; w < right; w++, i += 4)
                            datas[i] = Util.RoundToEvenByte(datas[i] * sr);
                }
            }
            // At zero colour opacity there is nothing to blend, so only the alpha scaling above
            // applies.
            if (ar > 0)
            {
                // The colour components are read once, outside the per-pixel loops.
                byte cr = ((ColorProperty)property["カラー"]).R, cg = ((ColorProperty)property["カラー"]).G, cb = ((ColorProperty)property["カラー"]).B;
                BlendMethod method = Util.GetBlendMethod(((SelectableProperty)property["ブレンドモード"]).Selected);
                if (Parallel.CanMultiThreading)
                {
                    // Index 1: the existing pixel stays in the buffer and the colour is passed to
                    // the blend function as the other operand.
                    if (((SelectableProperty)property["重ね順"]).Selected == 1)
                    {
                        Parallel.For(top, bottom, (h) =>
                        {
                            for (int w = left, i = (h * width + left) * 4; w < right; w++, i += 4)
                            {
                                method(datas, cr, cg, cb, ar, i);
                            }
                        });

                    }
                    else
                    {
                        Parallel.For(top, bottom, (h) =>
                        {
                            for (int w = left, i = (h * width + left) * 4; w < right; w++, i += 4)
                            {
                                // Index 0: the original pixel is saved, the buffer slot is
                                // overwritten with the colour at alpha ar, and the saved pixel is
                                // passed in. Source and colour therefore swap roles compared with
                                // index 1.
                                byte b = datas[i], g = datas[i + 1], r = datas[i + 2], a = datas[i + 3];
                                datas[i] = cb;
                                datas[i + 1] = cg;
                                datas[i + 2] = cr;
                                datas[i + 3] = ar;
                                method(datas, r, g, b, a, i);
                            }
                        });
                    }
                }
                else
                {
                    // Single-threaded versions of the same two stacking orders.
                    if (((SelectableProperty)property["重ね順"]).Selected == 1)
                    {
                        for (int h = top; h < bottom; h++)
                            for (int w = left, i = (h * width + left) * 4; w < right; w++, i += 4)
                                method(datas, cr, cg, cb, ar, i);
                    }
                    else
                    {
                        for (int h = top; h < bottom; h++)
                        {
                            for (int w = left, i = (h * width + left) * 4; w < right; w++, i += 4)
                            {
                                byte b = datas[i], g = datas[i + 1], r = datas[i + 2], a = datas[i + 3];
                                datas[i] = cb;
                                datas[i + 1] = cg;
                                datas[i + 2] = cr;
                                datas[i + 3] = ar;
                                method(datas, r, g, b, a, i);
                            }
                        }
                    }
                }
            }
            // All changes are made in place on the bitmap's data array.
            return image;
        }

        public override byte[] ProcessingAudio(byte[] audio, ReadOnlyDictionary<string, PropertyBase>[] property, double time)
        {
            throw new NotSupportedException();
        }

        public override void Dispose()
        {
        }
    }
}
