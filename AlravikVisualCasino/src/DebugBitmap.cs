/*
 * Saves a bitmap as a uniquely named PNG in the temp folder, then opens it with the shell's
 * default handler; a null bitmap does nothing.
 */
using System;
using System.Drawing;
using System.Diagnostics;

public static class DebugBitmap
{
    public static void Open(Bitmap bmp, string prefix = "debug")
    {
        if (bmp == null) return;

        string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
            $"{prefix}_{Guid.NewGuid():N}.png");

        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);

        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
