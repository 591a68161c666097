using System;
using System.Drawing;

using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Utils;
using NiVE2.Data.Project;
using NiVE2.Utils;
using NiVE2.Drawing;

namespace NiVE2.CodeDom.Automation
{
	public interface IAutomationManager
	{
		#region プロパティの変更
		/// <summary>
		/// レイヤの映像の有効フラグを変更します。
		/// </summary>
		/// <param name="layer">変更するレイヤ。</param>
		/// <param name="enable">設定する有効フラグの値。</param>
		void ChangeEnableVideo(ILayer layer, bool enable);
		/// <summary>
		/// レイヤの映像の有効フラグを変更します。
		/// </summary>
		/// <param name="layer">変更するレイヤの配列。</param>
		/// <param name="enable">設定する有効フラグの値。</param>
		void ChangeEnableVideo(ILayer[] layer, bool enable);

		/// <summary>
		/// レイヤの音声の有効フラグを変更します。
		/// </summary>
		/// <param name="layer">変更するレイヤ。</param>
		/// <param name="enable">設定する有効フラグの値。</param>
		void ChangeEnableAudio(ILayer layer, bool enable);
		/// <summary>
		/// レイヤの音声の有効フラグを変更します。
		/// </summary>
		/// <param name="layer">変更するレイヤの配列。</param>
		/// <param name="enable">設定する有効フラグの値。</param>
		void ChangeEnableAudio(ILayer[] layer, bool enable);

		/// <summary>
		/// レイヤのShy有効フラグを変更します。
		/// </summary>
		/// <param name="layer">変更するレイヤ。</param>
		/// <param name="enable">設定するShy有効フラグの値。</param>
		void ChangeEnableShy(ILayer layer, bool enable);
		/// <summary>
		/// レイヤのShy有効フラグを変更します。
		/// </summary>
		/// <param name="layer">変更するレイヤの配列。</param>
		/// <param name="enable">設定するShy有効フラグの値。</param>
		void ChangeEnableShy(ILayer[] layer, bool enable);

		/// <summary>
		/// レイヤの高レンダリング品質有効フラグを変更します。
		/// </summary>
		/// <param name="layer">変更するレイヤ。</param>
		/// <param name="enable">設定する高レンダリング品質有効フラグの値。</param>
		void ChangeEnableHighRenderingQuality(ILayer layer, bool enable);
		/// <summary>
		/// レイヤの高レンダリング品質有効フラグを変更します。
		/// </summary>
		/// <param name="layer">変更するレイヤの配列。</param>
		/// <param name="enable">設定する高レンダリング品質有効フラグの値。</param>
		void ChangeEnableHighRenderingQuality(ILayer[] layer, bool enable);
		/// <summary>
		/// レイヤのエフェクト有効フラグを変更します。
		/// </summary>
		/// <param name="layer">変更するレイヤ。</param>
		/// <param name="enable">設定するエフェクト有効フラグの値。</param>
		void ChangeEnableEffect(ILayer layer, bool enable);
		/// <summary>
		/// レイヤのエフェクト有効フラグを変更します。
		/// </summary>
		/// <param name="layer">変更するレイヤの配列。</param>
		/// <param name="enable">設定するエフェクト有効フラグの値。</param>
		void ChangeEnableEffect(ILayer[] layer, bool enable);

		/// <summary>
		/// レイヤのMotionBlur有効フラグを変更します。
		/// </summary>
		/// <param name="layer">変更するレイヤ。</param>
		/// <param name="enable">設定するMotionBlur有効フラグの値。</param>
		void ChangeEnableMotionBlur(ILayer layer, bool enable);
		/// <summary>
		/// レイヤのMotionBlur有効フラグを変更します。
		/// </summary>
		/// <param name="layer">変更するレイヤの配列。</param>
		/// <param name="enable">設定するMotionBlur有効フラグの値。</param>
		void ChangeEnableMotionBlur(ILayer[] layer, bool enable);

