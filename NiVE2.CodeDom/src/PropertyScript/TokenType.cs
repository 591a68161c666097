using System;

using NiVE2.CodeDom.Expression;

namespace NiVE2.CodeDom.PropertyScript
{
	/// <summary>
	/// 字句の種類を指定します。
	/// </summary>
	public enum TokenType
	{
		/// <summary>
		/// 不正値。
		/// </summary>
		None,
		/// <summary>
		/// 左小括弧。
		/// </summary>
		LParenthesis,
		/// <summary>
		/// 右小括弧。
		/// </summary>
		RParenthesis,
		/// <summary>
		/// 左中括弧
		/// </summary>
		LBrace,
		/// <summary>
		/// 右中括弧
		/// </summary>
		RBrace,
		/// <summary>
		/// 左大括弧
		/// </summary>
		LBracket,
		/// <summary>
		/// 右大括弧
		/// </summary>
		RBracket,
		/// <summary>
		/// 代入演算子。
		/// </summary>
		Substitution,
		/// <summary>
		/// 加算代入演算子。
		/// </summary>
		SubstitutionAdd,
		/// <summary>
		/// 減算代入演算子。
		/// </summary>
		SubstitutionSubtract,
		/// <summary>
		/// 乗算代入演算子。
		/// </summary>
		SubstitutionMultiple,
		/// <summary>
		/// 除算代入演算子。
		/// </summary>
		SubstitutionDivide,
		/// <summary>
		/// 剰余代入演算子。
		/// </summary>
		SubstitutionReminder,
		/// <summary>
		/// 論理積代入演算子。
		/// </summary>
		SubstitutionAnd,
		/// <summary>
		/// 論理和代入演算子。
		/// </summary>
		SubstitutionOr,
		/// <summary>
		/// 文の終了を表す字句。
		/// </summary>
		StatementEnd,
		/// <summary>
		/// Ifステートメントの開始字句。
		/// </summary>
		If,
		/// <summary>
		/// Elseステートメントの開始字句。
		/// </summary>
		Else,
		/// <summary>
		/// Tryステートメントの開始字句。
		/// </summary>
		Try,
		/// <summary>
		/// Catchステートメントの開始字句。
		/// </summary>
		Catch,
		/// <summary>
		/// Returnインストラクションの開始字句。
		/// </summary>
		Return,
		/// <summary>
		/// 引数と引数の区切りを表す字句。
		/// </summary>
		Separator,
		/// <summary>
		/// 比較演算子。Aが比較対象Bよりより大きい。
		/// </summary>
		GraterThan,
		/// <summary>
		/// 比較演算子。Aが比較対象Bより大きいもしくは等しい。
		/// </summary>
		GraterThanEqual,
		/// <summary>
		/// 比較演算子。Aが比較対象より小さい
		/// </summary>
		LessThan,
		/// <summary>
		/// 比較演算子。Aが比較対象より小さくもしくは等しい
		/// </summary>
		LessThanEquals,
		/// <summary>
		/// 比較演算子。Aと比較対象Bが等しい。
		/// </summary>
		Equal,
		/// <summary>
		/// 比較演算子。AはBではない。
		/// </summary>
		NotEqual,
		/// <summary>
		/// 論理NOT演算子。
		/// </summary>
		Not,
		/// <summary>
		/// 論理積演算子。
		/// </summary>
		And,
		/// <summary>
		/// 論理和演算子。
		/// </summary>
		Or,
		/// <summary>
		/// 条件付き論理積演算子。
		/// </summary>
		AndCondition,
		/// <summary>
		/// 条件付き論理和演算子。
		/// </summary>
		OrCondition,
		/// <summary>
		/// 加算演算子
		/// </summary>
		Add,
		/// <summary>
		/// 減算演算子
		/// </summary>
		Subtract,
		/// <summary>
		/// 乗算演算子
		/// </summary>
		Multiple,
		/// <summary>
		/// 除算演算子
		/// </summary>
		Divide,
		/// <summary>
		/// 剰余演算子。
		/// </summary>
		Reminder,
		/// <summary>
		/// インクリメント演算子。
		/// </summary>
		Increment,
		/// <summary>
		/// デクリメント演算子。
		/// </summary>
		Decrement,
		/// <summary>
		/// 数値定数を表す字句。
		/// </summary>
		Number,
		/// <summary>
		/// 文字列定数を表す字句。
		/// </summary>
		String,
		/// <summary>
		/// ブール定数を表す字句。
		/// </summary>
		Boolean,
		/// <summary>
		/// Null定数を表す字句。
		/// </summary>
		Null,
		/// <summary>
		/// 型の取得を表す字句。
		/// </summary>
		Type,
		/// <summary>
		/// 識別子を表す字句。
		/// </summary>
		Identifier,

		/// <summary>
		/// Appended after Identifier so the implicit numeric values of every earlier member stay
		/// the same. Insert new kinds before these only if nothing depends on those numbers.
		/// </summary>
		Invalid,
		/// <summary>
		/// Kept last for the same reason. This is separate from None, which is documented as the
		/// invalid value.
		/// </summary>
		InvalidString
	}//enum
}//namespace
