using System;

namespace NiVE2.CodeDom.Expression
{
	/// <summary>
	/// スクリプトの実行を拒否した理由を表します
	/// </summary>
	[Serializable]
	public enum RefuseCause
	{
		/// <summary>
		/// RefuseAttribute を適用したメンバを使用しようとしました。
		/// </summary>
		AppliedRefuseAttribute,

		/// <summary>
		/// RefuseNamespaceAttribute で指定されたネームスペースを使用しようとしました。
		/// </summary>
		UsedRefuseNamespace,

		/// <summary>
		/// デリゲートを作成しようとしています。
		/// </summary>
		UseDelegate,

		/// <summary>
		/// アセンブリを追跡しようとしています。
		/// </summary>
		CantTrackingAssembly,

		/// <summary>
		/// 不明
		/// </summary>
		Unknown
	}//enum
}//namespace