		/// <summary>
		/// レイヤの3D有効フラグを変更します。
		/// </summary>
		/// <param name="layer">変更するレイヤ。</param>
		/// <param name="enable">設定する3D有効フラグの値。</param>
		void ChangeEnable3D(ILayer layer, bool enable);
		/// <summary>
		/// レイヤの3D有効フラグを変更します。
		/// </summary>
		/// <param name="layer">変更するレイヤの配列。</param>
		/// <param name="enable">設定する3D有効フラグの値。</param>
		void ChangeEnable3D(ILayer[] layer, bool enable);

		/// <summary>
		/// レイヤのフレームブレンド設定を設定します。
		/// </summary>
		/// <param name="layer">変更するレイヤ。</param>
		/// <param name="blendMode">フレームブレンドの設定。</param>
		void ChangeFrameBlendMode(ILayer layer, FrameBlendMode blendMode);
		/// <summary>
		/// レイヤのフレームブレンド設定を設定します。
		/// </summary>
		/// <param name="layer">変更するレイヤの配列。</param>
		/// <param name="blendMode">フレームブレンドの設定。</param>
		void ChangeFrameBlendMode( ILayer[] layer, FrameBlendMode blendMode );

		/// <summary>
		/// エフェクトの有効フラグを変更します。
		/// </summary>
		/// <param name="effect">変更するエフェクト。</param>
		/// <param name="enable">設定する有効フラグの値。</param>
		void ChangeEnableEffect(IEffect effect, bool enable);
		/// <summary>
		/// エフェクトの有効フラグを変更します。
		/// </summary>
		/// <param name="effect">変更するエフェクトの配列。</param>
		/// <param name="enable">設定する有効フラグの値。</param>
		void ChangeEnableEffect(IEffect[] effect, bool enable);

		/// <summary>
		/// レイヤの名前を変更します。
		/// </summary>
		/// <param name="layer">変更するレイヤ。</param>
		/// <param name="name">変更する名前。</param>
		void ChangeLayerName(ILayer layer, string name);

		/// <summary>
		/// エフェクトの名前を変更します。
		/// </summary>
		/// <param name="effect">変更するエフェクト。</param>
		/// <param name="name">変更する名前。</param>
		void ChangeEffectName(IEffect effect, string name);

		/// <summary>
		/// レイヤの再生時間を変更します。
		/// </summary>
		/// <param name="layer">変更するレイヤ。</param>
		/// <param name="time">設定する再生長。</param>
		/// <param name="reverse">逆再生にする場合はtrue、そうでなければfalse。</param>
		void ChangeDuration(ILayer layer, double time, bool reverse);

		/// <summary>
		/// V1のレイヤ配置時間柄を変更します。
		/// </summary>
		/// <param name="layer">変更するレイヤ。</param>
		/// <param name="time">設定する配置時間。</param>
		void ChangeLayerTime(ILayer layer, double time);
		/// <summary>
		/// V1のレイヤ配置時間柄を変更します。
		/// </summary>
		/// <param name="layer">変更するレイヤの配列。</param>
		/// <param name="time">設定する配置時間。</param>
		void ChangeLayerTime(ILayer[] layer, double time);

		/// <summary>
		/// V1のレイヤイン点を変更します。
		/// </summary>
		/// <param name="layer">変更するレイヤ。</param>
		/// <param name="time">設定するイン点。</param>
		void ChangeInPoint(ILayer layer, double time);
		/// <summary>
		/// V1のレイヤイン点を変更します。
		/// </summary>
		/// <param name="layer">変更するレイヤの配列。</param>
		/// <param name="time">設定するイン点。</param>
		void ChangeInPoint(ILayer[] layer, double time);

		/// <summary>
		/// V1のレイヤアウト点を変更します。
		/// </summary>
		/// <param name="layer">変更するレイヤ。</param>
		/// <param name="time">設定するアウト点。</param>
		void ChangeOutPoint(ILayer layer, double time);
		/// <summary>
		/// V1のレイヤアウト点を変更します。
		/// </summary>
		/// <param name="layer">変更するレイヤの配列。</param>
		/// <param name="time">設定するアウト点。</param>
		void ChangeOutPoint(ILayer[] layer, double time);

