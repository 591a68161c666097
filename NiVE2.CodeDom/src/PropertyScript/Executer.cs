using NiVE2.CodeDom.Automation;
using NiVE2.CodeDom.Expression;

using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Utils;
using NiVE2.Data.Project;
using NiVE2.Drawing;

namespace NiVE2.CodeDom.PropertyScript
{
	/// <summary>
	/// ExpressionDelegate流のデリゲート。
	/// </summary>
	/// <param name="executer">実行クラスのインスタンス。</param>
	/// <returns>演算結果。</returns>
	delegate object ExpressionDelegate( Executer executer );
}
