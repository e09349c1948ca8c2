/*
 * Reads the link timestamp stored in an assembly's PE file and turns it into a local build date
 * and time. GetBuildDateTime follows the PE signature offset held at byte 0x3C and skips the
 * four-byte signature. It then copies the COFF file header into a byte array and maps that array
 * onto the private _IMAGE_FILE_HEADER struct through a pinned handle.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TcpIpManager
{
    public class ApplicationInfo
    {
        /// <summary>
        /// When the assembly has no file on disk, Location points nowhere and the method returns
        /// DateTime.MinValue instead of a build time.
        /// </summary>
        public static DateTime GetBuildDateTime(Assembly assembly)
        {
            DateTime buildDateTime;

            if (File.Exists(assembly.Location))
            {
                // The buffer is 20 bytes, the size of the header struct; the Max keeps it at least
                // four bytes for the offset and signature reads.
                var buffer = new byte[Math.Max(Marshal.SizeOf(typeof(_IMAGE_FILE_HEADER)), 4)];
                using (var fileStream = new FileStream(assembly.Location, FileMode.Open, FileAccess.Read))
                {
                    // Offset 0x3C in the DOS header holds the file position of the PE signature.
                    fileStream.Position = 0x3C;
                    fileStream.Read(buffer, 0, 4);
                    fileStream.Position = BitConverter.ToUInt32(buffer, 0);
                    // Reads past the four-byte PE signature so the next read starts at the COFF
                    // header.
                    fileStream.Read(buffer, 0, 4);
                    fileStream.Read(buffer, 0, buffer.Length);
                }
                // Pinning stops the garbage collector from moving the array while PtrToStructure
                // reads from its address.
                var pinnedBuffer = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                try
                {
                    var coffHeader =
                        (_IMAGE_FILE_HEADER)
                            Marshal.PtrToStructure(pinnedBuffer.AddrOfPinnedObject(), typeof(_IMAGE_FILE_HEADER));
                    // TimeDateStamp counts seconds since the Unix epoch, so a stamp of 3600 gives
                    // one hour past the epoch in UTC, which is then shifted to local time.
                    buildDateTime =
                        TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1) +
                                                             new TimeSpan(coffHeader.TimeDateStamp * TimeSpan.TicksPerSecond));
                }
                finally
                {
                    pinnedBuffer.Free();
                }

                return buildDateTime;
            }
            return new DateTime();
        }

        /// <summary>
        /// Field order and sizes follow the COFF file header (2+2+4+4+4+2+2 = 20 bytes); reordering
        /// them would read the wrong bytes into TimeDateStamp.
        /// </summary>
        private struct _IMAGE_FILE_HEADER
        {
            public ushort Machine;
            public ushort NumberOfSections;
            public uint TimeDateStamp;
            public uint PointerToSymbolTable;
            public uint NumberOfSymbols;
            public ushort SizeOfOptionalHeader;
            public ushort Characteristics;
        }
    }
}
