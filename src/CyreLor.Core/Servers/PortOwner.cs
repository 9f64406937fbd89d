/*
 * Finds which processes listen on a TCP port and classifies each one as http.sys, Apache, nginx or
 * other. Listeners reads the Windows IPv4 and IPv6 listener tables through GetExtendedTcpTable and
 * keeps one entry per process ID. It adds each process's executable path, read through OpenProcess
 * and QueryFullProcessImageName, and its process name. Classify turns these into a PortOwnerKind,
 * and Summary and PortListener.Describe render the result as one log line.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace CyreLor.Core.Servers;

public sealed record PortListener(int Pid, string Address, string ProcessName, string ExePath, PortOwnerKind Kind)
{
    /// <summary>
    /// Apache and nginx descriptions use fixed executable names and add the path only when it is
    /// known. Other owners fall back to a generic word when the process name is empty.
    /// </summary>
    public string Describe() => Kind switch
    {
        PortOwnerKind.HttpSys => $"http.sys (IIS / HTTP Server API, PID {Pid})",
        PortOwnerKind.Apache => $"Apache httpd.exe (PID {Pid}{(ExePath != "" ? ", " + ExePath : "")})",
        PortOwnerKind.Nginx => $"nginx.exe (PID {Pid}{(ExePath != "" ? ", " + ExePath : "")})",
        _ => $"{(ProcessName != "" ? ProcessName : "tiến trình")} (PID {Pid}{(ExePath != "" ? ", " + ExePath : "")})",
    };
}

public static class PortOwner
{
    // Win32 IP Helper: GetExtendedTcpTable với TCP_TABLE_OWNER_PID_LISTENER nêu rõ PID lắng nghe.
    private const int AF_INET = 2;
    private const int AF_INET6 = 23;
    private const int TCP_TABLE_OWNER_PID_LISTENER = 3;
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, uint reserved);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(IntPtr hProcess, int flags, StringBuilder exeName, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    /// <summary>Ai đang lắng nghe cổng này trên mọi địa chỉ (IPv4 và IPv6).</summary>
    public static List<PortListener> Listeners(int port = 443)
    {
        var list = new List<PortListener>();
        var seen = new HashSet<int>();
        // IPv4 rows come first, so a process listening on both address families is reported once,
        // with its IPv4 address.
        foreach (var (pid, address) in Table(AF_INET, port).Concat(Table(AF_INET6, port)))
        {
            if (!seen.Add(pid)) continue;
            var exe = ExePath(pid);
            string name = "";
            // A process that has exited or cannot be opened keeps an empty name.
            try { using var proc = Process.GetProcessById(pid); name = proc.ProcessName; } catch { }
            list.Add(new PortListener(pid, address, name, exe, Classify(pid, name, exe)));
        }
        return list;
    }

    /// <summary>Một dòng để ghi vào nhật ký: những tiến trình nào đang giữ cổng.</summary>
    public static string Summary(int port = 443)
    {
        List<PortListener> ls;
        // A failure to read the table is never thrown from here; the error text is returned as the
        // summary instead.
        try { ls = Listeners(port); }
        catch (Exception ex) { return $"Không đọc được bảng cổng {port}: {ex.Message}"; }
        if (ls.Count == 0) return $"Không có tiến trình nào nghe cổng {port}.";
        return $"Cổng {port} do " + string.Join(" + ", ls.Select(l => l.Describe())) + " giữ.";
    }

    /// <summary>Tiến trình giữ cổng thuộc loại nào.</summary>
    public static PortOwnerKind Classify(int pid, string name, string exe)
    {
        if (pid == 4) return PortOwnerKind.HttpSys; // HTTP listener của riêng hệ thống (http.sys) thuộc System
        // The file name comes from the full path when one is known, otherwise from the process
        // name plus .exe. For example, an empty path with the name nginx gives nginx.exe, which is
        // classified as Nginx.
        var file = (exe != "" ? Path.GetFileName(exe) : name + ".exe").ToLowerInvariant();
        if (file is "httpd.exe" or "apache.exe") return PortOwnerKind.Apache;
        if (file == "nginx.exe") return PortOwnerKind.Nginx;
        return PortOwnerKind.Other;
    }

    public static string ExePath(int pid)
    {
        // PIDs of 4 and below are returned as empty without opening a handle.
        if (pid <= 4) return "";
        var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return "";
        try
        {
            var sb = new StringBuilder(1024);
            // size goes in as the buffer capacity in characters and comes back as the number of
            // characters written, which bounds the string that is taken.
            int size = sb.Capacity;
            return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : "";
        }
        finally { CloseHandle(h); }
    }

    /// <summary>Mọi tiến trình đang chạy có tên đã cho, kèm đường dẫn đầy đủ.</summary>
    public static List<string> RunningExes(string exeName)
    {
        var paths = new List<string>();
        // The lookup needs the name without its extension, so httpd.exe is searched as httpd.
        // Paths are deduplicated case-insensitively, and processes whose path cannot be read are
        // left out.
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeName)))
        {
            using (p)
            {
                var exe = ExePath(p.Id);
                if (exe != "" && !paths.Contains(exe, StringComparer.OrdinalIgnoreCase)) paths.Add(exe);
            }
        }
        return paths;
    }

    private static IEnumerable<(int Pid, string Address)> Table(int af, int port)
    {
        int size = 0;
        // The first call, with no buffer, only reports the size required. A size of zero or less
        // ends the sequence with no rows.
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, af, TCP_TABLE_OWNER_PID_LISTENER, 0);
        if (size <= 0) yield break;
        var ptr = Marshal.AllocHGlobal(size);
        var found = new List<(int, string)>();
        try
        {
            uint rc = GetExtendedTcpTable(ptr, ref size, false, af, TCP_TABLE_OWNER_PID_LISTENER, 0);
            // A nonzero return from the second call is thrown as a Win32Exception when enumeration
            // reaches it, and Summary turns that exception into a message.
            if (rc != 0) throw new System.ComponentModel.Win32Exception((int)rc);
            // The table starts with a 4-byte row count, and rows follow directly after it: 24
            // bytes each for IPv4 and 56 for IPv6.
            int count = Marshal.ReadInt32(ptr);
            int rowSize = af == AF_INET ? 24 : 56; // dwState + localAddr + localPort [+ scopeId] + owningPid
            for (int i = 0; i < count; i++)
            {
                var row = ptr + 4 + i * rowSize;
                int localPort, pid;
                string address;
                if (af == AF_INET)
                {
                    // The address is read in its stored byte order. The cast through uint stops an
                    // address whose last octet is 128 or more from becoming a negative long.
                    address = new IPAddress((long)(uint)Marshal.ReadInt32(row, 4)).ToString();
                    localPort = NetToHostPort(Marshal.ReadInt32(row, 8));
                    pid = Marshal.ReadInt32(row, 20);
                }
                else
                {
                    // IPv6 rows begin with the 16-byte local address, followed by the scope ID at
                    // offset 16 and the port at offset 20. After the remote fields comes the
                    // owning PID at offset 52.
                    var bytes = new byte[16];
                    Marshal.Copy(row, bytes, 0, 16);
                    address = "[" + new IPAddress(bytes) + "]";
                    localPort = NetToHostPort(Marshal.ReadInt32(row, 20));
                    pid = Marshal.ReadInt32(row, 52);
                }
                // Matching rows are collected into a list and yielded only after the unmanaged
                // buffer is freed, so the buffer is never held across a yield.
                if (localPort == port) found.Add((pid, address));
            }
        }
        finally { Marshal.FreeHGlobal(ptr); }
        foreach (var f in found) yield return f;
    }

    /// <summary>
    /// The port's low 16 bits are in network byte order, and swapping the two bytes converts them.
    /// For example, port 443 arrives as 0xBB01 and becomes 0x01BB.
    /// </summary>
    private static int NetToHostPort(int raw) => ((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF);
}
