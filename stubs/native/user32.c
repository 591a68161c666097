/*
 * Stand-in for user32.dll (the Windows window manager and keyboard), which cannot be had off Windows.
 * Written from its callers (PluginUtils.GetAsyncKeyState, InternalUtils.SendMessage): a plain
 * stand-in that lets the code run. No key is ever held down, and a message sent to a window is
 * answered as handled (0) without reaching it.
 */
#include <stdint.h>

int16_t GetAsyncKeyState(int32_t key)
{
	return 0;
}

int32_t SendMessage(void *hwnd, int32_t msg, int32_t wParam, int32_t lParam)
{
	return 0;
}
