/*
 * Keeps a video compression choice as a serializable object that Clone can copy: the COMPVARS2
 * settings, the codec's state bytes and an RGB flag. A new instance describes uncompressed video.
 */
using System;
using System.Runtime.InteropServices;
using NiVE2.Utils;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// 動画の圧縮設定を保持するクラス
	/// </summary>
	/// <remarks>インスタンスを複製できます</remarks>
	[Serializable()]
	class VfwSetting : ICloneable
	{
		#region フィールド

		/// <summary>圧縮前データのフォーマットがRGBか否か</summary>
		bool rgb;

		/// <summary>圧縮設定</summary>
		COMPVARS2 compVars;

		/// <summary>圧縮状態</summary>
		byte[] compState;

		#endregion

		#region 構築

		/// <summary>
		/// 単純な非圧縮動画を構築します
		/// </summary>
		public VfwSetting()
		{
			//非圧縮動画
			this.compVars = new COMPVARS2();
			// cbSize must be the marshalled size of the structure for the native calls that take
			// it, and cbState is zero because no state bytes are stored yet.
			this.compVars.cbSize = Marshal.SizeOf(typeof(COMPVARS2));
			this.compVars.cbState = 0;
			this.compVars.dwFlags = AviUtils.ICMF_COMPVARS_VALID;
			// The handler is set to the code for uncompressed DIB frames, with default quality.
			this.compVars.fccHandler = (uint)AviUtils.mmioStringToFOURCC("DIB ", 0);
			this.compVars.fccType = AviUtils.streamtypeVIDEO;
			this.compVars.lQ = AviUtils.ICQUALITY_DEFAULT;
			this.compState = new byte[0];

			this.rgb = true;
		}

		#endregion

		#region プロパティ

		/// <summary>
		/// 画像データのフォーマットがRGBか否かを取得または設定
		/// </summary>
		public bool ConvertRgb
		{
			get { return this.rgb; }
			set { this.rgb = value; }
		}

		/// <summary>
		/// 圧縮設定を取得または設定
		/// </summary>
		public COMPVARS2 CompVars
		{
			get { return this.compVars; }
			set { this.compVars = value; }
		}

		/// <summary>
		/// 圧縮状態を取得または設定
		/// </summary>
		public byte[] CompState
		{
			get { return this.compState; }
			set { this.compState = value; }
		}

		#endregion

		#region 実装メソッド

		/// <summary>
		/// インスタンスの完全な複製を作成します
		/// </summary>
		/// <returns>このインスタンスの完全な複製</returns>
		public object Clone()
		{
			VfwSetting result = new VfwSetting();
			// The state is copied into a new array, so the clone never shares it with this
			// instance; an empty array skips the copy.
			result.CompState = new byte[this.compState.Length];
			if(this.compState.Length > 0)
			{
				System.Buffer.BlockCopy(
					this.compState,
					0,
					result.CompState,
					0,
					this.compState.Length);
			}
			result.CompVars = this.compVars;
			result.ConvertRgb = rgb;

			return result;
		}

		#endregion
	}
}
