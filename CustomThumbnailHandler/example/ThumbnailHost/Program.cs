// Example host: does Explorer's part and no more. It hands a file's stream, with the file's name,
// to a new MyThumbnailHandler, asks for a thumbnail of N pixels and saves it as PNG.
// Usage: ThumbnailHost <input file> <size> <output.png>
using System;
using System.Drawing.Imaging;
using System.IO;
using CustomThumbnailHandler;

namespace ThumbnailHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: ThumbnailHost <input file> <size> <output.png>");
                return 2;
            }

            using (var file = File.OpenRead(args[0]))
            {
                var handler = new MyThumbnailHandler();
                handler.Initialize(file, Path.GetFileName(args[0]));
                using (var bitmap = handler.GetThumbnail(uint.Parse(args[1])))
                {
                    if (bitmap == null)
                    {
                        Console.Error.WriteLine("no thumbnail (the host would keep its default one)");
                        return 1;
                    }
                    bitmap.Save(args[2], ImageFormat.Png);
                    Console.WriteLine($"{args[2]}: {bitmap.Width}x{bitmap.Height}");
                }
            }
            return 0;
        }
    }
}
