/*
 * Stand-in for avifil32.dll (Video for Windows' AVIFile library), which cannot be had off Windows.
 * Written from its callers in NiVE2.PresetPlugin (AviUtils, VfwOutput): it exports, under the
 * names AviUtils' DllImports use, the functions VfwOutput calls, and writes a real RIFF AVI 1.0
 * file: hdrl (avih, one strl per stream with strh and strf), LIST movi with the chunks handed to
 * AVIStreamWrite, and the idx1 index. Only uncompressed video ('DIB ') is passed through
 * AVIMakeCompressedStream; the movi data waits in a temporary file until the headers are known.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define AVIERR_UNSUPPORTED 0x80044065u
#define AVIERR_MEMORY 0x80044067u
#define AVIERR_FILEOPEN 0x80044073u
#define AVIERR_NOCOMPRESSOR 0x80044071u
#define OF_CREATE 0x1000u
#define AVIIF_KEYFRAME 0x10u
#define AVIF_HASINDEX 0x10u

#define FCC(a, b, c, d) ((uint32_t)(a) | ((uint32_t)(b) << 8) | ((uint32_t)(c) << 16) | ((uint32_t)(d) << 24))

/* The caller's AVISTREAMINFO (AVISTREAMINFO.cs). */
typedef struct
{
	int32_t fccType, fccHandler, dwFlags, dwCaps;
	int16_t wPriority, wLanguage;
	int32_t dwScale, dwRate, dwStart, dwLength, dwInitialFrames, dwSuggestedBufferSize, dwQuality, dwSampleSize;
	uint32_t left, top, right, bottom;
	int32_t dwEditCount, dwFormatChangeCount;
	int16_t szName[64];
} AVISTREAMINFO;

/* The caller's AVICOMPRESSOPTIONS (AVICOMPRESSOPTIONS.cs). */
typedef struct
{
	uint32_t fccType, fccHandler, dwKeyFrameEvery, dwQuality, dwBytesPerSecond, dwFlags;
	void *lpFormat;
	uint32_t cbFormat;
	void *lpParms;
	uint32_t cbParms, dwInterleaveEvery;
} AVICOMPRESSOPTIONS;

typedef struct { uint32_t ckid, flags, offset, length; } IndexEntry;

struct AviFile;

typedef struct AviStream
{
	int refs;
	struct AviFile *file;
	struct AviStream *target; /* set on a compressed stream: the stream it writes to */
	int number;
	AVISTREAMINFO info;
	unsigned char *format;
	int formatSize;
	uint32_t length;
	uint32_t maxChunk;
} AviStream;

typedef struct AviFile
{
	int refs;
	FILE *out;
	FILE *movi;
	uint32_t moviSize;
	AviStream *streams[100];
	int streamCount;
	IndexEntry *index;
	uint32_t indexCount, indexCapacity;
} AviFile;

static int initCount;

void AVIFileInit(void)
{
	initCount++;
}

void AVIFileExit(void)
{
	if (initCount > 0)
		initCount--;
}

uint32_t AVIFileOpen(AviFile **aviFile, const char *fileName, uint32_t mode, void *handler)
{
	*aviFile = NULL;
	/* Only the files VfwOutput makes are written; reading AVI files is not offered. */
	if (!(mode & OF_CREATE))
		return AVIERR_UNSUPPORTED;
	AviFile *f = calloc(1, sizeof(AviFile));
	if (f == NULL)
		return AVIERR_MEMORY;
	f->out = fopen(fileName, "wb");
	f->movi = tmpfile();
	if (f->out == NULL || f->movi == NULL)
	{
		if (f->out != NULL)
			fclose(f->out);
		if (f->movi != NULL)
			fclose(f->movi);
		free(f);
		return AVIERR_FILEOPEN;
	}
	f->refs = 1;
	*aviFile = f;
	return 0;
}

uint32_t AVIFileCreateStream(AviFile *file, AviStream **aviStream, const AVISTREAMINFO *info)
{
	*aviStream = NULL;
	if (file->streamCount == 100)
		return AVIERR_UNSUPPORTED;
	AviStream *s = calloc(1, sizeof(AviStream));
	if (s == NULL)
		return AVIERR_MEMORY;
	s->refs = 1;
	s->file = file;
	s->number = file->streamCount;
	s->info = *info;
	file->streams[file->streamCount++] = s;
	file->refs++;
	*aviStream = s;
	return 0;
}

