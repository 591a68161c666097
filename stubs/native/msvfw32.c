/*
 * Stand-in for msvfw32.dll (Video for Windows' compressor manager), which cannot be had off Windows.
 * Written from its callers (AviUtils' DllImports, AviSettingWindow): no compressor is installed
 * here, so the compressor chooser answers as a user who keeps "no compression" and presses OK
 * ('DIB ', no compressor opened), and no compressor handle exists for ICSendMessage to reach.
 */
#include <stdint.h>
#include <stddef.h>

#define ICMF_COMPVARS_VALID 1u
#define ICERR_BADHANDLE (-8)
#define FCC(a, b, c, d) ((uint32_t)(a) | ((uint32_t)(b) << 8) | ((uint32_t)(c) << 16) | ((uint32_t)(d) << 24))

/* The caller's COMPVARS2 (COMPVARS2.cs). */
typedef struct
{
	int32_t cbSize;
	uint32_t dwFlags;
	void *hic;
	uint32_t fccType, fccHandler;
	void *lpbiIn, *lpbiOut, *lpBitsOut, *lpBitsPrev;
	int32_t lFrame, lKey, lDataRate, lQ, lKeyCount;
	void *lpState;
	int32_t cbState;
} COMPVARS;

int32_t ICCompressorChoose(void *hwnd, uint32_t flags, const void *input, void *data, COMPVARS *pc, const char *title)
{
	/* Key frame, data rate and quality stay as the caller preselected them. */
	pc->dwFlags |= ICMF_COMPVARS_VALID;
	pc->hic = NULL;
	pc->fccType = FCC('v', 'i', 'd', 'c');
	pc->fccHandler = FCC('D', 'I', 'B', ' ');
	return 1;
}

void ICCompressorFree(COMPVARS *pc)
{
	/* The chooser opens no compressor and allocates nothing, so nothing is left to free. */
	pc->hic = NULL;
}

uint32_t ICSendMessage(void *hic, uint32_t msg, void *dw1, uint32_t dw2)
{
	return (uint32_t)ICERR_BADHANDLE;
}