		/// <summary>
		/// コンポジション設定を変更します。
		/// </summary>
		/// <param name="composition">変更するコンポジション。</param>
		/// <param name="setting">設定するコンポジション設定。</param>
		void ChangeCompositionSetting(IComposition composition, CompositionSetting setting);

		/// <summary>
		/// レイヤの親レイヤを設定します。
		/// </summary>
		/// <param name="layer">変更するレイヤ。</param>
		/// <param name="newParent">親レイヤ。nullの場合、親レイヤがないことになります。</param>
		void ChangeParent(ILayer layer, ILayer newParent);
		/// <summary>
		/// レイヤの親レイヤを設定します。
		/// </summary>
		/// <param name="layer">変更するレイヤの配列。</param>
		/// <param name="newParent">親レイヤ。nullの場合、親レイヤがないことになります。</param>
		void ChangeParent(ILayer[] layer, ILayer newParent);

		/// <summary>
		/// レイヤの親レイヤを設定します。
		/// </summary>
		/// <param name="layer">変更するレイヤ。</param>
		/// <param name="newParent">親レイヤ。nullの場合、親レイヤがないことになります。</param>
		/// <param name="setTime">設定する時間。このメソッドは関連付け前後でこの値に指定された時間のプロパティの値が保持されます。つまりこの値を変更できます。</param>
		void ChangeParent(ILayer layer, ILayer newParent, double setTime);
		/// <summary>
		/// レイヤの親レイヤを設定します。
		/// </summary>
		/// <param name="layer">変更するレイヤの配列。</param>
		/// <param name="newParent">親レイヤ。nullの場合、親レイヤがないことになります。</param>
		/// <param name="setTime">設定する時間。このメソッドは関連付け前後でこの値に指定された時間のプロパティの値が保持されます。つまりこの値を変更できます。</param>
		void ChangeParent(ILayer[] layer, ILayer newParent, double setTime);
		#endregion
		#region コンポジション設定の変更
		/// <summary>
		/// 特定のコンポジションの中にある全てのShyの有効フラグを設定します。
		/// </summary>
		/// <param name="composition">対象のコンポジション。</param>
		/// <param name="enable">設定するフラグの値。</param>
		void ChangeShyCompositionSwitch(IComposition composition, bool enable);
		/// <summary>
		/// 特定のコンポジションの中にある全てのShyの有効フラグを設定します。
		/// </summary>
		/// <param name="composition">対象のコンポジションの配列。</param>
		/// <param name="enable">設定するフラグの値。</param>
		void ChangeShyCompositionSwitch(IComposition[] composition, bool enable);
		/// <summary>
		/// 特定のコンポジションの中にある全てのフレームブレンドの有効フラグを設定します。
		/// </summary>
		/// <param name="composition">対象のコンポジション。</param>
		/// <param name="enable">設定するフラグの値。</param>
		void ChangeFrameBlendCompositionSwitch(IComposition composition, bool enable);
		/// <summary>
		/// 特定のコンポジションの中にある全てのフレームブレンドの有効フラグを設定します。
		/// </summary>
		/// <param name="composition">対象のコンポジションの配列。</param>
		/// <param name="enable">設定するフラグの値。</param>
		void ChangeFrameBlendCompositionSwitch(IComposition[] composition, bool enable);
		/// <summary>
		/// 特定のコンポジションの中にある全てのモーションブラーの有効フラグを設定します。
		/// </summary>
		/// <param name="composition">対象のコンポジション。</param>
		/// <param name="enable">設定するフラグの値。</param>
		void ChangeMotionBlurCompositionSwitch(IComposition composition, bool enable);
		/// <summary>
		/// 特定のコンポジションの中にある全てのモーションブラーの有効フラグを設定します。
		/// </summary>
		/// <param name="composition">対象のコンポジションの配列。</param>
		/// <param name="enable">設定するフラグの値。</param>
		void ChangeMotionBlurCompositionSwitch(IComposition[] composition, bool enable);
		/// <summary>
		/// 特定のコンポジションのレンダリング解像度を変更します。
		/// </summary>
		/// <param name="composition">対象のコンポジション。</param>
		/// <param name="mode">コンポジションのレンダリング解像度。</param>
		void ChangeResolutionRate(IComposition composition, ResolutionRateMode mode);
		/// <summary>
		/// 特定のコンポジションのレンダリング解像度を変更します。
		/// </summary>
		/// <param name="composition">対象のコンポジションの配列。</param>
		/// <param name="mode">コンポジションのレンダリング解像度。</param>
		void ChangeResolutionRate(IComposition[] composition, ResolutionRateMode mode);
		#endregion
		#region アイテムとプラグインの取得
		/// <summary>
		/// コンポジションを取得します。
		/// </summary>
		/// <returns>コンポジションの配列。</returns>
		IComposition[] GetComposition();
		/// <summary>
		/// 入力アイテムを取得します。
		/// </summary>
		/// <returns>入力アイテムの配列。</returns>
		InputChild[] GetInputChild();

