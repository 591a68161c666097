namespace NiVE2.Plugin.Interface
{
	/// <summary>
	/// Input plug-in that opens a file and offers its content as InputChild objects.
	/// </summary>
	public abstract class InputBase : PluginBase
	{
		/// <summary>
		/// このプラグインが対応するファイルタイプを取得
		/// ＆で区切ることで複数指定可能
		/// 例:.jpg&.jpeg
		/// ワイルドカード使用可能。*はファイルを開くダイアログの選択肢に表示されません。
		/// 例:.*
		/// </summary>
		public abstract string CorrespondingType { get; }
		/// <summary>
		/// 現在開いているファイル名を取得出来るようにしてください。ファイルを開いていない場合は
		/// null or string.Emptyを返してください
		/// </summary>
		public abstract string FileName { get; }

		/// <summary>
		/// 初期化時の処理。ここで描画デバイスやDirectSoundの生成など重い処理を呼ぶとスレッドがデッドロックします。
		/// </summary>
		public abstract void Initialize();
		/// <summary>
		/// ファイルを開く処理
		/// </summary>
		/// <returns>ファイルを開けることが出来たらtrue</returns>
		public abstract bool Load( string file);
		/// <summary>
		/// 開いている内容を子オブジェクトとして返します
		/// </summary>
		public abstract InputChild[] GetChildInput();
		/// <summary>
		/// Extra state to keep with saved data, handed back to LoadInnerData.
		/// </summary>
		public abstract object SaveInnerData();
		public abstract void LoadInnerData(object data);
		/// <summary>
		/// 前回中断終了のLoad処理をこれでやるならtrue
		/// </summary>
		public virtual bool LoadSettingPrevLoad { get { return false; } }
	}

}
