/*
 * Gathers facts about the machine and the signed-in account into a JsonMap. Reads and writes text
 * files while keeping their encoding and byte order mark. Saves numbered copies of files into a
 * folder that only the current account, administrators and SYSTEM can open. Keeps command output
 * in a bounded buffer that can be read back by offset. TextFile.Read yields the Encoding and
 * HasBom that Write takes, so a read followed by a write keeps the file's format. BackupStore and
 * OutputBuffer each guard their state with a lock, so their methods can be called from several
 * threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using MeldeZo.Protocol;

namespace MeldeZo.Helper.Engine;

public static class SystemInfo
{
    /// <summary>
    /// Field order and widths match the Win32 MEMORYSTATUSEX layout because GlobalMemoryStatusEx
    /// fills it by position; only the two physical-memory fields are read here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
        public ulong ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [DllImport("kernel32")]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX status);

    /// <summary>
    /// Returns milliseconds since boot; Collect turns this into hours.
    /// </summary>
    [DllImport("kernel32")] private static extern ulong GetTickCount64();
    [DllImport("wtsapi32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(nint server, int session, int infoClass,
        out nint buffer, out int bytes);
    [DllImport("wtsapi32")] private static extern void WTSFreeMemory(nint memory);

    public static string WindowsVersion()
    {
        // Go through the 64-bit registry view so that a 32-bit process is not
        // redirected to the WOW64 copy of the key.
        using var key = Registry64(RegistryHive.LocalMachine)
            .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        var build = Convert.ToString(key?.GetValue("CurrentBuildNumber")) ?? "?";
        var product = Convert.ToString(key?.GetValue("ProductName")) ?? "Windows";
        // ProductName stays "Windows 10" on some Windows 11 installs.
        if (int.TryParse(build, out var number) && number >= 22000)
            product = product.Replace("Windows 10", "Windows 11");
        // DisplayVersion is used when present, otherwise ReleaseId, and UBR is appended after a
        // dot to the build number.
        return $"{product} {key?.GetValue("DisplayVersion") ?? key?.GetValue("ReleaseId")} (build {build}.{key?.GetValue("UBR")})";
    }

    public static bool IsAdmin()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // Checks the current process token for membership of the built-in Administrators group.
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    // A UAC prompt reruns the helper under the administrator's account, so
    // HKCU, %USERPROFILE%, %APPDATA% and per-user installs all point at the
    // wrong place.
    public static string? AccountWarning()
    {
        // The name comes back in a buffer owned by the WTS API, so it is copied to a managed
        // string and freed before anything else happens; a failed query gives no warning at all.
        if (!WTSQuerySessionInformation(0, -1, 5, out var buffer, out _)) return null;
        var owner = Marshal.PtrToStringUni(buffer);
        WTSFreeMemory(buffer);
        // Only the user name is compared, ignoring case and without the domain, so a warning
        // appears only when the two names actually differ.
        if (string.IsNullOrEmpty(owner) ||
            string.Equals(owner, Environment.UserName, StringComparison.OrdinalIgnoreCase)) return null;
        return $"Commands run as '{Environment.UserName}', but the person at this PC is " +
               $"signed in as '{owner}'. HKCU, %USERPROFILE%, %APPDATA% and per-user installs refer to the wrong account.";
    }

    public static JsonMap Collect()
    {
        using var bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        using var cpu = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        // dwLength must hold the struct size before the call, or GlobalMemoryStatusEx rejects the
        // struct.
        var memory = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        GlobalMemoryStatusEx(ref memory);
        return new JsonMap
        {
            ["computer"] = Environment.MachineName,
            ["windows"] = WindowsVersion(),
            ["architecture"] = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit",
            ["model"] = $"{bios?.GetValue("SystemManufacturer")} {bios?.GetValue("SystemProductName")}".Trim(),
            ["processor"] = Convert.ToString(cpu?.GetValue("ProcessorNameString"))?.Trim(),
            ["graphics"] = Graphics(),
            ["memory_gb"] = Math.Round(memory.ullTotalPhys / 1073741824.0, 1),
            ["memory_free_gb"] = Math.Round(memory.ullAvailPhys / 1073741824.0, 1),
            ["uptime_hours"] = Math.Round(GetTickCount64() / 3600000.0, 1),
            ["account"] = $"{Environment.UserDomainName}\\{Environment.UserName}",
            ["administrator"] = IsAdmin(),
            ["account_warning"] = AccountWarning(),
            ["disks"] = Disks(),
            ["programs"] = Programs(),
        };
    }

    private static List<object> Graphics()
    {
        var list = new List<object>();
        using var display = Registry64(RegistryHive.LocalMachine)
            .OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
        // Only subkeys whose names are all digits are read, so other subkeys under the class key
        // are skipped.
        foreach (var name in display?.GetSubKeyNames() ?? [])
        {
            if (!name.All(char.IsDigit)) continue;
            using var adapter = display!.OpenSubKey(name);
            // Subkeys without a string DriverDesc value are left out of the list.
            if (adapter?.GetValue("DriverDesc") is not string description) continue;
            list.Add($"{description} (driver {adapter.GetValue("DriverVersion")})");
        }
        return list;
    }

    private static List<object> Disks()
    {
        var list = new List<object>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            // A drive that becomes unavailable between the listing and the size queries raises
            // IOException and is dropped instead of failing the whole list.
            try
            {
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                // Produces entries such as "C:\ NTFS, 12.3 GB free of 476.9 GB", using binary
                // gigabytes with one decimal.
                list.Add($"{drive.Name} {drive.DriveFormat}, {drive.AvailableFreeSpace / 1073741824.0:F1} GB free of {drive.TotalSize / 1073741824.0:F1} GB");
            }
            catch (IOException) { }
        }
        return list;
    }

    private static List<object> Programs()
    {
        // The case-insensitive sorted set removes entries that appear in more than one hive or
        // view, and keeps the list alphabetical.
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // All four hive and view combinations are scanned because uninstall entries are split
        // between machine and user, and between 64-bit and 32-bit views.
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var root = RegistryKey.OpenBaseKey(hive, view)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                foreach (var sub in root?.GetSubKeyNames() ?? [])
                {
                    using var key = root!.OpenSubKey(sub);
                    if (key?.GetValue("DisplayName") is not string name || name.Trim().Length == 0) continue;
                    // Entries flagged with SystemComponent set to 1 are skipped; the boxed DWORD
                    // is compared with the int 1.
                    if (Equals(key.GetValue("SystemComponent"), 1)) continue;
                    names.Add($"{name.Trim()} {key.GetValue("DisplayVersion")}".Trim());
                }
            }
        }
        // At most the first 600 names in alphabetical order are returned.
        return names.Take(600).Cast<object>().ToList();
    }

    /// <summary>
    /// Picks the 64-bit view on a 64-bit OS, otherwise the 32-bit view.
    /// </summary>
    private static RegistryKey Registry64(RegistryHive hive) =>
        RegistryKey.OpenBaseKey(hive, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
}

// Remembers the encoding and byte order mark a file was read with, so that a
// written-back file keeps them.
public sealed class TextFile
{
    /// <summary>
    /// 20 MiB; Read refuses larger files before loading any bytes.
    /// </summary>
    public const long MaxBytes = 20 * 1024 * 1024;
    public string Text { get; private set; } = "";
    public Encoding Encoding { get; private set; } = new UTF8Encoding(false);
    public bool HasBom { get; private set; }
    public string EncodingName => Encoding.WebName + (HasBom ? " with BOM" : "");

    public static TextFile Read(string path)
    {
        var info = new FileInfo(path);
        // Size is shown in whole MB, e.g. 31457280 bytes reads as "30 MB".
        if (info.Length > MaxBytes)
            throw new InvalidOperationException($"The file is {info.Length / 1048576} MB, too large for this tool. Use run_command to read part of it.");
        byte[] data;
        // Sharing read, write and delete lets the file be read while another process holds it
        // open.
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var memory = new MemoryStream())
        {
            file.CopyTo(memory);
            data = memory.ToArray();
        }
        // UTF-32 LE is checked before UTF-16 LE because its marker begins with the UTF-16 LE
        // marker, so the other order would misread UTF-32 files.
        foreach (var encoding in new Encoding[] { new UTF32Encoding(false, true, true), new UTF8Encoding(true, true), new UnicodeEncoding(false, true, true), new UnicodeEncoding(true, true, true) })
        {
            var marker = encoding.GetPreamble();
            if (!StartsWith(data, marker)) continue;
            // These decoders throw on invalid bytes, and that exception reaches the caller; Text
            // excludes the marker bytes.
            return new TextFile { Encoding = encoding, HasBom = true, Text = encoding.GetString(data, marker.Length, data.Length - marker.Length) };
        }
        // The zero-byte test runs only after marker detection, because UTF-16 and UTF-32 text
        // legitimately contains zero bytes.
        if (Array.IndexOf(data, (byte)0) >= 0)
            throw new InvalidOperationException("This looks like a binary file, not text.");
        try
        {
            // An invalid UTF-8 sequence throws here, which sends the file to the fallback below.
            var strict = new UTF8Encoding(false, true);
            return new TextFile { Encoding = strict, Text = strict.GetString(data) };
        }
        catch (DecoderFallbackException)
        {
            // Decoding replaces bad bytes so reading cannot fail, while encoding throws, so Write
            // rejects text this encoding cannot store.
            var ansi = Encoding.GetEncoding(Encoding.Default.CodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ReplacementFallback);
            return new TextFile { Encoding = ansi, Text = ansi.GetString(data) };
        }
    }

    public static void Write(string path, string text, Encoding encoding, bool bom)
    {
        byte[] body;
        try
        {
            // Encoding happens before the file is opened, so a failure leaves the existing file
            // untouched.
            body = encoding.GetBytes(text);
        }
        catch (EncoderFallbackException)
        {
            // Writing anyway would replace those characters with "?" and nothing
            // downstream could tell a failed rewrite from a successful one.
            throw new InvalidOperationException($"The new text has characters this file's encoding ({encoding.WebName}) cannot store.");
        }
        // FileMode.Create truncates an existing file, while CreateNew fails if a file appears at
        // the path after the check.
        using var file = new FileStream(path, File.Exists(path) ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        if (bom)
        {
            // An encoding built without a marker has an empty preamble, so bom set to true then
            // writes nothing extra.
            var preamble = encoding.GetPreamble();
            file.Write(preamble, 0, preamble.Length);
        }
        file.Write(body, 0, body.Length);
    }

    private static bool StartsWith(byte[] data, byte[] prefix)
    {
        // A prefix longer than the data cannot match; an empty prefix always matches.
        if (data.Length < prefix.Length) return false;
        for (var i = 0; i < prefix.Length; i++) if (data[i] != prefix[i]) return false;
        return true;
    }
}

// Copies of files taken before they are rewritten.
public sealed class BackupStore
{
    private readonly string _folder;
    /// <summary>
    /// Running number shared by all saves of this store, guarded by _gate.
    /// </summary>
    private int _count;
    private readonly object _gate = new();

    /// <summary>
    /// The folder name uses the local time when the store is constructed; nothing is created until
    /// the first Save.
    /// </summary>
    public BackupStore(string root) => _folder = Path.Combine(root, DateTime.Now.ToString("yyyy-MM-dd_HHmmss"));

    public string Save(string path)
    {
        lock (_gate)
        {
            if (!Directory.Exists(_folder)) CreatePrivate(_folder);
            // The counter prefix keeps copies of files with the same name distinct and in save
            // order, e.g. "001_app.config" then "002_app.config".
            var copy = Path.Combine(_folder, $"{++_count:D3}_{Path.GetFileName(path)}");
            // File.Copy is called without overwrite, so it throws if a copy with that name already
            // exists.
            File.Copy(path, copy);
            return copy;
        }
    }

    // The folder holds full copies of edited files, so only administrators,
    // SYSTEM and the current account may open it.
    private static void CreatePrivate(string folder)
    {
        var security = new DirectorySecurity();
        // Protection drops every inherited rule, so only the three rules added below apply.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // The account this process runs as, not whoever is signed in at the console.
        using var identity = WindowsIdentity.GetCurrent();
        foreach (var who in new IdentityReference[]
        {
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            identity.User!,
        })
            security.AddAccessRule(new FileSystemAccessRule(
                who, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        // Parent folders are created first with default permissions; only the final folder
        // receives the restricted ACL.
        Directory.CreateDirectory(Path.GetDirectoryName(folder)!);
        Directory.CreateDirectory(folder, security);
    }
}

// Bounded so that a chatty command cannot grow it without limit; a bare
// carriage return rewrites the current line.
public sealed class OutputBuffer
{
    public const int MaxChars = 4 * 1024 * 1024;
    private readonly StringBuilder _text = new();
    /// <summary>
    /// Number of characters removed from the front so far; adding it to a buffer index gives an
    /// absolute output offset.
    /// </summary>
    private long _dropped;
    /// <summary>
    /// Buffer index where the current line begins, which is the point a carriage return rewinds to.
    /// </summary>
    private int _lineStart;
    /// <summary>
    /// A carriage return is held until the next character arrives, possibly in a later Append call,
    /// to tell CRLF apart from a bare CR.
    /// </summary>
    private bool _pendingReturn;

    public void Append(string s)
    {
        lock (_text)
        {
            foreach (var c in s)
            {
                if (_pendingReturn)
                {
                    _pendingReturn = false;
                    // A CR followed by anything but CR or LF truncates back to the line start,
                    // e.g. "abc\rxy" leaves "xy", while "abc\r\n" leaves "abc\n".
                    if (c is not '\n' and not '\r') _text.Length = _lineStart;
                }
                if (c == '\r') { _pendingReturn = true; continue; }
                _text.Append(c);
                if (c == '\n') _lineStart = _text.Length;
            }
            // Past 4M characters, the oldest text is removed so that 2M remain, and the drop is
            // recorded so offsets stay absolute.
            if (_text.Length <= MaxChars) return;
            var drop = _text.Length - 2 * 1024 * 1024;
            _text.Remove(0, drop);
            _dropped += drop;
            // If the line start fell inside the removed text, it is clamped to 0.
            _lineStart = Math.Max(0, _lineStart - drop);
        }
    }

    public (string Text, long Offset, long End) Read(long? offset, int max)
    {
        lock (_text)
        {
            var total = _dropped + _text.Length;
            // With _dropped 100 and 50 characters held (total 150), offset 120 gives start 120,
            // offset 50 is raised to 100, and no offset gives the last max characters, never
            // before 100.
            var start = offset is { } requested
                ? Math.Min(Math.Max(requested, _dropped), total)
                : Math.Max(_dropped, total - max);
            var index = (int)(start - _dropped);
            // Returns at most max characters from start, plus start and total so the caller can
            // ask for the next chunk at start plus the text length.
            return (_text.ToString(index, Math.Min(max, _text.Length - index)), start, total);
        }
    }
}
