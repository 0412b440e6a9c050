// Stand-in for a native hook that reports files dropped onto the program's window; the host's
// `drop` line raises it.
using System;

public static class FileDropHook
{
    public static Action<string[]> OnDropFiles;
}
