/*
 * Stand-in for winmm.dll, which cannot be had off Windows. Written from its callers (the DllImports
 * of PluginUtils and AviUtils, which build WAVE and AVI codes): only mmioStringToFOURCCA, which packs
 * the first four characters of a string into a FOURCC, first character in the low byte, padding a
 * shorter string with blanks; the flag MMIO_TOUPPER makes the letters capitals.
 */
#include <stdint.h>
#include <ctype.h>

#define MMIO_TOUPPER 0x10u

uint32_t mmioStringToFOURCCA(const char *sz, uint32_t flags)
{
	uint32_t code = 0;
	int end = 0;
	for (int i = 0; i < 4; i++)
	{
		unsigned char c = ' ';
		if (!end && sz[i] != '\0')
			c = (unsigned char)sz[i];
		else
			end = 1;
		if (flags & MMIO_TOUPPER)
			c = (unsigned char)toupper(c);
		code |= (uint32_t)c << (8 * i);
	}
	return code;
}