uint32_t AVIMakeCompressedStream(AviStream **compressed, AviStream *stream, const AVICOMPRESSOPTIONS *options, void *handler)
{
	*compressed = NULL;
	/* No compressor exists here: only 'DIB ' (and 0, no handler) keep the frames as they are. */
	if (options->fccHandler != FCC('D', 'I', 'B', ' ') && options->fccHandler != 0)
		return AVIERR_NOCOMPRESSOR;
	AviStream *c = calloc(1, sizeof(AviStream));
	if (c == NULL)
		return AVIERR_MEMORY;
	c->refs = 1;
	c->target = stream;
	stream->refs++;
	*compressed = c;
	return 0;
}

static AviStream *Target(AviStream *s)
{
	return s->target != NULL ? s->target : s;
}

uint32_t AVIStreamSetFormat(AviStream *stream, int32_t pos, const void *format, int32_t size)
{
	AviStream *s = Target(stream);
	unsigned char *copy = malloc(size);
	if (copy == NULL)
		return AVIERR_MEMORY;
	memcpy(copy, format, size);
	free(s->format);
	s->format = copy;
	s->formatSize = size;
	return 0;
}

int32_t AVIStreamStart(AviStream *stream)
{
	return Target(stream)->info.dwStart;
}

/* The chunk id: the stream's number in two digits, then db/dc for video and wb for audio. */
static uint32_t ChunkId(const AviStream *s)
{
	const char *type = "wb";
	if ((uint32_t)s->info.fccType == FCC('v', 'i', 'd', 's'))
		type = s->formatSize >= 20 && *(const uint32_t *)(s->format + 16) != 0 ? "dc" : "db";
	return FCC('0' + s->number / 10, '0' + s->number % 10, type[0], type[1]);
}

/* The caller declares the two result counts as plain ints that it passes as 0, so nothing is
   returned through them. */
uint32_t AVIStreamWrite(AviStream *stream, int32_t start, int32_t samples, const void *data, int32_t size, int32_t flags, int32_t samplesWritten, int32_t bytesWritten)
{
	AviStream *s = Target(stream);
	AviFile *f = s->file;
	if (f->indexCount == f->indexCapacity)
	{
		uint32_t capacity = f->indexCapacity == 0 ? 256 : f->indexCapacity * 2;
		IndexEntry *grown = realloc(f->index, capacity * sizeof(IndexEntry));
		if (grown == NULL)
			return AVIERR_MEMORY;
		f->index = grown;
		f->indexCapacity = capacity;
	}
	uint32_t header[2] = { ChunkId(s), (uint32_t)size };
	static const char pad = 0;
	/* Offsets in idx1 count from the 'movi' code, which stands 4 bytes before the first chunk. */
	IndexEntry *e = &f->index[f->indexCount++];
	e->ckid = header[0];
	/* Frames that pass uncompressed, and audio, each stand alone. */
	e->flags = (uint32_t)flags | (stream->target != NULL || s->info.dwSampleSize != 0 ? AVIIF_KEYFRAME : 0);
	e->offset = 4 + f->moviSize;
	e->length = (uint32_t)size;
	fwrite(header, 4, 2, f->movi);
	fwrite(data, 1, size, f->movi);
	if (size & 1)
		fwrite(&pad, 1, 1, f->movi);
	f->moviSize += 8 + ((uint32_t)size + 1) / 2 * 2;
	/* A stream of fixed-size samples counts what the bytes hold; a video stream counts frames. */
	uint32_t count = s->info.dwSampleSize != 0 ? (uint32_t)size / s->info.dwSampleSize : (uint32_t)samples;
	uint32_t end = s->info.dwSampleSize != 0 ? s->length + count : (uint32_t)(start - s->info.dwStart) + count;
	if (end > s->length)
		s->length = end;
	if ((uint32_t)size > s->maxChunk)
		s->maxChunk = (uint32_t)size;
	return 0;
}

static void Put32(FILE *out, uint32_t v)
{
	fwrite(&v, 4, 1, out);
}

static void Put16(FILE *out, uint16_t v)
{
	fwrite(&v, 2, 1, out);
}

static uint32_t StreamListSize(const AviStream *s)
{
	return 4 + 8 + 56 + 8 + (s->formatSize + 1) / 2 * 2;
}

static uint32_t SuggestedBufferSize(const AviStream *s)
{
	return s->maxChunk > (uint32_t)s->info.dwSuggestedBufferSize ? s->maxChunk : (uint32_t)s->info.dwSuggestedBufferSize;
}

