/* Stand-in for Windows' user32.dll, which Mono on Linux does not have.
 * It holds only the five functions that BlueLightOverlay (src/KidFilter/UtilitiesForm.cs) calls:
 * the window-long pair keeps the value set for each window and index and gives it back,
 * SetLayeredWindowAttributes takes the alpha and reports success
 * (Xvfb has no compositor to blend it).
 * The build compiles it into libuser32.so beside StudyGuard.exe, where Mono finds it. */
#include <stdint.h>
#include <stdlib.h>

typedef struct { void *hwnd; int index; intptr_t value; } Slot;

static Slot *slots;
static int count, capacity;

static Slot *find(void *hwnd, int index, int create)
{
    for (int i = 0; i < count; i++)
        if (slots[i].hwnd == hwnd && slots[i].index == index) return &slots[i];
    if (!create) return NULL;
    if (count == capacity) {
        capacity = capacity ? capacity * 2 : 16;
        slots = realloc(slots, capacity * sizeof(Slot));
    }
    slots[count] = (Slot){ hwnd, index, 0 };
    return &slots[count++];
}

intptr_t GetWindowLongPtr(void *hwnd, int index)
{
    Slot *s = find(hwnd, index, 0);
    return s ? s->value : 0;
}

intptr_t SetWindowLongPtr(void *hwnd, int index, intptr_t value)
{
    Slot *s = find(hwnd, index, 1);
    intptr_t old = s->value;
    s->value = value;
    return old;
}

int GetWindowLong(void *hwnd, int index) { return (int)GetWindowLongPtr(hwnd, index); }

int SetWindowLong(void *hwnd, int index, int value) { return (int)SetWindowLongPtr(hwnd, index, value); }

int SetLayeredWindowAttributes(void *hwnd, unsigned int key, unsigned char alpha, unsigned int flags)
{
    (void)hwnd; (void)key; (void)alpha; (void)flags;
    return 1;
}
