using System;
using NiVE2.Data.Project;
using NiVE2.Plugin.Interface;

namespace NiVE2.Core
{
	/// <summary>
	/// エフェクトのプロパティです。
	/// </summary>
	public interface IEffectProperty : IDisposable
	{
		/// <summary>
		/// Effectの処理が行われる順番を取得または設定します。
		/// </summary>
		int Turn { get; set; }

		/// <summary>
		/// アイテムのコードを取得します。
		/// </summary>
		int ItemCode { get; }

		/// <summary>
		/// 音声のみに影響を与えるEffectかを示す値を取得します。
		/// </summary>
		bool IsAudioEffect { get; }

		/// <summary>
		/// 映像のみに影響を与えるEffectかを示す値を取得します。
		/// </summary>
		bool IsVideoEffect { get; }

		/// <summary>
		/// レイヤーの設定を必要とするかを示す値を取得します
		/// </summary>
		bool SimulationEffect { get; }

		/// <summary>
		/// エフェクトを使用するかを示す値を取得または設定します。
		/// </summary>
		bool EnableEffect { get; set; }

		/// <summary>
		/// エクスプレッションを使用するかを示す値を取得または設定します。
		/// </summary>
		bool EnableExpression { get; set; }

		/// <summary>
		/// Effect名を取得または設定します。
		/// </summary>
		string ItemName { get; set; }

		/// <summary>
		/// エフェクトがかかるレイヤーを取得します。
		/// </summary>
		ILayerProperty Layer { get; }

		/// <summary>
		/// エフェクトの処理を行う EffectBase を取得します。
		/// </summary>
		EffectBase EffectBase { get; }

		/// <summary>
		/// プロパティを取得します。
		/// </summary>
		/// <returns>プロパティ</returns>
		IPropertyManager[] GetPropertyManager();

		/// <summary>
		/// プロパティのコントロールを取得します。
		/// </summary>
		/// <returns>プロパティのコントロール</returns>
		PropertyEditControlBase[] GetPropertyControl();

		/// <summary>
		/// 情報を保存します。
		/// </summary>
		/// <returns>保存した情報</returns>
		EffectData SaveData();

		/// <summary>
		/// 情報を設定します。
		/// </summary>
		/// <param name="data">保存してあった情報</param>
		void LoadData(EffectData data);

		/// <summary>
		/// Expressionを取得します。
		/// </summary>
		Expression Expression { get; }
	}
}
