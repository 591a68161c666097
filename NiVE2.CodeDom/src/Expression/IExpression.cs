using NiVE2.Plugin.Interface;

namespace NiVE2.CodeDom.Expression
{
	/// <summary>
	/// 式の結果を NiVE2 に埋め込む場合はこのインターフェイスを実装します。<para />
	/// このインターフェースはランタイムによる動的なコードの変更はサポートしていません。<para />
	/// グローバルフィールドに直接ランタイムから依存するような変数を格納するとエラーの原因になります。
	/// </summary>
	public interface IExpression
	{
		/// <summary>
		/// 初期化メソッド。使い方は任意で、処理を省いても構いません。
		/// </summary>
		void Initialize();

		/// <summary>
		/// 式の結果を生成します。
		/// </summary>
		/// <param name="time">計算を行う時間。通常は現在の時間が格納されます。</param>
		/// <param name="property">現在の式によって値を取得、格納される式の結果。</param>
		/// <param name="thisItem">現在の式を実行するレイヤ。</param>
		/// <param name="composition">現在のレイヤが属するコンポジションの配列。一番上にあるコンポジションは 0 番目に格納されます。</param>
		void Expression( double time, ExpressionPropertyContainer property, IExpressionItem thisItem, IExpressionComposition[] composition );

		/// <summary>
		/// 式の結果が生成された後にデータの監視対象プロパティを取得する場合は式を構成するこのメソッドを定義します。<para />
		/// Expressionメソッドの最終行に配置するようにして下さい。
		/// </summary>
		PropertyBase[] GetMonitor();
	}//interface
}//namespace
