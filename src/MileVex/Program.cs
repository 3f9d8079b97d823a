using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MileVex;
public static class Program
{
    private const int RTLD_NOW = 2;
    private const int RTLD_DEEPBIND = 8;

    [STAThread]
    static void Main()
    {
        LoadMagickNativeLibrary();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }

    /// <summary>
    /// On Linux, Magick.NET's native library carries its own GLib, cairo and fontconfig, and Mono
    /// opens native libraries globally, so they clash with those of libgdiplus whichever loads
    /// first. Loading libgdiplus first, then Magick.NET's library bound to its own symbols, before
    /// Magick.NET opens it, keeps the two apart.
    /// </summary>
    public static void LoadMagickNativeLibrary()
    {
        if (Environment.OSVersion.Platform != PlatformID.Unix)
            return;

        _ = SystemFonts.DefaultFont;  // libgdiplus を先に読み込む
        string architecture = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
        string folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        dlopen(Path.Combine(folder, $"libMagick.Native-Q8-{architecture}.dll.so"), RTLD_NOW | RTLD_DEEPBIND);
    }

    [DllImport("libdl.so.2")]
    private static extern IntPtr dlopen(string fileName, int flags);
}
