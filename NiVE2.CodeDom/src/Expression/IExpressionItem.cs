namespace NiVE2.CodeDom.Expression
{
	/// <summary>
	/// Context handed to an expression as thisItem. ParentItem gives the enclosing item, and Turn
	/// orders evaluation, with smaller values evaluated first.
	/// </summary>
	public interface IExpressionItem
	{
		/// <summary>
		/// エクスプレッションコンテキストのアイテムコードを取得します。
		/// </summary>
		int ItemCode { get; }

		/// <summary>
		/// エクスプレッションコンテキストのアイテム名を取得します。
		/// </summary>
		string ItemName { get; }

		/// <summary>
		/// エクスプレッションコンテキストの親アイテムを取得します。
		/// </summary>
		IExpressionItem ParentItem { get; }

		/// <summary>
		/// エクスプレッションコンテキストの実行順を取得します。
		/// 値が小さいほど評価順が早くなります。
		/// </summary>
		int Turn { get; }
	}//interface

	/// <summary>
	/// A composition seen from an expression. ExecuteExpression runs this composition's context at
	/// the given time and returns its results, so one expression can read another composition's
	/// values.
	/// </summary>
	public interface IExpressionComposition : IExpressionItem
	{
		/// <summary>
		/// このコンポジションのエクスプレッションコンテキストを実行し、
		/// コンポジションのエクスプレッション情報を取得します。
		/// </summary>
		/// <param name="time">実行する時間。</param>
		/// <returns>実行結果が格納されたオブジェクト。</returns>
		ExpressionPropertyContainer ExecuteExpression( double time );
	}//interface

	/// <summary>
	/// A layer seen from an expression. Unlike ParentItem, ParentExpressionLayer follows only the
	/// direct parent layer link and is null when there is no parent.
	/// </summary>
	public interface IExpressionLayer : IExpressionItem
	{
		/// <summary>
		/// 直接の親レイヤを取得します。もし親レイヤが無い場合には null が格納されます。
		/// </summary>
		IExpressionLayer ParentExpressionLayer { get; }
	}//interface
}//namespace
