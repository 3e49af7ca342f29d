/* Stand-in for the two Windows user32 calls of MouseDrag (ReleaseCapture, SendMessage).
 * Built as libuser32.so beside the exe, where Mono looks for "user32.dll". There is no Windows
 * window manager to hand the caption drag to, so the calls are accepted and do nothing. */
int ReleaseCapture(void)
{
    return 1;
}

int SendMessage(void *hWnd, int msg, int wParam, int lParam)
{
    return 0;
}