		/// <summary>
		/// 全てのレンダラプラグインを取得します。
		/// </summary>
		/// <returns>プラグイン名と型の辞書。</returns>
		ReadOnlyDictionary<string, Type> GetAllRendererPlugin();
		/// <summary>
		/// 指定した名前のレンダラプラグインを取得します。
		/// </summary>
		/// <param name="pluginName">プラグイン名。</param>
		/// <returns>プラグインの型。</returns>
		Type GetRendererPlugin(string pluginName);

		/// <summary>
		/// 全ての入力プラグインを取得します。
		/// </summary>
		/// <returns>プラグイン名と型の辞書。</returns>
		ReadOnlyDictionary<string, Type> GetAllInputPlugin();
		/// <summary>
		/// 指定した名前の入力プラグインを取得します。
		/// </summary>
		/// <param name="pluginName">プラグイン名。</param>
		/// <returns>プラグインの型。</returns>
		Type GetInputPlugin(string pluginName);

		/// <summary>
		/// 全てのエフェクトプラグインを取得します。
		/// </summary>
		/// <returns>プラグイン名と型の辞書。</returns>
		ReadOnlyDictionary<string, Type> GetAllEffectPlugin();
		/// <summary>
		/// 指定した名前のエフェクトプラグインを取得します。
		/// </summary>
		/// <param name="pluginName">プラグイン名。</param>
		/// <returns>プラグインの型。</returns>
		Type GetEffectPlugin(string pluginName);
		#endregion
		#region アイテムの追加
		/// <summary>
		/// ファイルを読み込みます。
		/// </summary>
		/// <param name="itemDirectory">追加先のアイテムディレクトリ。</param>
		/// <param name="plugin">読み込みに使用する入力プラグインの型。</param>
		/// <param name="file">読み込むファイルの配列。</param>
		/// <returns>追加された入力アイテムの配列。</returns>
		InputChild[] LoadFile(string itemDirectory, Type plugin, string[] file);
		/// <summary>
		/// 新しい平面画像を作成します。
		/// </summary>
		/// <param name="itemDirectory">追加先のアイテムディレクトリ。</param>
		/// <param name="color">画像の色。</param>
		/// <param name="size">画像のサイズ。</param>
		/// <returns>追加された入力アイテムの配列。</returns>
		InputChild[] NewColorImage(string itemDirectory, Color color, Size size);
		/// <summary>
		/// 新しいコンポジションを作成します。
		/// </summary>
		/// <param name="itemDirectory">追加先のアイテムディレクトリ。</param>
		/// <param name="setting">コンポジション設定。</param>
		/// <returns>追加された入力アイテムの配列。</returns>
		InputChild[] NewComposition(string itemDirectory, CompositionSetting setting);
		#endregion
		#region レイヤとエフェクトの追加
		/// <summary>
		/// コンポジションにレイヤを追加します。
		/// </summary>
		/// <param name="composition">追加先のコンポジション。</param>
		/// <param name="input">レイヤの元になる入力アイテム。</param>
		/// <param name="sourceName">ソース名。</param>
		/// <returns>追加されたレイヤ。</returns>
		ILayer AddLayer(IComposition composition, InputChild input, string sourceName);
		/// <summary>
		/// コンポジションにテキストレイヤを追加します。
		/// </summary>
		/// <param name="composition">追加先のコンポジション。</param>
		/// <returns>追加されたレイヤ。</returns>
		ILayer AddText(IComposition composition);
		/// <summary>
		/// コンポジションにシェイプレイヤを追加します。
		/// </summary>
		/// <param name="composition">追加先のコンポジション。</param>
		/// <returns>追加されたレイヤ。</returns>
		ILayer AddShape(IComposition composition);
		/// <summary>
		/// コンポジションにカメラレイヤを追加します。
		/// </summary>
		/// <param name="composition">追加先のコンポジション。</param>
		/// <returns>追加されたレイヤ。</returns>
		ILayer AddCamera(IComposition composition);
		/// <summary>
		/// コンポジションにヌルオブジェクトを追加します。
		/// </summary>
		/// <param name="composition">追加先のコンポジション。</param>
		/// <returns>追加されたレイヤ。</returns>
		ILayer AddNullObject(IComposition composition);
		/// <summary>
		/// コンポジションにライトレイヤを追加します。
		/// </summary>
		/// <param name="composition">追加先のコンポジション。</param>
		/// <returns>追加されたレイヤ。</returns>
		ILayer AddLight(IComposition composition);
		/// <summary>
		/// レイヤにエフェクトを追加します。
		/// </summary>
		/// <param name="layer">追加先のレイヤ。</param>
		/// <param name="effect">追加するエフェクトプラグインの型。</param>
		/// <returns>追加されたエフェクト。</returns>
		IEffect AddEffect(ILayer layer, Type effect);
		#endregion
		#region レイヤの編集
		/// <summary>
		/// レイヤをコピーします。
		/// </summary>
		/// <param name="layer">コピーするレイヤ。</param>
		/// <returns>レイヤのデータ。</returns>
		LayerData CopyLayer(ILayer layer);
		/// <summary>
		/// レイヤをコピーします。
		/// </summary>
		/// <param name="layer">コピーするレイヤの配列。</param>
		/// <returns>レイヤのデータの配列。</returns>
		LayerData[] CopyLayer(ILayer[] layer);
		/// <summary>
		/// レイヤを切り取ります。
		/// </summary>
		/// <param name="layer">切り取るレイヤ。</param>
		/// <returns>レイヤのデータ。</returns>
		LayerData CutLayer(ILayer layer);
		/// <summary>
		/// レイヤを切り取ります。
		/// </summary>
		/// <param name="layer">切り取るレイヤの配列。</param>
		/// <returns>レイヤのデータの配列。</returns>
		LayerData[] CutLayer(ILayer[] layer);
		/// <summary>
		/// レイヤを貼り付けます。
		/// </summary>
		/// <param name="composition">貼り付け先のコンポジション。</param>
		/// <param name="data">貼り付けるレイヤのデータ。</param>
		/// <returns>貼り付けられたレイヤ。</returns>
		ILayer PasteLayer(IComposition composition, LayerData data);
		/// <summary>
		/// レイヤを貼り付けます。
		/// </summary>
		/// <param name="composition">貼り付け先のコンポジション。</param>
		/// <param name="data">貼り付けるレイヤのデータの配列。</param>
		/// <returns>貼り付けられたレイヤの配列。</returns>
		ILayer[] PasteLayer(IComposition composition, LayerData[] data);
		/// <summary>
		/// レイヤを分割します。
		/// </summary>
		/// <param name="layer">分割するレイヤ。</param>
		/// <param name="divideTime">分割する時間。</param>
		/// <returns>分割で作成されたレイヤ。</returns>
		ILayer DivideLayer(ILayer layer, double divideTime);
		/// <summary>
		/// レイヤを分割します。
		/// </summary>
		/// <param name="layer">分割するレイヤの配列。</param>
		/// <param name="divideTime">分割する時間。</param>
		/// <returns>分割で作成されたレイヤの配列。</returns>
		ILayer[] DivideLayer(ILayer[] layer, double divideTime);
		#endregion
		#region エフェクトの編集
		/// <summary>
		/// エフェクトをコピーします。
		/// </summary>
		/// <param name="effect">コピーするエフェクト。</param>
		/// <returns>エフェクトのデータ。</returns>
		EffectData CopyEffect(IEffect effect);
		/// <summary>
		/// エフェクトをコピーします。
		/// </summary>
		/// <param name="effect">コピーするエフェクトの配列。</param>
		/// <returns>エフェクトのデータの配列。</returns>
		EffectData[] CopyEffect(IEffect[] effect);
		/// <summary>
		/// エフェクトを切り取ります。
		/// </summary>
		/// <param name="effect">切り取るエフェクト。</param>
		/// <returns>エフェクトのデータ。</returns>
		EffectData CutEffect(IEffect effect);
		/// <summary>
		/// エフェクトを切り取ります。
		/// </summary>
		/// <param name="effect">切り取るエフェクトの配列。</param>
		/// <returns>エフェクトのデータの配列。</returns>
		EffectData[] CutEffect(IEffect[] effect);
		/// <summary>
		/// エフェクトを貼り付けます。
		/// </summary>
		/// <param name="layer">貼り付け先のレイヤ。</param>
		/// <param name="data">貼り付けるエフェクトのデータ。</param>
		/// <returns>貼り付けられたエフェクト。</returns>
		IEffect PasteEffect(ILayer layer, EffectData data);
		/// <summary>
		/// エフェクトを貼り付けます。
		/// </summary>
		/// <param name="layer">貼り付け先のレイヤ。</param>
		/// <param name="data">貼り付けるエフェクトのデータの配列。</param>
		/// <returns>貼り付けられたエフェクトの配列。</returns>
		IEffect[] PasteEffect(ILayer layer, EffectData[] data);
		#endregion
		#region プロパティとキーフレーム
		/// <summary>
		/// レイヤのプロパティ名を取得します。
		/// </summary>
		/// <param name="layer">対象のレイヤ。</param>
		/// <returns>プロパティ名の配列。</returns>
		string[] GetPropertyNames(ILayer layer);
		/// <summary>
		/// エフェクトのプロパティ名を取得します。
		/// </summary>
		/// <param name="effect">対象のエフェクト。</param>
		/// <returns>プロパティ名の配列。</returns>
		string[] GetPropertyNames(IEffect effect);

