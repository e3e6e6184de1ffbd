/*
 * Stand-in for the few Windows API functions the workbench calls through P/Invoke (shell32's
 * SHGetKnownFolderPath, user32's RegisterHotKey, UnregisterHotKey and SetForegroundWindow), so
 * that it runs under Mono on Linux. BriveNix.exe.config maps shell32.dll and user32.dll to this
 * library on systems other than Windows; on Windows the real DLLs are used.
 *
 * Hot keys are kept in a table per window and id; a chord already held by another registration
 * is refused as Windows refuses it. No WM_HOTKEY is ever delivered: there is no global keyboard
 * hook behind this stand-in.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define MAX_HOTKEYS 64
#define E_FAIL ((int32_t)0x80004005)

struct hotkey { void *window; int32_t id; uint32_t modifiers; uint32_t key; int used; };
static struct hotkey hotkeys[MAX_HOTKEYS];

/* Any known folder resolves to the XDG download folder, else $HOME/Downloads; the path is
 * returned as a malloc'd UTF-16 string, which Marshal.FreeCoTaskMem releases with free(). */
int32_t SHGetKnownFolderPath(const void *folder, uint32_t flags, void *token, uint16_t **path)
{
    (void)folder; (void)flags; (void)token;
    const char *xdg = getenv("XDG_DOWNLOAD_DIR"), *home = getenv("HOME");
    char buffer[4096];
    *path = NULL;
    if (xdg && *xdg) strncpy(buffer, xdg, sizeof buffer - 1);
    else if (home && *home) { strncpy(buffer, home, sizeof buffer - 12); strcat(buffer, "/Downloads"); }
    else return E_FAIL;
    buffer[sizeof buffer - 1] = 0;
    size_t length = strlen(buffer);
    uint16_t *wide = malloc((length + 1) * sizeof(uint16_t));
    if (!wide) return E_FAIL;
    /* Paths outside ASCII keep their bytes as code units; the fallback in the caller covers the rest. */
    for (size_t i = 0; i <= length; i++) wide[i] = (unsigned char)buffer[i];
    *path = wide;
    return 0;
}

int32_t RegisterHotKey(void *window, int32_t id, uint32_t modifiers, uint32_t key)
{
    int free_slot = -1;
    modifiers &= ~0x4000u; /* MOD_NOREPEAT does not make a chord different */
    for (int i = 0; i < MAX_HOTKEYS; i++) {
        if (!hotkeys[i].used) { if (free_slot < 0) free_slot = i; continue; }
        if (hotkeys[i].window == window && hotkeys[i].id == id) return 0;
        if (hotkeys[i].modifiers == modifiers && hotkeys[i].key == key) return 0;
    }
    if (free_slot < 0) return 0;
    hotkeys[free_slot] = (struct hotkey){ window, id, modifiers, key, 1 };
    return 1;
}

int32_t UnregisterHotKey(void *window, int32_t id)
{
    for (int i = 0; i < MAX_HOTKEYS; i++)
        if (hotkeys[i].used && hotkeys[i].window == window && hotkeys[i].id == id) { hotkeys[i].used = 0; return 1; }
    return 0;
}

/* The window manager decides focus under X11; Mono's Form.Activate has already asked for it. */
int32_t SetForegroundWindow(void *window) { return window != NULL; }
