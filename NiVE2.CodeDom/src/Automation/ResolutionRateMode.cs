using System;

namespace NiVE2.CodeDom.Automation
{
	/// <summary>
	/// コンポジションのレンダリング解像度モードを定義します。
	/// </summary>
	public enum ResolutionRateMode
	{
		/// <summary>
		/// 100%表示を示します。
		/// </summary>
		Full,
		/// <summary>
		/// 50%表示を示します。
		/// </summary>
		Half,
		/// <summary>
		/// 33%表示を示します。
		/// </summary>
		Third,
		/// <summary>
		/// 25%表示を示します。
		/// </summary>
		Quarter,
		/// <summary>
		/// 12.5%表示を示します。
		/// </summary>
		HalfQuarter,
	}
}
