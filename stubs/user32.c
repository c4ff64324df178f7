/* Stand-in for Windows' user32.dll, built off Windows into libuser32.so, where Mono looks for
   "user32.dll". It exports what the project's P/Invokes call, with Windows' names and layouts:
   SendInput and a chain of low-level keyboard hooks. PressPhysicalKey stands for the physical
   keyboard: tests and tries call it to press or release a key. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define WH_KEYBOARD_LL 13
#define HC_ACTION 0
#define WM_KEYDOWN 0x100
#define WM_KEYUP 0x101
#define INPUT_KEYBOARD 1
#define KEYEVENTF_KEYUP 2
#define LLKHF_INJECTED 0x10
#define LLKHF_UP 0x80
#define ERROR_INVALID_PARAMETER 87 /* Mono reads errno as the last Win32 error */

typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; }; } INPUT;
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;

typedef intptr_t (*HOOKPROC)(int code, uintptr_t wParam, intptr_t lParam);
typedef struct Hook { HOOKPROC proc; struct Hook *next; } Hook;

static Hook *hooks;   /* newest first */
static Hook *current; /* the hook whose procedure is running; CallNextHookEx goes on from it */

Hook *SetWindowsHookEx(int idHook, HOOKPROC proc, void *module, uint32_t threadId)
{
    if (idHook != WH_KEYBOARD_LL || !proc) {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    Hook *hook = malloc(sizeof *hook);
    hook->proc = proc;
    hook->next = hooks;
    hooks = hook;
    return hook;
}

/* The node is not freed: a hook that unhooks itself while it runs still passes on through it. */
int UnhookWindowsHookEx(Hook *hook)
{
    for (Hook **link = &hooks; *link; link = &(*link)->next)
        if (*link == hook) {
            *link = hook->next;
            return 1;
        }
    errno = ERROR_INVALID_PARAMETER;
    return 0;
}

static intptr_t CallHook(Hook *hook, int code, uintptr_t wParam, intptr_t lParam)
{
    Hook *caller = current;
    current = hook;
    intptr_t result = hook ? hook->proc(code, wParam, lParam) : 0;
    current = caller;
    return result;
}

/* As on Windows, the handle is ignored: the chain goes on after the hook that is running. */
intptr_t CallNextHookEx(Hook *hook, int code, uintptr_t wParam, intptr_t lParam)
{
    return CallHook(current ? current->next : NULL, code, wParam, lParam);
}

static void PassKey(uint16_t vk, int up, uint32_t flags)
{
    KBDLLHOOKSTRUCT key = { vk, 0, flags | (up ? LLKHF_UP : 0), 0, 0 };
    CallHook(hooks, HC_ACTION, up ? WM_KEYUP : WM_KEYDOWN, (intptr_t)&key);
}

void PressPhysicalKey(int vk, int up)
{
    PassKey(vk, up, 0);
}

uint32_t SendInput(uint32_t count, INPUT *inputs, int size)
{
    if (size != sizeof(INPUT)) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    for (uint32_t i = 0; i < count; i++) {
        if (inputs[i].type != INPUT_KEYBOARD)
            continue;
        int up = inputs[i].ki.dwFlags & KEYEVENTF_KEYUP;
        printf("user32 stand-in: key %s %d\n", up ? "up" : "down", inputs[i].ki.wVk);
        fflush(stdout);
        PassKey(inputs[i].ki.wVk, up, LLKHF_INJECTED);
    }
    return count;
}
