/* Stand-in for Windows' Kernel32 on Linux, for Mono: only CloseHandle, which AppUpdater calls.
   Linux has no Windows handles to close, so, as Windows does for the null handle, it answers FALSE. */
int CloseHandle(void *handle)
{
    return 0;
}
