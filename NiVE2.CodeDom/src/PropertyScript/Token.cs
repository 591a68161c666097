/*
 * A parsed item that holds its TokenType, its line and column, and one value slot out of number,
 * text and boolean. The constructor used fills one slot, and the others keep 0, "" and false.
 * Value reads and writes whichever slot the token type selects, while Number, Text and Boolean
 * reach each slot directly whatever the type.
 */
using System;


namespace NiVE2.CodeDom.PropertyScript
{
    /// <summary>
    /// パースした項目を表します。
    /// </summary>
    public class Token
    {
        private TokenType t;
        private int l;
        private int c;
        private double num;
        /// <summary>
        /// Starts as "", so Text and a string Value never return null unless null is set through
        /// Value.
        /// </summary>
        private string tx = "";
        private bool b;

        /// <summary>
        /// Tokenクラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="type">項目のタイプ</param>
        /// <param name="line">行番号</param>
        /// <param name="column">列番号</param>
        public Token(TokenType type, int line, int column)
        {
            // A token with no value; Value returns null unless the type is Number, String or
            // Boolean, in which case it returns that slot's default.
            t = type;
            l = line;
            c = column;
        }

        /// <summary>
        /// Tokenクラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="type">項目のタイプ</param>
        /// <param name="line">行番号</param>
        /// <param name="column">列番号</param>
        /// <param name="number">数値型</param>
        public Token(TokenType type, int line, int column, double number)
        {
            t = type;
            l = line;
            c = column;
            num = number;
        }

        /// <summary>
        /// Tokenクラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="type">項目のタイプ</param>
        /// <param name="line">行番号</param>
        /// <param name="column">列番号</param>
        /// <param name="text">テキスト</param>
        public Token(TokenType type, int line, int column, string text)
        {
            t = type;
            l = line;
            c = column;
            tx = text;
        }

        /// <summary>
        /// Tokenクラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="type">項目のタイプ</param>
        /// <param name="line">行番号</param>
        /// <param name="column">列番号</param>
        /// <param name="boolean">true/false値</param>
        public Token(TokenType type, int line, int column, bool boolean)
        {
            t = type;
            l = line;
            c = column;
            b = boolean;
        }

        /// <summary>
        /// 行番号を取得します。
        /// </summary>
        public int Line
        {
            get { return l; }
        }

        ///<summary>
        ///列番号を取得します。
        /// </summary>
        public int Column
        {
            get { return c; }
        }

        /// <summary>
        /// 数値型を取得します。
        /// </summary>
        public double Number
        {
            get { return num; }
        }

        /// <summary>
        /// boolean値、trueかfalseかの2種類の値を取得したり、設定したりします。
        /// </summary>
        public bool Boolean
        {
            get { return b; }
            // Writes the slot even when the token type is not Boolean, in which case Value does
            // not show the change.
            set { b = value; }
        }

        /// <summary>
        /// テキストを取得します。
        /// </summary>
        public string Text
        {
            get { return tx; }
        }

        /// <summary>
        /// 値を取得したり、設定したりします。
        /// </summary>
        public object Value
        {
            get
            {
                // Number comes back boxed as double, String as the text and Boolean as bool; all
                // other types give null.
                switch (t)
                {
                    case TokenType.Number:
                        return num;

                    case TokenType.String:
                        return tx;

                    case TokenType.Boolean:
                        return b;

                    default:
                        return null;
                }
            }
            set
            {
                // The casts unbox or convert exactly, so a boxed int 1 set on a Number token
                // throws InvalidCastException; for the other token types the value is ignored
                // without error.
                switch (t)
                {
                    case TokenType.Number:
                        num = (double)value;
                        break;

                    case TokenType.String:
                        tx = (string)value;
                        break;

                    case TokenType.Boolean:
                        b = (bool)value;
                        break;

                }
            }
        }

        /// <summary>
        /// 項目の値のタイプを取得します。
        /// </summary>
        public TokenType Type
        {
            get { return t; }
        }
    }
}
