/*
 * STAND-IN for coredll, Windows CE's system library (no Windows CE device here), built as
 * libcoredll.so beside the Pocket PC program. It holds the three calls that BabelForm makes:
 * LocalAlloc and LocalFree allocate and free memory, and ShellExecuteEx hands the file and its
 * parameters to the browser stand-in, iexplore.exe, found on PATH.
 */
#include <stdint.h>
#include <stdlib.h>
#include <spawn.h>
#include <sys/wait.h>

#define LMEM_ZEROINIT 0x0040

extern char **environ;

/* SHELLEXECUTEEX as BabelForm lays it out (sequential, natural alignment). */
typedef struct
{
	uint32_t cbSize;
	uint32_t fMask;
	void *hwnd;
	void *lpVerb;
	uint16_t *lpFile;
	uint16_t *lpParameters;
	void *lpDirectory;
	int32_t nShow;
	void *hInstApp;
	void *lpIDList;
	void *lpClass;
	void *hkeyClass;
	uint32_t dwHotKey;
	void *hIcon;
	void *hProcess;
} SHELLEXECUTEEX;

void *LocalAlloc(uint32_t uFlags, uint32_t uBytes)
{
	return (uFlags & LMEM_ZEROINIT) ? calloc(1, uBytes) : malloc(uBytes);
}

void *LocalFree(void *hMem)
{
	free(hMem);
	return NULL;
}

/* UTF-16 to UTF-8, in a new buffer. */
static char *ToUtf8(const uint16_t *Text)
{
	size_t n = 0, i = 0;
	char *Result, *p;
	while (Text[n])
		n++;
	p = Result = malloc(n * 3 + 1);
	for (; i < n; i++)
	{
		uint32_t c = Text[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n)
			c = 0x10000 + ((c - 0xD800) << 10) + (Text[++i] - 0xDC00);
		if (c < 0x80)
			*p++ = (char)c;
		else if (c < 0x800)
		{
			*p++ = (char)(0xC0 | (c >> 6));
			*p++ = (char)(0x80 | (c & 0x3F));
		}
		else if (c < 0x10000)
		{
			*p++ = (char)(0xE0 | (c >> 12));
			*p++ = (char)(0x80 | ((c >> 6) & 0x3F));
			*p++ = (char)(0x80 | (c & 0x3F));
		}
		else
		{
			*p++ = (char)(0xF0 | (c >> 18));
			*p++ = (char)(0x80 | ((c >> 12) & 0x3F));
			*p++ = (char)(0x80 | ((c >> 6) & 0x3F));
			*p++ = (char)(0x80 | (c & 0x3F));
		}
	}
	*p = 0;
	return Result;
}

int32_t ShellExecuteEx(SHELLEXECUTEEX *Info)
{
	char *File = ToUtf8(Info->lpFile);
	char *Parameters = Info->lpParameters ? ToUtf8(Info->lpParameters) : NULL;
	char *Args[] = { "iexplore.exe", File, Parameters && *Parameters ? Parameters : NULL, NULL };
	pid_t Child;
	int Status, Started = posix_spawnp(&Child, "iexplore.exe", NULL, NULL, Args, environ) == 0;
	if (Started)
		waitpid(Child, &Status, 0);
	free(File);
	free(Parameters);
	return Started;
}
