/* Stand-in for the Windows user32.dll entry point that ElraRa calls to bring its report window to
   the front. Mono has no such entry point on Linux; this one only reports success. */
int ShowWindowAsync(void *hWnd, int nCmdShow)
{
    (void)hWnd;
    (void)nCmdShow;
    return 1;
}
