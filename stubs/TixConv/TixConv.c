/*
 * Stand-in for the printer maker's native TixConv library (TixConv.dll), which cannot be had.
 * Built as libTixConv.so by GARMETEC.TixConversion/GARMETEC.TixConversion.csproj; TixConvWrapper loads it under Mono.
 * Bitmap handles are the libgdiplus bitmaps that Mono's Bitmap.GetHbitmap() hands over and that
 * Image.FromHbitmap() copies; output buffers come from malloc (Mono's Marshal.FreeCoTaskMem is free).
 *
 * Its TIX layout is its own, plainest form (all integers little-endian):
 *   0   "TIX1"
 *   4   width  (int32)
 *   8   height (int32)
 *   12  file name, TIX_NAME_SIZE bytes, NUL-padded
 *   76  height rows of (width + 7) / 8 bytes, 1 bit a pixel, most significant bit first, 1 = black
 */
#include <stdlib.h>
#include <string.h>

typedef void GpBitmap;
typedef unsigned int ARGB;

/* The few libgdiplus functions used (GDI+ flat API). */
extern int GdipGetImageWidth(GpBitmap *image, unsigned int *width);
extern int GdipGetImageHeight(GpBitmap *image, unsigned int *height);
extern int GdipBitmapGetPixel(GpBitmap *bitmap, int x, int y, ARGB *color);
extern int GdipBitmapSetPixel(GpBitmap *bitmap, int x, int y, ARGB color);
extern int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, unsigned char *scan0, GpBitmap **bitmap);
extern int GdipDisposeImage(GpBitmap *image);

#define PixelFormat32bppARGB 0x0026200A
#define TIX_NAME_OFFSET 12
#define TIX_NAME_SIZE 64
#define TIX_HEADER_SIZE (TIX_NAME_OFFSET + TIX_NAME_SIZE)
#define BLACK 0xFF000000u
#define WHITE 0xFFFFFFFFu

static void PutInt(unsigned char *p, int value)
{
	p[0] = (unsigned char)value;
	p[1] = (unsigned char)(value >> 8);
	p[2] = (unsigned char)(value >> 16);
	p[3] = (unsigned char)(value >> 24);
}

static int GetInt(const unsigned char *p)
{
	return (int)(p[0] | (p[1] << 8) | (p[2] << 16) | ((unsigned int)p[3] << 24));
}

static int GetSize(GpBitmap *bitmap, int *width, int *height)
{
	unsigned int w = 0, h = 0;
	if (bitmap == NULL || GdipGetImageWidth(bitmap, &w) != 0 || GdipGetImageHeight(bitmap, &h) != 0)
	{
		return 0;
	}
	*width = (int)w;
	*height = (int)h;
	return 1;
}

/* Dark opaque pixels print; light or transparent ones are paper. */
static int IsBlack(ARGB color)
{
	unsigned int a = color >> 24, r = (color >> 16) & 0xFF, g = (color >> 8) & 0xFF, b = color & 0xFF;
	return a >= 128 && (r * 299 + g * 587 + b * 114) / 1000 < 128;
}

static GpBitmap *NewBitmap(int width, int height, ARGB fill)
{
	GpBitmap *bitmap = NULL;
	int x, y;
	if (GdipCreateBitmapFromScan0(width, height, 0, PixelFormat32bppARGB, NULL, &bitmap) != 0)
	{
		return NULL;
	}
	for (y = 0; y < height; y++)
	{
		for (x = 0; x < width; x++)
		{
			GdipBitmapSetPixel(bitmap, x, y, fill);
		}
	}
	return bitmap;
}

void ConvertBitmapToTIX(GpBitmap *hBitmap, unsigned char **ppBuffer, int *byteCount)
{
	int width, height, rowBytes, x, y;
	unsigned char *tix;
	ARGB color;

	*ppBuffer = NULL;
	*byteCount = 0;
	if (!GetSize(hBitmap, &width, &height))
	{
		return;
	}
	rowBytes = (width + 7) / 8;
	tix = calloc(1, TIX_HEADER_SIZE + (size_t)rowBytes * height);
	if (tix == NULL)
	{
		return;
	}
	memcpy(tix, "TIX1", 4);
	PutInt(tix + 4, width);
	PutInt(tix + 8, height);
	for (y = 0; y < height; y++)
	{
		unsigned char *row = tix + TIX_HEADER_SIZE + (size_t)rowBytes * y;
		for (x = 0; x < width; x++)
		{
			if (GdipBitmapGetPixel(hBitmap, x, y, &color) == 0 && IsBlack(color))
			{
				row[x / 8] |= (unsigned char)(0x80 >> (x % 8));
			}
		}
	}
	*ppBuffer = tix;
	*byteCount = TIX_HEADER_SIZE + rowBytes * height;
}

