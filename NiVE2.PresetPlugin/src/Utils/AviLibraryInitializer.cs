/*
 * Keeps the AVIFile library initialised while an instance lives, so hold a reference for as long
 * as AVI calls are made.
 */
using System;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// AVIFileライブラリの初期化と終了
	/// </summary>
	/// <remarks>生成時にAVIFileInitを呼び、インスタンスが回収されるときにAVIFileExitを呼びます</remarks>
	internal class AviLibraryInitializer
	{
		public AviLibraryInitializer()
		{
			AviUtils.AVIFileInit();
		}

		~AviLibraryInitializer()
		{
			AviUtils.AVIFileExit();
		}
	}
}