static void WriteFile(AviFile *f)
{
	FILE *out = f->out;
	const AviStream *video = NULL;
	uint32_t streamLists = 0, maxChunk = 0, bytesPerSecond = 0;
	for (int i = 0; i < f->streamCount; i++)
	{
		const AviStream *s = f->streams[i];
		if (video == NULL && (uint32_t)s->info.fccType == FCC('v', 'i', 'd', 's'))
			video = s;
		streamLists += 8 + StreamListSize(s);
		if (SuggestedBufferSize(s) > maxChunk)
			maxChunk = SuggestedBufferSize(s);
		/* Units per second times the bytes of a unit: a sample, or the largest frame. */
		if (s->info.dwScale != 0)
			bytesPerSecond += (uint32_t)((double)s->info.dwRate / s->info.dwScale * (s->info.dwSampleSize != 0 ? (uint32_t)s->info.dwSampleSize : s->maxChunk));
	}
	uint32_t hdrlSize = 4 + 8 + 56 + streamLists;
	uint32_t indexSize = f->indexCount * 16;
	uint32_t riffSize = 4 + 8 + hdrlSize + 8 + 4 + f->moviSize + 8 + indexSize;

	Put32(out, FCC('R', 'I', 'F', 'F'));
	Put32(out, riffSize);
	Put32(out, FCC('A', 'V', 'I', ' '));
	Put32(out, FCC('L', 'I', 'S', 'T'));
	Put32(out, hdrlSize);
	Put32(out, FCC('h', 'd', 'r', 'l'));

	Put32(out, FCC('a', 'v', 'i', 'h'));
	Put32(out, 56);
	Put32(out, video != NULL && video->info.dwRate != 0 ? (uint32_t)(1000000.0 * video->info.dwScale / video->info.dwRate + 0.5) : 0);
	Put32(out, bytesPerSecond);
	Put32(out, 0);
	Put32(out, AVIF_HASINDEX);
	Put32(out, video != NULL ? video->length : 0);
	Put32(out, 0);
	Put32(out, (uint32_t)f->streamCount);
	Put32(out, maxChunk);
	Put32(out, video != NULL ? video->info.right - video->info.left : 0);
	Put32(out, video != NULL ? video->info.bottom - video->info.top : 0);
	for (int i = 0; i < 4; i++)
		Put32(out, 0);

	for (int i = 0; i < f->streamCount; i++)
	{
		const AviStream *s = f->streams[i];
		Put32(out, FCC('L', 'I', 'S', 'T'));
		Put32(out, StreamListSize(s));
		Put32(out, FCC('s', 't', 'r', 'l'));
		Put32(out, FCC('s', 't', 'r', 'h'));
		Put32(out, 56);
		Put32(out, (uint32_t)s->info.fccType);
		Put32(out, (uint32_t)s->info.fccHandler);
		Put32(out, (uint32_t)s->info.dwFlags);
		Put16(out, (uint16_t)s->info.wPriority);
		Put16(out, (uint16_t)s->info.wLanguage);
		Put32(out, (uint32_t)s->info.dwInitialFrames);
		Put32(out, (uint32_t)s->info.dwScale);
		Put32(out, (uint32_t)s->info.dwRate);
		Put32(out, (uint32_t)s->info.dwStart);
		Put32(out, s->length);
		Put32(out, SuggestedBufferSize(s));
		Put32(out, (uint32_t)s->info.dwQuality);
		Put32(out, (uint32_t)s->info.dwSampleSize);
		Put16(out, (uint16_t)s->info.left);
		Put16(out, (uint16_t)s->info.top);
		Put16(out, (uint16_t)s->info.right);
		Put16(out, (uint16_t)s->info.bottom);
		Put32(out, FCC('s', 't', 'r', 'f'));
		Put32(out, (uint32_t)s->formatSize);
		fwrite(s->format, 1, s->formatSize, out);
		if (s->formatSize & 1)
			fputc(0, out);
	}

	Put32(out, FCC('L', 'I', 'S', 'T'));
	Put32(out, 4 + f->moviSize);
	Put32(out, FCC('m', 'o', 'v', 'i'));
	char buffer[65536];
	size_t n;
	rewind(f->movi);
	while ((n = fread(buffer, 1, sizeof buffer, f->movi)) > 0)
		fwrite(buffer, 1, n, out);

	Put32(out, FCC('i', 'd', 'x', '1'));
	Put32(out, indexSize);
	fwrite(f->index, sizeof(IndexEntry), f->indexCount, out);
}

uint32_t AVIFileRelease(AviFile *file)
{
	if (--file->refs > 0)
		return (uint32_t)file->refs;
	WriteFile(file);
	fclose(file->out);
	fclose(file->movi);
	for (int i = 0; i < file->streamCount; i++)
	{
		free(file->streams[i]->format);
		free(file->streams[i]);
	}
	free(file->index);
	free(file);
	return 0;
}

uint32_t AVIStreamRelease(AviStream *stream)
{
	if (--stream->refs > 0)
		return (uint32_t)stream->refs;
	if (stream->target != NULL)
	{
		AVIStreamRelease(stream->target);
		free(stream);
	}
	else
	{
		/* The file owns its streams and frees them when it is written. */
		AVIFileRelease(stream->file);
	}
	return 0;
}
