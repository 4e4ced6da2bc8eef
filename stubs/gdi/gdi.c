/*
 * Stand-in for the Windows GDI calls (gdi32.dll, user32.dll) that ImageUtils.ConvertPixelFormat
 * makes; Windows' GDI isn't on these machines. Under Mono an HBITMAP is libgdiplus's GpBitmap
 * pointer, so these calls work on libgdiplus's flat API. src/MimeTra.csproj builds it with gcc as
 * libgdi.so beside MimeTra.exe, and the dllmap entries in src/App.config send the calls here.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int x, y, width, height; } GpRect;
/* BitmapData, with room for the fields that libgdiplus adds after the first six. */
typedef struct { uint32_t width, height; int32_t stride, format; uint8_t *scan0; uintptr_t reserved; uint8_t rest[128]; } LockedBits;
typedef struct { uint32_t flags, count, entries[256]; } Palette;
typedef struct {
	uint32_t size; int32_t width, height; int16_t planes, bit_count;
	uint32_t compression, size_image; int32_t x_per_meter, y_per_meter; uint32_t used, important;
	uint32_t colours[256];
} BitmapInfo;
/* A device context holds the bitmap selected into it. */
typedef struct { void *bitmap; } DeviceContext;

int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, uint8_t *scan0, void **bitmap);
int GdipGetImagePixelFormat(void *image, int *format);
int GdipGetImagePaletteSize(void *image, int *size);
int GdipGetImagePalette(void *image, Palette *palette, int size);
int GdipSetImagePalette(void *image, const Palette *palette);
int GdipBitmapLockBits(void *bitmap, const GpRect *rect, uint32_t flags, int format, LockedBits *data);
int GdipBitmapUnlockBits(void *bitmap, LockedBits *data);
int GdipDisposeImage(void *image);

enum { Format1bppIndexed = 0x00030101, Format8bppIndexed = 0x00030803, Format32bppArgb = 0x0026200A };
enum { LockRead = 1, LockWrite = 2 };

void *GetDC(void *window) { return calloc(1, sizeof(DeviceContext)); }
int ReleaseDC(void *window, void *dc) { free(dc); return 1; }
void *CreateCompatibleDC(void *dc) { return calloc(1, sizeof(DeviceContext)); }
int DeleteDC(void *dc) { free(dc); return 1; }
int DeleteObject(void *bitmap) { return GdipDisposeImage(bitmap) == 0; }

void *SelectObject(void *dc, void *bitmap)
{
	void *old = ((DeviceContext *)dc)->bitmap;
	((DeviceContext *)dc)->bitmap = bitmap;
	return old;
}

/* An indexed bitmap of the header's size and bit count (1 or 8), its colour table as the palette. */
void *CreateDIBSection(void *dc, const BitmapInfo *info, uint32_t usage, void **bits, void *section, uint32_t offset)
{
	void *bitmap = NULL;
	Palette palette = { 0, info->used ? info->used : 1u << info->bit_count };
	for (uint32_t i = 0; i < palette.count && i < 256; i++)
		palette.entries[i] = 0xFF000000u | info->colours[i];
	*bits = NULL;
	if (GdipCreateBitmapFromScan0(info->width, abs(info->height), 0, info->bit_count == 1 ? Format1bppIndexed : Format8bppIndexed, NULL, &bitmap) != 0)
		return NULL;
	GdipSetImagePalette(bitmap, &palette);
	return bitmap;
}

static int nearest(const Palette *palette, uint32_t argb)
{
	int best = 0;
	long best_distance = -1;
	for (uint32_t i = 0; i < palette->count; i++) {
		long r = (long)((argb >> 16) & 0xFF) - ((palette->entries[i] >> 16) & 0xFF);
		long g = (long)((argb >> 8) & 0xFF) - ((palette->entries[i] >> 8) & 0xFF);
		long b = (long)(argb & 0xFF) - (palette->entries[i] & 0xFF);
		long distance = r * r + g * g + b * b;
		if (best_distance < 0 || distance < best_distance) {
			best = i;
			best_distance = distance;
		}
	}
	return best;
}

/* Copies each source pixel to the nearest palette entry of the destination bitmap. */
int BitBlt(void *dst_dc, int x, int y, int width, int height, void *src_dc, int src_x, int src_y, int rop)
{
	void *dst = ((DeviceContext *)dst_dc)->bitmap, *src = ((DeviceContext *)src_dc)->bitmap;
	GpRect src_rect = { src_x, src_y, width, height }, dst_rect = { x, y, width, height };
	LockedBits in, out;
	Palette palette;
	int format, size, done = 0;

	memset(&in, 0, sizeof in);
	memset(&out, 0, sizeof out);
	if (GdipGetImagePixelFormat(dst, &format) || GdipGetImagePaletteSize(dst, &size) || size > (int)sizeof palette
		|| GdipGetImagePalette(dst, &palette, size) || palette.count == 0)
		return 0;
	if (GdipBitmapLockBits(src, &src_rect, LockRead, Format32bppArgb, &in))
		return 0;
	if (GdipBitmapLockBits(dst, &dst_rect, LockWrite, format, &out) == 0) {
		for (int row = 0; row < height; row++) {
			const uint32_t *pixels = (const uint32_t *)(in.scan0 + (intptr_t)row * in.stride);
			uint8_t *line = out.scan0 + (intptr_t)row * out.stride;
			for (int col = 0; col < width; col++) {
				int index = nearest(&palette, pixels[col]);
				if (format == Format1bppIndexed)
					line[col >> 3] = index ? line[col >> 3] | (0x80 >> (col & 7)) : line[col >> 3] & ~(0x80 >> (col & 7));
				else
					line[col] = (uint8_t)index;
			}
		}
		GdipBitmapUnlockBits(dst, &out);
		done = 1;
	}
	GdipBitmapUnlockBits(src, &in);
	return done;
}
