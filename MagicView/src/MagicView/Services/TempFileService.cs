using Img.Helpers;
using MagicView.ServiceImage;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace MagicView.Services
{
    /// <summary>
    /// Disk cache of decoded images: one PNG per image and size (full or preview) in
    /// %TEMP%\MagicView\ImageCache, or in the folder given. The file name is a hash of the image's
    /// full path, its last write time and full/preview, so an image that changes is decoded again.
    /// </summary>
    public class TempFileService
    {
        private readonly string _cacheFolder;

        /// <param name="cacheFolder">null 使用默认缓存目录</param>
        public TempFileService(string? cacheFolder)
        {
            _cacheFolder = cacheFolder ?? Path.Combine(Path.GetTempPath(), "MagicView", "ImageCache");
        }

        /// <summary>
        /// The cached image, frozen, or null when there is none or it cannot be read.
        /// </summary>
        public BitmapSource? LoadBitmapSource(string path, bool isFull)
        {
            try
            {
                var cacheFile = GetCacheFile(path, isFull);
                if (!File.Exists(cacheFile))
                    return null;
                using var stream = File.OpenRead(cacheFile);
                var frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                frame.Freeze();
                return frame;
            }
            catch (Exception ex)
            {
                LogHelper.AddLog($"读取缓存失败 {path}", ex);
                return null;
            }
        }

        /// <summary>
        /// Writes the (frozen) bitmap in the background; the caller does not wait. With maxPixels
        /// above 0 it is first scaled down to at most that many pixels. A failure is only logged.
        /// </summary>
        public void SaveBitmapSourceTask(string path, bool full, BitmapSource bitmap, long maxPixels = 0)
        {
            Task.Run(() =>
            {
                try
                {
                    var source = maxPixels > 0 ? WicCore.Downscale(bitmap, maxPixels) : bitmap;
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(source));
                    Directory.CreateDirectory(_cacheFolder);
                    using var stream = File.Create(GetCacheFile(path, full));
                    encoder.Save(stream);
                }
                catch (Exception ex)
                {
                    LogHelper.AddLog($"写入缓存失败 {path}", ex);
                }
            });
        }

        /// <summary>
        /// Deletes the whole cache folder. Throws when a file in it cannot be deleted.
        /// </summary>
        public void ClearCache()
        {
            if (Directory.Exists(_cacheFolder))
                Directory.Delete(_cacheFolder, true);
        }

        private string GetCacheFile(string path, bool full)
        {
            var info = new FileInfo(path);
            var key = $"{info.FullName.ToLowerInvariant()}|{info.LastWriteTimeUtc.Ticks}|{(full ? "full" : "preview")}";
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
            return Path.Combine(_cacheFolder, hash + ".png");
        }
    }
}
