/* Stand-in for GetWindowThreadProcessId of Windows' User32.dll, which KillExcel calls: not Windows.
   The Excel stand-in gives the id of its placeholder process as the window handle, so the
   process id is the handle itself. Built into libUser32.so, which Mono loads for "User32.dll". */
int GetWindowThreadProcessId(void *hWnd, int *processId)
{
    *processId = (int)(long)hWnd;
    return *processId;
}
