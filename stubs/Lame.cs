// Hands MP3 work on to Debian's lame; part of the MP3Encoder.exe and msenc.exe replacements.
using System;
using System.Diagnostics;

static class Lame
{
    public static void Run(string arguments)
    {
        var process = Process.Start(new ProcessStartInfo("lame", "--quiet " + arguments) { UseShellExecute = false });
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            throw new Exception("lame " + arguments + " returned " + process.ExitCode);
        }
    }
}