		/// <summary>
		/// レイヤのプロパティのキーフレーム作成フラグを取得します。
		/// </summary>
		/// <param name="layer">対象のレイヤ。</param>
		/// <param name="propertyName">プロパティ名。</param>
		/// <returns>キーフレーム作成フラグの値。</returns>
		bool GetMakeKeyFrame(ILayer layer, string propertyName);
		/// <summary>
		/// エフェクトのプロパティのキーフレーム作成フラグを取得します。
		/// </summary>
		/// <param name="effect">対象のエフェクト。</param>
		/// <param name="propertyName">プロパティ名。</param>
		/// <returns>キーフレーム作成フラグの値。</returns>
		bool GetMakeKeyFrame(IEffect effect, string propertyName);
		/// <summary>
		/// レイヤのプロパティのキーフレーム作成フラグを変更します。
		/// </summary>
		/// <param name="layer">対象のレイヤ。</param>
		/// <param name="propertyName">プロパティ名。</param>
		/// <param name="enable">設定するフラグの値。</param>
		void ChangeMakeKeyFrame(ILayer layer, string propertyName, bool enable);
		/// <summary>
		/// エフェクトのプロパティのキーフレーム作成フラグを変更します。
		/// </summary>
		/// <param name="effect">対象のエフェクト。</param>
		/// <param name="propertyName">プロパティ名。</param>
		/// <param name="enable">設定するフラグの値。</param>
		void ChangeMakeKeyFrame(IEffect effect, string propertyName, bool enable);

