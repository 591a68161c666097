/*
 * Declares the COM binding for a video renderer's window, exposing its caption, styles, placement,
 * owner and cursor as get_/put_ pairs plus a few direct calls. Being ComImport and dual, each
 * method is reached by its slot after IDispatch's, so members must stay in the native interface
 * order. [PreserveSig] returns each raw HRESULT as uint, where values with the high bit set mean
 * failure.
 */
using System.Runtime.InteropServices;
using System;

namespace NiVE2.PresetPlugin.Utils
{
	/// <summary>
	/// IVideoWindow
	/// </summary>
	[Guid("56a868b4-0ad4-11ce-b03a-0020af0ba770")]
	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[ComVisible(true), ComImport]
	internal interface IVideoWindow
	{
		/// <summary>
		/// String parameters marshal as COM BSTRs, the default for strings in an interface method.
		/// </summary>
		[PreserveSig]
		uint put_Caption( [In] String strCaption );
		[PreserveSig]
		uint get_Caption( [Out] out String strCaption );
			
		[PreserveSig]
		uint put_WindowStyle( [In] int WindowStyle );
		[PreserveSig]
		uint get_WindowStyle( [Out] out int WindowStyle );
			
		[PreserveSig]
		uint put_WindowStyleEx( [In] int WindowStyleEx );
		[PreserveSig]
		uint get_WindowStyleEx( [Out] out int WindowStyleEx );
			
		/// <summary>
		/// Boolean-like properties here, such as AutoShow and Visible, travel as int, using -1 for
		/// true and 0 for false.
		/// </summary>
		[PreserveSig]
		uint put_AutoShow( [In] int AutoShow );
		[PreserveSig]
		uint get_AutoShow( [Out] out int AutoShow );
			
		[PreserveSig]
		uint put_WindowState( [In] int WindowState );
		[PreserveSig]
		uint get_WindowState( [Out] out int WindowState );
			
		[PreserveSig]
		uint put_BackgroundPalette( [In] int BackgroundPalette );
		[PreserveSig]
		uint get_BackgroundPalette( [Out] out int pBackgroundPalette );
			
		[PreserveSig]
		uint put_Visible( [In] int Visible );
		[PreserveSig]
		uint get_Visible( [Out] out int pVisible );
			
		[PreserveSig]
		uint put_Left( [In] int Left );
		[PreserveSig]
		uint get_Left( [Out] out int pLeft );
			
		[PreserveSig]
		uint put_Width( [In] int Width );
		[PreserveSig]
		uint get_Width( [Out] out int pWidth );
			
		[PreserveSig]
		uint put_Top( [In] int Top );
		[PreserveSig]
		uint get_Top( [Out] out int pTop );
			
		[PreserveSig]
		uint put_Height( [In] int Height );
		[PreserveSig]
		uint get_Height( [Out] out int pHeight );
			
		/// <summary>
		/// Owner takes a parent window handle as a raw IntPtr.
		/// </summary>
		[PreserveSig]
		uint put_Owner( [In] IntPtr Owner );
		[PreserveSig]
		uint get_Owner( [Out] out IntPtr Owner );
			
		[PreserveSig]
		uint put_MessageDrain( [In] IntPtr Drain );
		[PreserveSig]
		uint get_MessageDrain( [Out] out IntPtr Drain );
			
		/// <summary>
		/// The get accessor precedes put here; keep this order, as swapping it shifts the vtable
		/// slot each call reaches.
		/// </summary>
		[PreserveSig]
		uint get_BorderColor( [Out] out int Color );
		[PreserveSig]
		uint put_BorderColor( [In] int Color );
			
		[PreserveSig]
		uint get_FullScreenMode( [Out] out int FullScreenMode );
		[PreserveSig]
		uint put_FullScreenMode( [In] int FullScreenMode );
			
		[PreserveSig]
		uint SetWindowForeground( [In] int Focus );
			
		[PreserveSig]
		uint NotifyOwnerMessage( [In] IntPtr hwnd,[In] int uMsg, [In] IntPtr wParam, [In] IntPtr lParam );
			
		/// <summary>
		/// Sets left, top, width and height in one call rather than four separate put_ calls.
		/// </summary>
		[PreserveSig]
		uint SetWindowPosition( [In] int Left, [In] int Top, [In] int Width, [In] int Height );
			
		[PreserveSig]
		uint GetWindowPosition( [Out] out int pLeft, [Out] out int pTop, [Out] out int pWidth, [Out] out int pHeight );
			
		[PreserveSig]
		uint GetMinIdealImageSize([Out] out int pWidth, [Out] out int pHeight );
			
		[PreserveSig]
		uint GetMaxIdealImageSize( [Out] out int pWidth, [Out] out int pHeight );
			
		[PreserveSig]
		uint GetRestorePosition( [Out] out int pLeft, [Out] out int pTop, [Out] out int pWidth, [Out] out int pHeight );
		
		[PreserveSig]
		uint HideCursor([In] int HideCursor);

		[PreserveSig]
		uint IsCursorHidden([Out] out int CursorHidden);
	}
}
