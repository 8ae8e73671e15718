// Members of newer .NET that the code uses and that net48 (and Mono) lack, in their plainest working form.
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Net.Http
{
    /// <summary>
    /// Derives from HttpClientHandler so that code written against SocketsHttpHandler builds on
    /// net48. PooledConnectionLifetime here is a plain auto-property.
    /// </summary>
    internal class SocketsHttpHandler : HttpClientHandler
    {
        public TimeSpan PooledConnectionLifetime { get; set; }
    }
}

namespace System.IO.Pipes
{
    internal static class NamedPipeServerStreamAcl
    {
        /// <summary>
        /// Passes everything to the NamedPipeServerStream constructor that takes a PipeSecurity,
        /// which net48 has, so callers can keep the newer factory call.
        /// </summary>
        public static NamedPipeServerStream Create(string name, PipeDirection direction, int maxInstances, PipeTransmissionMode mode,
            PipeOptions options, int inBuffer, int outBuffer, PipeSecurity security)
            => new(name, direction, maxInstances, mode, options, inBuffer, outBuffer, security);
    }
}

namespace System.Formats.Tar
{
    internal enum TarEntryFormat { Pax = 3 }

    /// <summary>Tar archive writer: ustar blocks, with a PAX header for names that ustar can't hold.</summary>
    internal sealed class TarWriter(Stream stream, TarEntryFormat format, bool leaveOpen) : IDisposable
    {
        /// <summary>
        /// Reads the whole file into memory and writes it as one regular-file entry. A name over 99
        /// UTF-8 bytes, or one with any non-ASCII byte, first gets a PAX 'x' entry carrying the
        /// full path. The ustar header then holds a clipped copy of the name with '_' for every
        /// non-ASCII character.
        /// </summary>
        public async Task WriteEntryAsync(string fileName, string entryName)
        {
            var data = File.ReadAllBytes(fileName);
            var name = Encoding.UTF8.GetBytes(entryName);
            if (name.Length > 99 || name.Any(b => b > 127))
            {
                var record = " path=" + entryName + "\n";
                var len = Encoding.UTF8.GetByteCount(record);
                // A PAX record begins with its own total length in decimal, and that length counts
                // its own digits, so the digit count of the tentative total is added. Example: "
                // path=abc\n" is 10 bytes, 10+2=12, and "12" has 2 digits, so len is 12 and "12
                // path=abc\n" is exactly 12 bytes.
                len += (len + len.ToString().Length).ToString().Length;
                var pax = Encoding.UTF8.GetBytes(len + record);
                await WriteBlock(Header("PaxHeader", pax.Length, 'x'), pax);
            }
            await WriteBlock(Header(entryName, data.Length, '0'), data);
        }

        /// <summary>
        /// Fields are written as ASCII, and the zero bytes of the fresh array terminate them. The
        /// 100-byte name field, for example, holds at most 99 characters. Size and time are
        /// zero-padded 11-digit octal.
        /// </summary>
        static byte[] Header(string name, long size, char type)
        {
            var h = new byte[512];
            void Put(int at, int max, string s) => Encoding.ASCII.GetBytes(s.Length > max ? s[..max] : s).CopyTo(h, at);
            var ascii = new string(name.Select(c => c < 128 ? c : '_').ToArray());
            Put(0, 99, ascii);
            Put(100, 7, "0000644");
            Put(108, 7, "0000000");
            Put(116, 7, "0000000");
            Put(124, 11, Convert.ToString(size, 8).PadLeft(11, '0'));
            Put(136, 11, Convert.ToString(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 8).PadLeft(11, '0'));
            h[156] = (byte)type;
            Put(257, 6, "ustar");
            Put(263, 2, "00");
            // While the sum is taken, the checksum field counts as eight spaces. It is then
            // overwritten with six octal digits and a NUL, which leaves its last byte a space.
            for (var i = 148; i < 156; i++) h[i] = (byte)' ';
            Put(148, 7, Convert.ToString(h.Sum(b => b), 8).PadLeft(6, '0') + "\0");
            return h;
        }

        async Task WriteBlock(byte[] header, byte[] data)
        {
            await stream.WriteAsync(header, 0, header.Length);
            await stream.WriteAsync(data, 0, data.Length);
            // Pads data to the next 512-byte boundary: 700 bytes get 324 zero bytes, and 1024
            // bytes get none.
            var pad = (512 - data.Length % 512) % 512;
            await stream.WriteAsync(new byte[pad], 0, pad);
        }

        public void Dispose()
        {
            // Two zero blocks end the archive. They are written synchronously because Dispose
            // cannot await.
            stream.Write(new byte[1024], 0, 1024);
            if (!leaveOpen) stream.Dispose();
        }
    }
}

namespace Stencil
{
    internal static class Compat
    {
        /// <summary>
        /// readlink returns the number of bytes it placed in buf, with no terminating NUL, or -1 on
        /// failure.
        /// </summary>
        [DllImport("libc", SetLastError = true)] static extern int readlink(string path, byte[] buf, int size);

        extension(HttpClient)
        {
            public static IWebProxy DefaultProxy => WebRequest.DefaultWebProxy;
        }

        extension(PipeOptions)
        {
            // Maps to PipeOptions.None, so or-ing it into other options adds no flag.
            public static PipeOptions CurrentUserOnly => PipeOptions.None;
        }

        public static async Task<TcpClient> AcceptTcpClientAsync(this TcpListener listener, CancellationToken ct)
        {
            // On cancellation, stopping the listener makes the pending accept fail instead of
            // waiting on. Disposing the registration detaches Stop once an accept has returned.
            using (ct.Register(listener.Stop)) return await listener.AcceptTcpClientAsync();
        }

        /// <summary>Control.DeviceDpi of .NET 4.7, which Mono's Windows Forms lacks.</summary>
        public static int Dpi(this Control control)
        {
            // Takes the horizontal DPI from a Graphics created for the control and truncates it to
            // an int.
            using var g = control.CreateGraphics();
            return (int)g.DpiX;
        }

        extension(FileSystemInfo info)
        {
            /// <summary>Where a symbolic link or junction points; null for a plain folder.</summary>
            public string? LinkTarget
            {
                get
                {
                    // Only reparse points count as links. On Windows the item's own full path is
                    // returned; elsewhere libc readlink supplies the target.
                    if (!info.Attributes.HasFlag(FileAttributes.ReparsePoint)) return null;
                    if (OperatingSystem.IsWindows()) return info.FullName;
                    var buf = new byte[4096];
                    // Trimming the trailing '/' makes readlink read the link entry itself. The
                    // bytes are decoded as UTF-8 up to the returned count, and a count of 0 or -1
                    // gives null.
                    var n = readlink(info.FullName.TrimEnd('/'), buf, buf.Length);
                    return n > 0 ? Encoding.UTF8.GetString(buf, 0, n) : null;
                }
            }
        }
    }
}