		/// <summary>
		/// レイヤのプロパティを取得します。
		/// </summary>
		/// <param name="layer">対象のレイヤ。</param>
		/// <param name="propertyName">プロパティ名。</param>
		/// <param name="time">取得する時間。</param>
		/// <returns>プロパティ。</returns>
		PropertyBase GetProperty(ILayer layer, string propertyName, double time);
		/// <summary>
		/// エフェクトのプロパティを取得します。
		/// </summary>
		/// <param name="effect">対象のエフェクト。</param>
		/// <param name="propertyName">プロパティ名。</param>
		/// <param name="time">取得する時間。</param>
		/// <returns>プロパティ。</returns>
		PropertyBase GetProperty(IEffect effect, string propertyName, double time);
		/// <summary>
		/// レイヤのプロパティを設定します。
		/// </summary>
		/// <param name="layer">対象のレイヤ。</param>
		/// <param name="property">設定するプロパティ。</param>
		/// <param name="time">設定する時間。</param>
		void SetProperty(ILayer layer, PropertyBase property, double time);
		/// <summary>
		/// エフェクトのプロパティを設定します。
		/// </summary>
		/// <param name="effect">対象のエフェクト。</param>
		/// <param name="property">設定するプロパティ。</param>
		/// <param name="time">設定する時間。</param>
		void SetProperty(IEffect effect, PropertyBase property, double time);

