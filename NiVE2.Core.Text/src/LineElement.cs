namespace NiVE2.Core.Text
{
    /// <summary>
    /// テキストの一段落を格納するクラス
    /// </summary>
    class LineElement
    {
        /// <summary>
        /// 何行目か
        /// </summary>
        private int l;

        /// <summary>
        /// 段落の横幅
        /// </summary>
        private float width;

        /// <summary>
        /// 段落の高さ
        /// </summary>
        private float height;

        /// <summary>
        /// 左端の幅
        /// </summary>
        private float leftEdge;

        /// <summary>
        /// 文字列
        /// </summary>
        private CharElement[] c;

        /// <summary>
        /// LineElementの新しいインスタンスを初期化するメソッド
        /// </summary>
        /// <param name="chars">段落の文字</param>
        /// <param name="line">何行目か</param>
        public LineElement(CharElement[] chars, int line)
        {
            // The array is kept as given, not copied; the paragraph always has at least one
            // character when built by TextElement.
            c = chars;
            l = line;
        }

        /// <summary>
        /// 何行目かを返すメソッド
        /// </summary>
        public int Line
        {
            get { return l; }
        }

        /// <summary>
        /// 行の横幅を返すプロパティ
        /// </summary>
        public float LineWidth
        {
            // Width, height and left edge start at zero and are only set by later layout through
            // these setters.
            get { return width; }
            set { width = value; }
        }

        /// <summary>
        /// 行の立幅を返すプロパティ
        /// </summary>
        public float LineHeight
        {
            get { return height; }
            set { height = value; }
        }

        /// <summary>
        /// 左端の幅を返すプロパティ
        /// </summary>
        public float LeftEdgeWidth
        {
            get { return leftEdge; }
            set { leftEdge = value; }
        }

        /// <summary>
        /// 文字列を返すメソッド
        /// </summary>
        public CharElement[] Characters
        {
            get { return c; }
        }
    }
}
