using System;

namespace NiVE2.Plugin.Interface
{
	/// <summary>
	/// Common contract for all plug-ins. The internal constructor means only this assembly can
	/// derive from it directly, through EffectBase or InputBase.
	/// </summary>
	public abstract class PluginBase : IDisposable
	{
		/// <summary>
		/// プラグイン名を取得
		/// </summary>
		public abstract string PluginName { get; }
		/// <summary>
		/// プラグインの作者を取得
		/// </summary>
		public abstract string Author { get; }
		/// <summary>
		/// プラグインの情報URLを取得
		/// </summary>
		public abstract string InfoLink { get; }
		/// <summary>
		/// プラグインの説明を取得
		/// </summary>
		public abstract string Description { get; }


		/// <summary>
		/// プラグインが使用しているリソース開放時に呼ばれます
		/// </summary>
		public abstract void Dispose();

		internal PluginBase()
		{
		}

/// <summary>
/// NiVEとプラグインの互換性がない場合にfalse
/// </summary>
		public virtual bool CheckSupport()
		{
			// Compatible unless a plug-in overrides this.
			return true;
		}
	}
}
