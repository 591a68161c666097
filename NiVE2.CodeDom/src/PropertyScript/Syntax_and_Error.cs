using NiVE2.Data;
using NiVE2.Drawing;
using System;

namespace NiVE2.CodeDom.PropertyScript {
    /// <summary>
    /// スクリプトや次数指定の記述に関する文法エラーです。
    /// </summary>
    public class SyntaxException : ScriptException {
        /// <summary>
        /// 指定したエラーメッセージおよびエラーが発生した箇所を指し示すトークンで
        /// SyntaxExceptionクラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="message">エラーメッセージ。</param>
        /// <param name="token">エラーが発生した箇所を指し示すトークン。</param>
        public SyntaxException(string message, Token token)
            : base(message, token) {
        }
    }

    /// <summary>
    /// スクリプトや次数指定の実行時に発生したエラーを表します。
    /// </summary>
    public class RuntimeException : ScriptException {
        /// <summary>
        /// 指定したエラーメッセージおよびエラーが発生した箇所を指し示すトークンで
        /// RuntimeExceptionクラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="message">エラーメッセージ。</param>
        /// <param name="token">エラーが発生した箇所を指し示すトークン。</param>
        public RuntimeException(string message, Token token)
            : base(message, token) {
        }

        /// <summary>
        /// 指定した例外およびエラーが発生した箇所を指し示すトークンで
        /// RuntimeExceptionクラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="exception">スローされた原因の例外。</param>
        /// <param name="token">エラーが発生した箇所を指し示すトークン。</param>
        public RuntimeException(Exception exception, Token token)
            : base("実行時にエラーが発生しました", exception, token) {
        }
    }
}
