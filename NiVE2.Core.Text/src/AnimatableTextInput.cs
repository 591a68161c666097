using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Property;
using NiVE2.Utils;
using NiVE2.Utils.Cache;

namespace NiVE2.Core.Text
{
    /// <summary>
    /// 文字ごとにアニメーションできるテキストのソースです。
    /// 自分自身を唯一の子とし、テキストレイヤーはすべてこの一つを共有します。
    /// </summary>
    public class AnimatableTextInput : InputChild
    {
        /// <summary>
        /// 既定の画像サイズ
        /// </summary>
        private static readonly Size DefaultSize = new Size(640, 480);

        /// <summary>
        /// AnimatableTextInput の新しいインスタンスを初期化します。
        /// </summary>
        public AnimatableTextInput()
        {
        }

        public override string PluginName
        {
            get { return "AnimatableTextInput"; }
        }

        public override string Author
        {
            get { return ""; }
        }

        public override string InfoLink
        {
            get { return ""; }
        }

        public override string Description
        {
            get { return "AnimatableTextInput"; }
        }

        public override int ChildCode
        {
            // Child code 1 with FileName "AnimatableText" is what a saved layer is matched on.
            get { return 1; }
        }

        public override string MediaName
        {
            get { return "テキスト"; }
        }

        public override bool HaveVideo
        {
            get { return false; }
        }

        public override bool HaveAudio
        {
            get { return false; }
        }

        /// <summary>
        /// A still image redrawn from the layer's properties at each time, like ColorImageInput.
        /// </summary>
        public override bool IsImage
        {
            get { return true; }
        }

        public override double Length
        {
            get { return 0; }
        }

        public override InputBase Parent
        {
            get { return this; }
        }

        public override string CorrespondingType
        {
            get { return ""; }
        }

        public override string FileName
        {
            get { return "AnimatableText"; }
        }

        public override void Initialize()
        {
        }

        /// <summary>
        /// 読み込むファイルはありません。
        /// </summary>
        public override bool Load(string file)
        {
            return true;
        }

        public override InputChild[] GetChildInput()
        {
            return new InputChild[] { this };
        }

        /// <summary>
        /// The one shared instance holds no state of its own: the text, font, colour, size and
        /// selectors of each layer are its properties, which the layer saves. So nothing is saved
        /// here and LoadInnerData ignores its argument.
        /// </summary>
        public override object SaveInnerData()
        {
            return null;
        }

        public override void LoadInnerData(object data)
        {
        }

        public override MediaInfo GetMedaiInfo()
        {
            // The default canvas size; the layer centres its default anchor point on it.
            return new MediaInfo(0, 1, false, false, true, DefaultSize);
        }

        public override PropertyBase[] GetDefaultProperty()
        {
            using (Font f = new Font(FontProperty.DefaultFontFamily, 48, FontStyle.Regular, GraphicsUnit.Pixel))
            {
                return new PropertyBase[] {
                    new StringProperty("テキスト", "Text"),
                    new FontProperty("フォント", f),
                    new ColorProperty("文字色", Color.Black),
                    new VertexProperty("サイズ", DefaultSize, float.MaxValue, 1),
                    new TextAddableProperty("アニメータ")
                };
            }
        }

        public override PropertyEditControlBase[] GetControl()
        {
            return new PropertyEditControlBase[] {
                new StringPropertyEditControl("テキスト"),
                new FontPropertyEditControl("フォント"),
                new ColorPropertyEditControl("文字色"),
                new VertexPropertyEditControl("サイズ", 1, VertexPropertyEditControlType.PointOrSize),
                new AddablePropertyEditControl("アニメータ", typeof(TextAddableProperty))
            };
        }

        /// <summary>
        /// The canvas size at the preview rate, rounded up like GetImage.
        /// </summary>
        public override RectangleF GetBounds(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property)
        {
            Size s = ((VertexProperty)property["サイズ"]).SizeValue;
            return new RectangleF(0, 0, (int)Math.Ceiling(s.Width * composition.ResolutionRate), (int)Math.Ceiling(s.Height * composition.ResolutionRate));
        }

        /// <summary>
        /// Lays the text out from the top left of the canvas, paragraph under paragraph, and draws
        /// each character as a filled GDI+ path after the animators of the selectors that cover
        /// it.
        /// </summary>
        public override NBitmap GetImage(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property)
        {
            float rate = (float)composition.ResolutionRate;
            Size s = ((VertexProperty)property["サイズ"]).SizeValue;
            int w = (int)Math.Ceiling(s.Width * rate), h = (int)Math.Ceiling(s.Height * rate);

            TextElement text = new TextElement(((StringProperty)property["テキスト"]).Text, (FontProperty)property["フォント"], ((ColorProperty)property["文字色"]).Color);
            PropertySetBase[] selectors = ((TextAddableProperty)property["アニメータ"]).Properties;

            // The GDI+ bitmap and the NBitmap copy of it exist together.
            CacheManager.Manager.DemandTemporalMemory(w * h * 8);
            NBitmap image;
            using (Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                using (StringFormat format = new StringFormat(StringFormat.GenericTypographic))
                {
                    // Trailing spaces are measured so that a space still takes its width.
                    format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                    g.Clear(Color.Transparent);
                    g.SmoothingMode = SmoothingMode.HighQuality;

                    Layout(g, text, format);

                    CharElement[] chars = text.Characters;
                    for (int i = 0; i < chars.Length; i++)
                    {
                        DrawCharacter(g, chars[i], i, chars.Length, selectors, format, rate);
                    }
                }
                image = new NBitmap(bmp);
            }
            CacheManager.Manager.AddWeakCache(image, image.DataSize);
            return image;
        }

