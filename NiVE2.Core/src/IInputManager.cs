using System;
using NiVE2.Plugin.Interface;
using NiVE2.Data.Project;

namespace NiVE2.Core
{
	/// <summary>
	/// inputを管理するインターフェースです。
	/// </summary>
	public interface IInputManager : IDisposable
	{
		/// <summary>
		/// 指定したメディアを扱うプラグインを作成し追加します。
		/// </summary>
		/// <param name="file">追加するメディアの名前</param>
		/// <param name="plugin">使用するプラグイン</param>
		/// <returns>追加したプラグインの情報</returns>
		InputChild[] AddInput(string file, Type plugin);

		/// <summary>
		/// 指定したプラグインの設定で追加します。
		/// </summary>
		/// <param name="input">追加するInput</param>
		/// <returns>追加したプラグインの情報</returns>
		InputChild[] AddInput(InputBase input);

		/// <summary>
		/// Inputを削除します。
		/// </summary>
		/// <param name="child">削除するInput</param>
		void RemoveInput(InputChild child);

		/// <summary>
		/// Inputを削除します。
		/// </summary>
		/// <param name="input">削除するInput</param>
		void RemoveInput(InputBase input);

		/// <summary>
		/// 指定した情報から子を作成します。
		/// </summary>
		/// <param name="data">情報</param>
		/// <param name="childCode">子の番号</param>
		/// <returns>作成された子</returns>
		InputChild GetInputFromData(InputData data, int childCode);

		/// <summary>
		/// 条件に合致する InputBase を取得します。
		/// </summary>
		/// <param name="file">使用するメディアのファイル</param>
		/// <param name="plugin">使用するプラグイン</param>
		/// <returns>条件に合致したInputBase</returns>
		InputBase FindInputBase(string file, Type plugin);

		/// <summary>
		/// テキスト用 InputChild を取得します。
		/// </summary>
		/// <returns>テキスト用 InputChild</returns>
		InputChild GetText();

		/// <summary>
		/// シェイプ用 InputChild を取得します。
		/// </summary>
		/// <returns>シェイプ用 InputChild</returns>
		InputChild GetShape();

		/// <summary>
		/// プリミティブの子を含む全ての現在管理している InputChild を取得します。
		/// </summary>
		/// <returns>全ての現在管理している InputChild</returns>
		InputChild[] GetAllInputChild();

		/// <summary>
		/// 全ての現在管理している InputChild を取得します。
		/// </summary>
		/// <param name="addPrimitive">プリミティブを含むかを示す値</param>
		/// <returns>全ての現在管理している InputChild</returns>
		InputChild[] GetAllInputChild(bool addPrimitive);

		/// <summary>
		/// 情報を保存します。
		/// </summary>
		/// <param name="basePath">相対パスのベースになるパス 相対パスを使わない場合は 空文字列 か 空参照 を指定してください。</param>
		/// <returns>保存した情報</returns>
		InputData[] SaveData(string basePath);

		/// <summary>
		/// 情報を設定します。
		/// </summary>
		/// <param name="data">保存してあった情報</param>
		/// <param name="basePath">相対パスのベースになるパス 相対パスを使わない場合は 空文字列 か 空参照 を指定してください。</param>
		void LoadData(InputData[] data, string basePath);
	}
}
