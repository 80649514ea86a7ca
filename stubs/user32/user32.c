/* Stand-in for Windows' User32.dll, built as libuser32.so and libUser32.so beside the add-in.
   It holds one Messenger window of class "MsnMsgrUIManager": FindWindowEx gives its handle when
   asked for that class from the start, and 0 after it. SendMessage prints a line naming the
   window and the message. lParam is never read: the add-in passes 32-bit pointers, which Mono
   truncates on a 64-bit machine. */
#include <stdio.h>
#include <string.h>

#define MESSENGER_WINDOW 0x1351

int FindWindowEx(int parent, int childAfter, const char *className, const char *windowName)
{
    if (childAfter == 0 && className != NULL && strcmp(className, "MsnMsgrUIManager") == 0)
        return MESSENGER_WINDOW;
    return 0;
}

int SendMessage(int window, int message, int wParam, int lParam)
{
    printf("User32: window %#x (MsnMsgrUIManager) got message %d\n", window, message);
    fflush(stdout);
    return window == MESSENGER_WINDOW;
}
