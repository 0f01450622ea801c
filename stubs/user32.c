/* Stand-in for the parts of Windows' user32.dll that the host calls, which Mono lacks.
   Built as libuser32.so next to the host; no real windows are changed. */
#include <stdint.h>
#include <stdio.h>

#define MAX_VALUES 64

static struct { intptr_t window; int index; int value; } values[MAX_VALUES];
static int value_count;
static intptr_t focused;

/* Keeps each window's value and returns the previous one (0 the first time). */
int SetWindowLong(intptr_t window, int index, int value)
{
    int i, previous;
    for (i = 0; i < value_count; i++)
        if (values[i].window == window && values[i].index == index)
            break;
    if (i == value_count) {
        if (value_count == MAX_VALUES)
            return 0;
        value_count++;
        values[i].window = window;
        values[i].index = index;
        values[i].value = 0;
    }
    previous = values[i].value;
    values[i].value = value;
    return previous;
}

int SetWindowPos(intptr_t window, intptr_t insert_after, int x, int y, int cx, int cy, unsigned flags)
{
    return 1;
}

intptr_t SetFocus(intptr_t window)
{
    intptr_t previous = focused;
    focused = window;
    fprintf(stderr, "user32: SetFocus(%ld)\n", (long)window);
    fflush(stderr);
    return previous;
}

intptr_t GetFocus(void)
{
    return focused;
}