        /// <summary>
        /// テキストには音声がありません。
        /// </summary>
        public override byte[] GetAudio(double time, int length, IComposition composition)
        {
            throw new NotSupportedException();
        }

        public override void Dispose()
        {
        }

        /// <summary>
        /// 文字の位置と大きさ、行の幅と高さを決めます。
        /// </summary>
        private static void Layout(Graphics g, TextElement text, StringFormat format)
        {
            float y = 0;
            foreach (LineElement line in text.Lines)
            {
                float x = 0, height = 0;
                foreach (CharElement c in line.Characters)
                {
                    using (Font f = GetFont(c.Font))
                    {
                        SizeF cs = g.MeasureString(c.Text, f, PointF.Empty, format);
                        c.Location = new PointF(x, y);
                        c.Size = cs;
                        x += cs.Width;
                        height = Math.Max(height, cs.Height);
                    }
                }
                line.LineWidth = x;
                line.LineHeight = height;
                y += height;
            }
        }

        /// <summary>
        /// 一文字を、掛かるアニメータを適用して描きます。
        /// </summary>
        private static void DrawCharacter(Graphics g, CharElement c, int index, int count, PropertySetBase[] selectors, StringFormat format, float rate)
        {
            float ax = 0, ay = 0, sx = 1, sy = 1, angle = 0, px = 0, py = 0;
            Color color = c.Color;

            // A layer's selector list is set by the property manager; the bare default property
            // has none yet, nor has a fresh selector any animator.
            if (selectors != null)
            {
                foreach (TextSelectorProperty selector in selectors)
                {
                    float weight = (float)selector.GetWeight(index, count);
                    if (weight <= 0 || selector.Animator.Properties == null) continue;

                    // Each animator counts by the part of the character the selector covers.
                    foreach (PropertySetBase animator in selector.Animator.Properties)
                    {
                        if (animator is AnchorPointAnimatorPropertySet)
                        {
                            VertexProperty v = ((AnchorPointAnimatorPropertySet)animator).AnchorPoint;
                            ax += (float)v.X * weight;
                            ay += (float)v.Y * weight;
                        }
                        else if (animator is ScaleAnimatorPropertySet)
                        {
                            VertexProperty v = ((ScaleAnimatorPropertySet)animator).Scale;
                            sx *= 1 + ((float)v.X / 100 - 1) * weight;
                            sy *= 1 + ((float)v.Y / 100 - 1) * weight;
                        }
                        else if (animator is RadianAnimatorPropertySet)
                        {
                            angle += (float)((RadianAnimatorPropertySet)animator).Radian.ToAngle() * weight;
                        }
                        else if (animator is PositionAnimatorPropertySet)
                        {
                            VertexProperty v = ((PositionAnimatorPropertySet)animator).Position;
                            px += (float)v.X * weight;
                            py += (float)v.Y * weight;
                        }
                        else if (animator is TextColorAnimatorPropertySet)
                        {
                            Color to = ((TextColorAnimatorPropertySet)animator).TextColor.Color;
                            color = Color.FromArgb(
                                (int)(color.A + (to.A - color.A) * weight),
                                (int)(color.R + (to.R - color.R) * weight),
                                (int)(color.G + (to.G - color.G) * weight),
                                (int)(color.B + (to.B - color.B) * weight));
                        }
                    }
                }
            }

            using (Font f = GetFont(c.Font))
            using (GraphicsPath path = new GraphicsPath(FillMode.Winding))
            using (Matrix m = new Matrix())
            using (SolidBrush brush = new SolidBrush(color))
            {
                path.AddString(c.Text, f.FontFamily, (int)f.Style, f.Size, PointF.Empty, format);

                // The anchor is the centre of the character plus the anchor animators; it is
                // scaled and rotated about, and lands on the character's place plus the position
                // animators. The preview rate is applied last.
                float cx = c.Size.Width / 2, cy = c.Size.Height / 2;
                m.Translate(-(cx + ax), -(cy + ay), MatrixOrder.Append);
                m.Scale(sx, sy, MatrixOrder.Append);
                m.Rotate(angle, MatrixOrder.Append);
                m.Translate(c.Location.X + cx + px, c.Location.Y + cy + py, MatrixOrder.Append);
                m.Scale(rate, rate, MatrixOrder.Append);
                path.Transform(m);

                g.FillPath(brush, path);
            }
        }

        /// <summary>
        /// Size is taken as pixels, so the path and the measure agree.
        /// </summary>
        private static Font GetFont(FontProperty font)
        {
            return new Font(font.FontFamily, font.Size, font.Style, GraphicsUnit.Pixel);
        }
    }
}
