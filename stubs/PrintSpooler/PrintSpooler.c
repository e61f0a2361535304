/*
 * Stand-in for the Windows print spooler (winspool.drv), which these machines lack.
 * It implements the calls DatamaxUsbService makes - OpenPrinter, GetPrinter and SetPrinter
 * (level 2, PRINTER_INFO_2) and ClosePrinter - over a plain text printer list whose path the
 * environment variable PRINT_SPOOLER_PRINTERS gives. One printer a line, fields separated by tabs:
 *
 *     name<TAB>driver<TAB>port<TAB>direct
 *
 * where direct is "yes" when the printer prints directly (PRINTER_ATTRIBUTE_DIRECT) and "no" when
 * it goes through the print queue. Lines starting with '#' are comments. Printer names match
 * without regard to case, as the spooler's do. SetPrinter stores the direct-printing flag.
 * Errors are reported through errno with the Windows error codes (Marshal.GetLastWin32Error).
 */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define TRUE 1
#define FALSE 0
#define PRINTER_ACCESS_ADMINISTER 0x00000004
#define PRINTER_ACCESS_USE 0x00000008
#define PRINTER_ATTRIBUTE_DIRECT 0x00000002
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124
#define ERROR_INVALID_PRINTER_NAME 1801

typedef struct
{
	char *pDatatype;
	void *pDevMode;
	uint32_t DesiredAccess;
} PRINTER_DEFAULTS;

typedef struct
{
	char *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
	void *pDevMode;
	char *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
	void *pSecurityDescriptor;
	uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2;

/* What an open printer handle points to. */
typedef struct
{
	char *name;
	uint32_t access;
} PRINTER_HANDLE;

/* One printer line split into its fields. */
typedef struct
{
	char *name, *driver, *port, *direct;
	size_t start, end;	/* where the line stands in the list */
} PRINTER_LINE;

/* Reads the whole printer list; NULL when there is none. The caller frees it. */
static char *ReadList(void)
{
	const char *path = getenv("PRINT_SPOOLER_PRINTERS");
	FILE *f;
	char *text;
	long size;

	if (path == NULL || (f = fopen(path, "rb")) == NULL)
	{
		return NULL;
	}
	fseek(f, 0, SEEK_END);
	size = ftell(f);
	rewind(f);
	text = malloc(size + 1);
	text[fread(text, 1, size, f)] = '\0';
	fclose(f);
	return text;
}

/* Finds the named printer in the list; returns the line that p points into (the caller frees it) or NULL. */
static char *FindPrinter(const char *text, const char *name, PRINTER_LINE *p)
{
	const char *s = text;

	while (text != NULL && name != NULL && *s != '\0')
	{
		size_t length = strcspn(s, "\n");
		char *line = strndup(s, length), *rest = line;

		line[strcspn(line, "\r")] = '\0';
		p->name = strsep(&rest, "\t");
		p->driver = strsep(&rest, "\t");
		p->port = strsep(&rest, "\t");
		p->direct = strsep(&rest, "\t");
		if (line[0] != '#' && p->direct != NULL && strcasecmp(p->name, name) == 0)
		{
			p->start = s - text;
			p->end = p->start + length;
			return line;
		}
		free(line);
		s += length + (s[length] == '\n');
	}
	errno = ERROR_INVALID_PRINTER_NAME;
	return NULL;
}

int OpenPrinter(const char *pPrinterName, void **phPrinter, const PRINTER_DEFAULTS *pDefault)
{
	char *text = ReadList(), *line;
	PRINTER_LINE p;
	PRINTER_HANDLE *h;

	if ((line = FindPrinter(text, pPrinterName, &p)) == NULL)
	{
		free(text);
		return FALSE;
	}
	h = malloc(sizeof(PRINTER_HANDLE));
	h->name = strdup(p.name);
	h->access = pDefault != NULL ? pDefault->DesiredAccess : PRINTER_ACCESS_USE;
	*phPrinter = h;
	free(line);
	free(text);
	return TRUE;
}

int GetPrinter(void *hPrinter, uint32_t Level, uint8_t *pPrinter, uint32_t cbBuf, uint32_t *pcbNeeded)
{
	PRINTER_HANDLE *h = hPrinter;
	char *text, *line, *strings;
	PRINTER_LINE p;
	PRINTER_INFO_2 *info = (PRINTER_INFO_2 *)pPrinter;

	if (h == NULL)
	{
		errno = ERROR_INVALID_HANDLE;
		return FALSE;
	}
	if (Level != 2)
	{
		errno = ERROR_INVALID_LEVEL;
		return FALSE;
	}
	text = ReadList();
	if ((line = FindPrinter(text, h->name, &p)) == NULL)
	{
		free(text);
		return FALSE;
	}
	*pcbNeeded = sizeof(PRINTER_INFO_2) + strlen(p.name) + strlen(p.driver) + strlen(p.port) + 3;
	if (cbBuf < *pcbNeeded)
	{
		free(line);
		free(text);
		errno = ERROR_INSUFFICIENT_BUFFER;
		return FALSE;
	}
	/* The strings follow the structure in the caller's buffer. */
	memset(info, 0, sizeof(PRINTER_INFO_2));
	strings = (char *)(info + 1);
	info->pPrinterName = strcpy(strings, p.name);
	info->pDriverName = strcpy(strings += strlen(strings) + 1, p.driver);
	info->pPortName = strcpy(strings += strlen(strings) + 1, p.port);
	info->Attributes = strcasecmp(p.direct, "yes") == 0 ? PRINTER_ATTRIBUTE_DIRECT : 0;
	free(line);
	free(text);
	return TRUE;
}

int SetPrinter(void *hPrinter, uint32_t Level, const uint8_t *pPrinter, uint32_t Command)
{
	PRINTER_HANDLE *h = hPrinter;
	const PRINTER_INFO_2 *info = (const PRINTER_INFO_2 *)pPrinter;
	char *text, *line;
	PRINTER_LINE p;
	FILE *f;
	int ok;

	if (h == NULL)
	{
		errno = ERROR_INVALID_HANDLE;
		return FALSE;
	}
	if (Level != 2 || Command != 0)
	{
		errno = ERROR_INVALID_LEVEL;
		return FALSE;
	}
	if ((h->access & PRINTER_ACCESS_ADMINISTER) == 0)
	{
		errno = ERROR_ACCESS_DENIED;
		return FALSE;
	}
	text = ReadList();
	if ((line = FindPrinter(text, h->name, &p)) == NULL)
	{
		free(text);
		return FALSE;
	}
	/* The list is written again with only this printer's line changed. */
	if ((f = fopen(getenv("PRINT_SPOOLER_PRINTERS"), "wb")) == NULL)
	{
		free(line);
		free(text);
		errno = ERROR_ACCESS_DENIED;
		return FALSE;
	}
	fwrite(text, 1, p.start, f);
	fprintf(f, "%s\t%s\t%s\t%s", p.name, p.driver, p.port, (info->Attributes & PRINTER_ATTRIBUTE_DIRECT) != 0 ? "yes" : "no");
	fputs(text + p.end, f);
	ok = fclose(f) == 0;
	free(line);
	free(text);
	errno = ok ? 0 : ERROR_ACCESS_DENIED;
	return ok;
}

int ClosePrinter(void *hPrinter)
{
	PRINTER_HANDLE *h = hPrinter;

	if (h == NULL)
	{
		errno = ERROR_INVALID_HANDLE;
		return FALSE;
	}
	free(h->name);
	free(h);
	return TRUE;
}