void ConvertTIXToBitmap(const unsigned char *pTixBytes, int tixSize, GpBitmap **pHBitmap)
{
	int width, height, rowBytes, x, y;
	GpBitmap *bitmap;

	*pHBitmap = NULL;
	if (pTixBytes == NULL || tixSize < TIX_HEADER_SIZE || memcmp(pTixBytes, "TIX1", 4) != 0)
	{
		return;
	}
	width = GetInt(pTixBytes + 4);
	height = GetInt(pTixBytes + 8);
	rowBytes = (width + 7) / 8;
	if (width <= 0 || height <= 0 || (long long)rowBytes * height > tixSize - TIX_HEADER_SIZE)
	{
		return;
	}
	bitmap = NewBitmap(width, height, WHITE);
	if (bitmap == NULL)
	{
		return;
	}
	for (y = 0; y < height; y++)
	{
		const unsigned char *row = pTixBytes + TIX_HEADER_SIZE + (size_t)rowBytes * y;
		for (x = 0; x < width; x++)
		{
			if (row[x / 8] & (0x80 >> (x % 8)))
			{
				GdipBitmapSetPixel(bitmap, x, y, BLACK);
			}
		}
	}
	*pHBitmap = bitmap;
}

/* Returns nonzero when the name fits the field of valid TIX data. */
int SetTIXFilename(const char *filename, unsigned char *pTixData)
{
	size_t length;
	if (filename == NULL || pTixData == NULL || memcmp(pTixData, "TIX1", 4) != 0)
	{
		return 0;
	}
	length = strlen(filename);
	if (length >= TIX_NAME_SIZE)
	{
		return 0;
	}
	memset(pTixData + TIX_NAME_OFFSET, 0, TIX_NAME_SIZE);
	memcpy(pTixData + TIX_NAME_OFFSET, filename, length);
	return 1;
}

/* A new bitmap, white where padded, with the source at (leftPadding, topPadding). */
GpBitmap *PadBitmap(GpBitmap *pHBitmap, int leftPadding, int rightPadding, int topPadding)
{
	int width, height, x, y;
	GpBitmap *result;
	ARGB color;

	if (!GetSize(pHBitmap, &width, &height) || leftPadding < 0 || rightPadding < 0 || topPadding < 0)
	{
		return NULL;
	}
	result = NewBitmap(leftPadding + width + rightPadding, topPadding + height, WHITE);
	if (result == NULL)
	{
		return NULL;
	}
	for (y = 0; y < height; y++)
	{
		for (x = 0; x < width; x++)
		{
			if (GdipBitmapGetPixel(pHBitmap, x, y, &color) == 0)
			{
				GdipBitmapSetPixel(result, leftPadding + x, topPadding + y, color);
			}
		}
	}
	return result;
}

/* The pixels as 32-bit ARGB, rows top to bottom, each pixel little-endian (B, G, R, A). */
void GetBitmapData(GpBitmap *hBitmap, unsigned char **ppBuffer, int *byteCount)
{
	int width, height, x, y;
	unsigned char *data;
	ARGB color;

	*ppBuffer = NULL;
	*byteCount = 0;
	if (!GetSize(hBitmap, &width, &height))
	{
		return;
	}
	data = calloc((size_t)width * height, 4);
	if (data == NULL)
	{
		return;
	}
	for (y = 0; y < height; y++)
	{
		for (x = 0; x < width; x++)
		{
			if (GdipBitmapGetPixel(hBitmap, x, y, &color) == 0)
			{
				PutInt(data + ((size_t)y * width + x) * 4, (int)color);
			}
		}
	}
	*ppBuffer = data;
	*byteCount = width * height * 4;
}
