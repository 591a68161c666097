using System.Drawing;
using NiVE2.Plugin.Property;

namespace NiVE2.Core.Text
{
    /// <summary>
    /// テキストの一文字を格納するクラス
    /// </summary>
    class CharElement
    {
        /// <summary>
        /// 文字
        /// </summary>
        private string t;

        /// <summary>
        /// 何行目か
        /// </summary>
        private int l;

        /// <summary>
        /// フォント
        /// </summary>
        private FontProperty f;

        /// <summary>
        /// 文字色
        /// </summary>
        private Color c;

        /// <summary>
        /// 文字の左上の位置
        /// </summary>
        private PointF location;

        /// <summary>
        /// 文字の大きさ
        /// </summary>
        private SizeF size;

        /// <summary>
        /// CharElementの新しいインスタンスを初期化するメソッド
        /// </summary>
        /// <param name="text">文字（書記素一つ）</param>
        /// <param name="line">何行目か</param>
        /// <param name="font">この文字だけのフォント</param>
        /// <param name="color">文字色</param>
        public CharElement(string text, int line, FontProperty font, Color color)
        {
            t = text;
            l = line;
            f = font;
            c = color;
        }

        /// <summary>
        /// 文字を返すプロパティ
        /// </summary>
        public string Text
        {
            get { return t; }
        }

        /// <summary>
        /// 何行目かを返すプロパティ
        /// </summary>
        public int Line
        {
            get { return l; }
        }

        /// <summary>
        /// フォントを返すプロパティ
        /// </summary>
        public FontProperty Font
        {
            get { return f; }
        }

        /// <summary>
        /// 文字色を返すプロパティ
        /// </summary>
        public Color Color
        {
            get { return c; }
        }

        /// <summary>
        /// 文字の左上の位置を返すプロパティ
        /// </summary>
        public PointF Location
        {
            // Location and size start at zero and are set by the layout of the text.
            get { return location; }
            set { location = value; }
        }

        /// <summary>
        /// 文字の大きさを返すプロパティ
        /// </summary>
        public SizeF Size
        {
            get { return size; }
            set { size = value; }
        }
    }
}
