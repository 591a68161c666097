/*
 * Builds a layout model from a string: the text is split into lines, each line into user-perceived
 * characters (text elements), and each one becomes a CharElement with its own font.Copy() result
 * and the given color. Lines hold their own CharElement arrays, and the same instances also appear
 * in one flat array in reading order.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Globalization;
using NiVE2.Plugin.Property;


namespace NiVE2.Core.Text
{
    /// <summary>
    /// 改行を含むテキスト全体を格納するクラス
    /// </summary>
    class TextElement
    {
        /// <summary>
        /// 段落
        /// </summary>
        LineElement[] line;

        /// <summary>
        /// 全文字
        /// </summary>
        CharElement[] chars;

        /// <summary>
        /// TextElementクラスのコンストラクタです。
        /// </summary>
        /// <param name="text">対象文字列</param>
        public TextElement(string text, FontProperty font, Color color)
        {
            // Removing every "\r" first makes "a\r\nb" split into "a" and "b"; an empty string
            // still yields one empty line.
            string[] lines = text.Replace("\r", "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                line = new LineElement[lines.Length];
            }

            List<CharElement> ch = new List<CharElement>();

            for (int i = 0; i < lines.Length; i++)
            {
                List<CharElement> tmp = new List<CharElement>();
                // Text elements keep surrogate pairs and combining sequences together as one
                // CharElement.
                TextElementEnumerator ele = StringInfo.GetTextElementEnumerator(lines[i]);
                while (ele.MoveNext()) 
                {
                    CharElement chtmpsub = new CharElement(ele.GetTextElement(), i , (FontProperty)font.Copy(), color);
                    tmp.Add(chtmpsub);
                    ch.Add(chtmpsub);
                }

                // An empty line, like the middle of "a\n\nb", gets a single space, so every line
                // has at least one character.
                if (tmp.Count < 1) 
                {
                    CharElement chtmpsub = new CharElement(" ", i , (FontProperty)font.Copy(), color);
                    tmp.Add(chtmpsub);
                    ch.Add(chtmpsub);
                }
                line[i] = new LineElement(tmp.ToArray(), i);
            }

            // Built from the same instances as the lines.
            chars = ch.ToArray();
        }

        /// <summary>
        /// テキストの全行を返すメソッド
        /// </summary>
        public LineElement[] Lines
        {
            get { return line; }
        }

        /// <summary>
        /// 全文字を返すメソッド
        /// </summary>
        public CharElement[] Characters
        {
            get { return chars; }
        }
    }
}
