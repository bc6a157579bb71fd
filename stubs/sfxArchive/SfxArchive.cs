// Stand-in for the 7-Zip self-extractor (7z SFX module) of a patch package. Started as
// "sfxArchive.exe x -y", it extracts the archive appended to its own file into the working folder,
// overwriting files, and keeps the files' modes (so a shell script stays runnable). The archive is
// a ustar tar; the last 8 bytes of the file hold its length (little-endian), so it ends right
// before them. make-patch-package.sh writes it.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SfxArchive
{
    public static class Program
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, uint mode);

        public static int Main(string[] args)
        {
            if (0 == args.Length || "x" != args[0])
            {
                Console.Error.WriteLine("Usage: sfxArchive.exe x [-y]");
                return 2;
            }
            bool overwrite = Array.IndexOf(args, "-y") > 0;
            using (FileStream stream = File.OpenRead(typeof(Program).Assembly.Location))
            {
                stream.Seek(-8, SeekOrigin.End);
                long end = stream.Position;
                stream.Position = end - new BinaryReader(stream).ReadInt64();
                byte[] header = new byte[512];
                // A tar ends with zero blocks; each entry is a 512-byte header and its data in
                // whole blocks.
                while (stream.Position < end && 512 == stream.Read(header, 0, 512) && 0 != header[0])
                {
                    string prefix = Field(header, 345, 155);
                    string name = (prefix.Length > 0 ? prefix + "/" : "") + Field(header, 0, 100);
                    long size = Convert.ToInt64(Field(header, 124, 12), 8);
                    long next = stream.Position + (size + 511) / 512 * 512;
                    string target = Path.Combine(Directory.GetCurrentDirectory(), name);
                    char type = (char)header[156];
                    if ('5' == type)
                    {
                        Directory.CreateDirectory(target);
                    }
                    else if ('0' == type || '\0' == type)
                    {
                        if (File.Exists(target) && !overwrite)
                        {
                            Console.Error.WriteLine("File exists: {0}", name);
                            return 2;
                        }
                        Console.WriteLine("Extracting  {0}", name);
                        using (FileStream file = File.Create(target))
                        {
                            byte[] buffer = new byte[65536];
                            for (long left = size; left > 0;)
                            {
                                int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                                if (0 == read)
                                {
                                    throw new EndOfStreamException(name);
                                }
                                file.Write(buffer, 0, read);
                                left -= read;
                            }
                        }
                    }
                    else
                    {
                        stream.Position = next;
                        continue;
                    }
                    chmod(target, Convert.ToUInt32(Field(header, 100, 8), 8));
                    stream.Position = next;
                }
            }
            Console.WriteLine("Everything is Ok");
            return 0;
        }

        /// <summary>A NUL- or space-ended text field of a tar header.</summary>
        private static string Field(byte[] header, int offset, int length)
        {
            string text = Encoding.ASCII.GetString(header, offset, length);
            int stop = text.IndexOf('\0');
            return (stop < 0 ? text : text.Substring(0, stop)).Trim();
        }
    }
}
