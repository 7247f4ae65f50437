/*
 * Declares the kernel32 imports ArkMemory uses: one to open a process handle with the rights
 * below, one to copy its memory into a byte array, and one to release the handle.
 */
using System.Runtime.InteropServices;

namespace ArkMemoryFinder.Native;

/// <summary>
/// The kernel32 calls that ArkMemory needs to read the game read-only.
/// </summary>
internal static class Kernel32
{
    /// <summary>
    /// Access-right flags passed as desiredAccess to OpenProcess; ProcessVmRead is the right
    /// ReadProcessMemory requires.
    /// </summary>
    public const uint ProcessVmRead = 0x0010;
    public const uint ProcessQueryInformation = 0x0400;

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool ReadProcessMemory(IntPtr process, IntPtr baseAddress, byte[] buffer, IntPtr size, out IntPtr bytesRead);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr handle);
}