		/// <summary>
		/// レイヤのプロパティから条件に一致するキーフレームを検索します。
		/// </summary>
		/// <param name="layer">対象のレイヤ。</param>
		/// <param name="propertyName">プロパティ名。</param>
		/// <param name="match">検索条件。</param>
		/// <returns>見つかったキーフレーム。</returns>
		KeyFrame FindKeyFrame(ILayer layer, string propertyName, Predicate<KeyFrame> match);
		/// <summary>
		/// エフェクトのプロパティから条件に一致するキーフレームを検索します。
		/// </summary>
		/// <param name="effect">対象のエフェクト。</param>
		/// <param name="propertyName">プロパティ名。</param>
		/// <param name="match">検索条件。</param>
		/// <returns>見つかったキーフレーム。</returns>
		KeyFrame FindKeyFrame(IEffect effect, string propertyName, Predicate<KeyFrame> match);
		/// <summary>
		/// レイヤにキーフレームを追加します。
		/// </summary>
		/// <param name="layer">対象のレイヤ。</param>
		/// <param name="keyFrame">追加するキーフレーム。</param>
		void AddKeyFrame(ILayer layer, KeyFrame keyFrame);
		/// <summary>
		/// エフェクトにキーフレームを追加します。
		/// </summary>
		/// <param name="effect">対象のエフェクト。</param>
		/// <param name="keyFrame">追加するキーフレーム。</param>
		void AddKeyFrame(IEffect effect, KeyFrame keyFrame);
		/// <summary>
		/// レイヤのプロパティからキーフレームを削除します。
		/// </summary>
		/// <param name="layer">対象のレイヤ。</param>
		/// <param name="propertyName">プロパティ名。</param>
		/// <param name="time">削除するキーフレームの時間。</param>
		void RemoveKeyFrame(ILayer layer, string propertyName, double time);
		/// <summary>
		/// エフェクトのプロパティからキーフレームを削除します。
		/// </summary>
		/// <param name="effect">対象のエフェクト。</param>
		/// <param name="propertyName">プロパティ名。</param>
		/// <param name="time">削除するキーフレームの時間。</param>
		void RemoveKeyFrame(IEffect effect, string propertyName, double time);
		#endregion
	}
}
