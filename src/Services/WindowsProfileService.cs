/*
 * Supplies the signed-in Windows user's display name, initials and account picture, cached for
 * five minutes. GetSnapshot and GetAvatar share one lock and both call Refresh, which reloads the
 * name and picture together once the cache has expired. The name comes from GetUserNameEx, then
 * NetUserGetInfo's full name, then the plain user name. The picture is re-encoded as a
 * 96-pixel-wide PNG, and the snapshot includes an avatar URL only when a picture was found.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace DaltaVo.Services;

/// <summary>
/// Reads the already-authenticated Windows account. The image is a read-only
/// system asset and is never copied into C Bridge's journal or configuration.
/// </summary>
public sealed class WindowsProfileService
{
    private readonly object _gate = new();
    private string _name = Environment.UserName;
    /// <summary>
    /// Starts at DateTime's default value, so the first call always loads.
    /// </summary>
    private DateTime _expires;
    private byte[]? _avatar;

    /// <summary>
    /// Sequential Unicode layout for the level-10 record that NetUserGetInfo returns; only FullName
    /// is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct UserInfo10
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string? Name;
        [MarshalAs(UnmanagedType.LPWStr)] public string? Comment;
        [MarshalAs(UnmanagedType.LPWStr)] public string? UserComment;
        [MarshalAs(UnmanagedType.LPWStr)] public string? FullName;
    }

    [DllImport("secur32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool GetUserNameEx(int format, StringBuilder name, ref uint size);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserGetInfo(string? server, string name, int level, out nint buffer);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(nint buffer);

    public object GetSnapshot()
    {
        lock (_gate)
        {
            Refresh();
            // Takes the first letter of up to two space-separated words, so "Main Office Admin"
            // gives "MO". A name with no words gives an empty string.
            string initials = string.Concat(_name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Take(2).Select(p => p[..1])).ToUpperInvariant();
            return new
            {
                name = _name,
                initials,
                avatarUrl = _avatar is null ? null : "/api/profile/avatar"
            };
        }
    }

    public byte[]? GetAvatar()
    {
        lock (_gate)
        {
            Refresh();
            return _avatar;
        }
    }

    private void Refresh()
    {
        if (DateTime.UtcNow < _expires) return;
        // The expiry is set before loading, so the name and picture are refreshed together at most
        // once per five minutes.
        _expires = DateTime.UtcNow.AddMinutes(5);
        _name = DisplayName();
        _avatar = ReadPicture();
    }

    private static string DisplayName()
    {
        var name = new StringBuilder(256);
        uint size = (uint)name.Capacity;
        // size passes the buffer capacity in. A failed call or a blank result falls through to
        // NetUserGetInfo.
        if (GetUserNameEx(3, name, ref size) && !string.IsNullOrWhiteSpace(name.ToString()))
            return name.ToString();
        nint buffer = nint.Zero;
        try
        {
            // Level 10 matches the UserInfo10 layout. The finally block frees the buffer even when
            // there is no full name.
            if (NetUserGetInfo(null, Environment.UserName, 10, out buffer) == 0)
            {
                var info = Marshal.PtrToStructure<UserInfo10>(buffer);
                if (!string.IsNullOrWhiteSpace(info.FullName)) return info.FullName!;
            }
        }
        finally { if (buffer != nint.Zero) NetApiBufferFree(buffer); }
        return Environment.UserName;
    }

    private static byte[]? ReadPicture()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            string? sid = identity.User?.Value;
            if (sid is null) return null;
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\AccountPicture\Users\" + sid);
            // The sizes are tried in this order, and the first file that loads wins.
            foreach (string slot in new[] { "Image240", "Image208", "Image192", "Image96", "Image448" })
            {
                // Skips relative paths, paths starting with \\, missing files and files over 4
                // MiB.
                if (key?.GetValue(slot) is not string path ||
                    !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal) ||
                    !File.Exists(path) || new FileInfo(path).Length > 4L * 1024 * 1024) continue;
                try
                {
                    using var stream = File.OpenRead(path);
                    var source = new BitmapImage();
                    source.BeginInit();
                    // OnLoad decodes during EndInit, so the stream can be disposed afterwards.
                    // DecodePixelWidth scales the image down while keeping its aspect ratio.
                    source.CacheOption = BitmapCacheOption.OnLoad;
                    source.DecodePixelWidth = 96;
                    source.StreamSource = stream;
                    source.EndInit();
                    source.Freeze();
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(source));
                    using var output = new MemoryStream();
                    encoder.Save(output);
                    return output.ToArray();
                }
                catch { }
            }
        }
        catch { }
        // Reached when no slot produced an image. Decode errors skip to the next slot, and
        // identity or registry errors also lead here.
        return null;
    }
}
