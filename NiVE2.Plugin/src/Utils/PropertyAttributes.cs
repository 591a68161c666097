/*
 * Declares event data for rendering progress and completion, and four attribute classes with no
 * members for marking classes. They can only be placed on classes and are inherited by subclasses.
 */
using System;
using System.Windows.Forms;

namespace NiVE2.Plugin.Utils
{
	/// <summary>
	/// レンダリング進行状況変更イベントデータを表します。
	/// </summary>
	public class RenderingProgressEventArgs : EventArgs
	{
		/// <summary>
		/// False until a handler sets it; it is the only writable member of this event data.
		/// </summary>
		private bool abort;
		private double t;

		public RenderingProgressEventArgs(double time) { this.t = time; }

		/// <summary>
		/// レンダリングを中断するかどうかを示す値を取得または設定します。
		/// </summary>
		public bool Abort
		{
			get{ return abort; }
			set{ abort = value; }
		}

		/// <summary>
		/// 現在レンダリングされている時間を取得します。
		/// </summary>
		public double Time
		{
			get{ return t; }
		}
	}

	/// <summary>
	/// レンダリング完了時に発生したイベントデータを表します。
	/// </summary>
	public class RenderingCompleteEventArgs : EventArgs
	{
		/// <summary>
		/// Both values are set in the constructor and are read-only afterwards.
		/// </summary>
		private bool a;
		private bool e;

		public RenderingCompleteEventArgs(bool abort, bool error)
		{
			a = abort;
			e = error;
		}

		/// <summary>
		/// レンダリングが中断出来たかを示す値を返します。
		/// </summary>
		public bool Abort
		{
			get{ return a; }
		}

		/// <summary>
		/// レンダリング中にエラーが発生したかを示す値を返します。
		/// </summary>
		public bool Error
		{
			get{ return e; }
		}
	}

	/// <summary>
	/// The attribute carries no data; whether it is present on a class is the only information it
	/// gives.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	public class SimulationEffectAttribute : Attribute
	{
		public SimulationEffectAttribute() : base()
		{
		}
	}

	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	public class RendererItemAttribute : Attribute
	{
		public RendererItemAttribute() : base()
		{
		}
	}

	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	public class UseLayerAttribute : Attribute
	{
		public UseLayerAttribute() : base()
		{
		}
	}

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class ObsoletePluginAttribute : Attribute
    {
        public ObsoletePluginAttribute() : base() { }
    }
}
