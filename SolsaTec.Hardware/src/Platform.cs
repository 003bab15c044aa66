/*
 * Reports the running operating system and CPU architecture as lower-case names, and Name falls
 * back to "other" for anything else.
 */
using System.Runtime.InteropServices;

namespace SolsaTec.Hardware;

public static class Platform
{
    public static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    public static bool IsMac => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
    public static bool IsLinux => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
    public static string Name => IsWindows ? "windows" : IsMac ? "macos" : IsLinux ? "linux" : "other";
    public static string Arch => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
}
