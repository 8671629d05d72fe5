/*
 * Holds the file facts, pixel size, orientation, detected format and camera settings of one image
 * file, and announces changes through INotifyPropertyChanged. The constructor does a quick pass:
 * InitMetadata matches MetadataExtractor tag descriptions by name, and if it throws, InitDefault
 * rebuilds the basics from FileInfo, a header read and a WIC size. EnsureExpandLoadedAsync later
 * runs the heavier pass on a pool thread. That pass reads DPI and bit depth from the Shell, then
 * takes either the SVG route or a metadata read with header-based format detection, and ends in
 * ParseMetadata, which reads typed directories and fills gaps with fallbacks. Setters post
 * notifications through the SynchronizationContext captured at construction, and RaiseBatchChanged
 * re-announces the loaded and derived properties after an expand pass.
 */
using Img.Helpers;
using MagicView.Helpers;
using MetadataExtractor;
using MetadataExtractor.Formats.Bmp;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Exif.Makernotes;
using MetadataExtractor.Formats.Heif;
using MetadataExtractor.Formats.Jpeg;
using MetadataExtractor.Formats.Png;
using MetadataExtractor.Formats.WebP;
using Microsoft.WindowsAPICodePack.Shell;
using SkiaSharp;
using Svg.Skia;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using WpfImgInfo;
using WpfImgInfo.Models;
using WpfImgInfo.Services;
using Directory = MetadataExtractor.Directory;

namespace Img.Models
{
    public class ImageItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Size of the header buffer. TryReadHeader reads at most this many bytes, and the ftyp
        /// scan in DetectFormatFromHeader looks at no more than the first 4096 of them.
        /// </summary>
        private const int HeaderReadLength = 8192;

        /// <summary>
        /// Reused buffer for the file's leading bytes. Only the first _fileHeaderReadCount entries
        /// hold file data and the rest stay zero, so every header check is bounded by that count
        /// rather than by the array length.
        /// </summary>
        private readonly byte[] _fileHeader = new byte[HeaderReadLength];
        /// <summary>
        /// Number of valid bytes in _fileHeader; 0 means the header is unread or the read failed,
        /// and the expand step uses that to decide whether to call TryReadHeader.
        /// </summary>
        private int _fileHeaderReadCount;
        /// <summary>
        /// Typed directories from the expand step's metadata read. It starts empty, and
        /// InitMetadata keeps its directory list in a local variable, so only
        /// EnsureExpandLoadedAsync fills this field.
        /// </summary>
        private IReadOnlyList<Directory> _directories = Array.Empty<Directory>();

        /// <summary>
        /// Guards _expandLoaded across the caller's thread and the pool thread running the expand
        /// work, including the Cancelled helper that resets the flag.
        /// </summary>
        private readonly object _expandLock = new();
        /// <summary>
        /// True from the moment an expand run claims the item until a cancellation resets it;
        /// callers read it through IsExpandLoaded.
        /// </summary>
        private bool _expandLoaded;

        /// <summary>
        /// 捕获创建实例时（通常是 WPF UI 线程）的 SynchronizationContext，用于跨线程安全地触发属性变更通知。
        /// 这样在后台线程修改属性时，PropertyChanged 会自动编组到该上下文执行，
        /// 同时兼容单测环境下没有同步上下文的场景。
        /// </summary>
        private readonly SynchronizationContext _syncContext = SynchronizationContext.Current;

        // 深度信息相关字段（放到类中部，便于集中管理）
        private int? _dpiX;
        private int? _dpiY;
        private string? _bitDepth;

        /// <summary>
        /// Raised through RaisePropertyChanged, either posted to the captured context or invoked
        /// directly on the thread that changed the value when no context was captured.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>由 WpfImgInfo 提取的 EXIF 信息</summary>
        public List<ExifField>? ExifInfo { get; set; }

        /// <summary>
        /// Set first in the constructor so that every loader, fallback and format check reads the
        /// file from this path.
        /// </summary>
        public string FilePath { get; set; } = string.Empty;
        public string? FileName { get; set; }
        /// <summary>
        /// Extension without the dot and upper-cased, e.g. "photo.jpeg" gives "JPEG". InitDefault
        /// always sets it; InitMetadata sets it only when a File Name tag was found, otherwise it
        /// stays empty.
        /// </summary>
        public string ExtensionFormat { get; set; } = string.Empty;

        private string _detectedFormat = string.Empty;

        /// <summary>
        /// The setter raises only DetectedFormat; the composed Format text is re-announced by
        /// RaiseBatchChanged after each expand pass.
        /// </summary>
        public string DetectedFormat
        {
            get => _detectedFormat;
            private set => SetField(ref _detectedFormat, value);
        }

        /// <summary>
        /// Example: a file named x.jpg with a JPEG header reads "JPG (JPG)", while a file named
        /// x.jpg holding PNG bytes shows "JPG (PNG)" once the expand step has run.
        /// </summary>
        public string Format => $"{ExtensionFormat} ({DetectedFormat})";

        /// <summary>
        /// DpiX and DpiY can be written by InitMetadata from tag text and again by the Shell read
        /// during expansion, which only overwrites with positive rounded values.
        /// </summary>
        public int? DpiX
        {
            get => _dpiX;
            private set => SetField(ref _dpiX, value);
        }

        public int? DpiY
        {
            get => _dpiY;
            private set => SetField(ref _dpiY, value);
        }

        /// <summary>
        /// Holds whatever text the source gave: the raw tag description from InitMetadata, or a
        /// plain number such as "24" from the Windows Shell read.
        /// </summary>
        public string? BitDepth
        {
            get => _bitDepth;
            private set => SetField(ref _bitDepth, value);
        }

        /// <summary>
        /// FileSize and ModificationDate are plain auto-properties with no change notification;
        /// within this class they are set only during construction.
        /// </summary>
        public long FileSize { get; set; }
        public DateTime ModificationDate { get; set; }

        private int _width;
        /// <summary>
        /// Width and Height are raw pixel sizes before orientation. Several sources write them, and
        /// most writers only raise the value or fill a 0, so the largest reported size wins;
        /// TryLoadSvgSize is the exception and overwrites directly.
        /// </summary>
        public int Width
        {
            get => _width;
            private set => SetField(ref _width, value);
        }

        private int _height;
        public int Height
        {
            get => _height;
            private set => SetField(ref _height, value);
        }

        private int _orientationRaw = 1;
        /// <summary>
        /// Orientation number read from EXIF IFD0 by ParseMetadata; 1 is the default and is
        /// restored whenever IFD0 has no orientation tag.
        /// </summary>
        public int OrientationRaw
        {
            get => _orientationRaw;
            private set
            {
                // Only a real change triggers the derived notifications, because SetField returns
                // false when the value is equal to the current one.
                if (SetField(ref _orientationRaw, value))
                {
                    // 方向变更会影响“显示尺寸”，同步刷新派生属性
                    RaisePropertyChanged("DisplayWidth");
                    RaisePropertyChanged("DisplayHeight");
                    RaisePropertyChanged("DimensionsString");
                }
            }
        }

        /// <summary>
        /// Values 5 through 8 are treated as swapping the axes, so DisplayWidth and DisplayHeight
        /// exchange Width and Height; every other value, including unknown ones, keeps them as
        /// stored.
        /// </summary>
        private bool IsRotated90 => OrientationRaw == 5 || OrientationRaw == 6 || OrientationRaw == 7 || OrientationRaw == 8;

        /// <summary>
        /// Example: a 6000 × 4000 image with OrientationRaw 6 reports DisplayWidth 4000 and
        /// DisplayHeight 6000, so DimensionsString reads "4000 × 6000".
        /// </summary>
        public int DisplayWidth => IsRotated90 ? Height : Width;
        public int DisplayHeight => IsRotated90 ? Width : Height;

        /// <summary>传统元数据字段（使用 MetadataExtractor）</summary>
        public IReadOnlyList<Directory> Directories => this._directories;

        /// <summary>
        /// Decided by extension alone and ignoring case, so "A.GIF" counts while a GIF file with
        /// another extension does not.
        /// </summary>
        public bool IsGif => string.Equals(Path.GetExtension(FilePath), ".gif", StringComparison.OrdinalIgnoreCase);
        public bool IsFull { get; set; } = false;

        /// <summary>
        /// Compared against ExtensionFormat, which carries no dot, and the set ignores case.
        /// Membership makes the expand step keep the extension as DetectedFormat when no header
        /// signature matched.
        /// </summary>
        private static readonly HashSet<string> RawExtensionSet = new(StringComparer.OrdinalIgnoreCase)
        {
            "RAF","CR2","CR3","ARW","NEF","DNG","RW2","ORF","SRW","PEF","MRW","3FR","RWL","IIQ","KDC"
        };

        /// <summary>
        /// Computed from FileSize on every read; GetFileSizeString holds the unit thresholds.
        /// </summary>
        public string FileSizeString => GetFileSizeString();
        public string DimensionsString => GetDimensionsString();
        /// <summary>
        /// DateTime.MinValue is also default(DateTime), which is what a failed StringToDateTime
        /// returns. It shows as an empty string instead of year 0001.
        /// </summary>
        public string ModificationDateString => ModificationDate == DateTime.MinValue ? "" : ModificationDate.ToString("yyyy-MM-dd HH:mm:ss");

        /// <summary>
        /// Empty while TakenDate is null. The TakenDate setter raises only its own name, so this
        /// text is refreshed through RaiseBatchChanged.
        /// </summary>
        public string TakenDateString => TakenDate == null ? "" : TakenDate.Value.ToString("yyyy-MM-dd HH:mm:ss");

        public DateTime? TakenDate
        {
            get => _takenDate;
            private set => SetField(ref _takenDate, value);
        }

        private DateTime? _takenDate;

        private string _cameraMaker = "";

        /// <summary>
        /// The camera fields below start as empty strings, meaning not found. InitMetadata stores
        /// the library's description text, and ParseMetadata later replaces them with its own
        /// formatting when the matching typed tag is present and, for make, model and lens, not
        /// blank.
        /// </summary>
        public string CameraMaker
        {
            get => _cameraMaker;
            private set => SetField(ref _cameraMaker, value);
        }

        private string _cameraModel = "";

        public string CameraModel
        {
            get => _cameraModel;
            private set => SetField(ref _cameraModel, value);
        }

        private string _lensModel = "";

        public string LensModel
        {
            get => _lensModel;
            private set => SetField(ref _lensModel, value);
        }

        private string _aperture = "";

        public string Aperture
        {
            get => _aperture;
            private set => SetField(ref _aperture, value);
        }

        private string _maxAperture = "";

        public string MaxAperture
        {
            get => _maxAperture;
            private set => SetField(ref _maxAperture, value);
        }

        private string _exposureTime = "";

        public string ExposureTime
        {
            get => _exposureTime;
            private set => SetField(ref _exposureTime, value);
        }

        private string _exposureCompensation = "";

        public string ExposureCompensation
        {
            get => _exposureCompensation;
            private set => SetField(ref _exposureCompensation, value);
        }

        private string _exposureProgram = "";

        public string ExposureProgram
        {
            get => _exposureProgram;
            private set => SetField(ref _exposureProgram, value);
        }

        private string _iso = "";

        public string Iso
        {
            get => _iso;
            private set => SetField(ref _iso, value);
        }

        private string _focalLength = "";

        public string FocalLength
        {
            get => _focalLength;
            private set => SetField(ref _focalLength, value);
        }

        private string _flash = "";

        public string Flash
        {
            get => _flash;
            private set => SetField(ref _flash, value);
        }

        private string _whiteBalance = "";

        public string WhiteBalance
        {
            get => _whiteBalance;
            private set => SetField(ref _whiteBalance, value);
        }

        private string _meteringMode = "";

        public string MeteringMode
        {
            get => _meteringMode;
            private set => SetField(ref _meteringMode, value);
        }

        public ImageItem(string filePath)
        {
            // With useMetadataHandler fixed at 2, the switch always takes InitMetadata; any
            // exception from it is caught and InitDefault runs instead.
            const int useMetadataHandler = 2;
            FilePath = filePath;
            try
            {
                switch (useMetadataHandler)
                {
                    case 1:
                        InitWpfImgInfo(filePath);
                        break;
                    case 2:
                        InitMetadata(filePath);
                        break;
                    default:
                        InitDefault(filePath);
                        break;
                }
            }
            catch (Exception)
            {
                // Fields that InitMetadata set before failing remain. InitDefault then re-derives
                // the name, extension, size, date and format from the file system and the header.
                InitDefault(filePath);
            }
        }

        private void InitWpfImgInfo(string filePath)
        {
            // Fills only ExifInfo; no size, format or camera fields are set on this path.
            ExifInfo = ImageExifService.ExtractExifInfo(filePath);
        }

        private void InitDefault(string filePath)
        {
            FilePath = filePath;

            // FileInfo gives the name, extension, length and last write time straight from the
            // file system, so this path still fills them when no metadata can be parsed.
            var fileInfo = new FileInfo(FilePath);
            FileName = fileInfo.Name;
            ExtensionFormat = fileInfo.Extension.TrimStart('.').ToUpperInvariant();
            FileSize = fileInfo.Length;
            ModificationDate = fileInfo.LastWriteTime;

            // Clears any directories, so a later ParseMetadata without a fresh read takes its
            // empty-list branch and only tries the System.Drawing size fallback.
            this._directories = Array.Empty<Directory>();

            // 读取文件头 + WIC 尺寸兜底
            TryReadHeader();
            // The header is read once here and reused later by DetectFormatFromHeader. WIC
            // only fills a width or height that is still 0.
            TryFallbackSizeByWic();

            // DetectedFormat starts equal to the extension text; the expand step may later replace
            // it from the header, a RAW check or the directories.
            DetectedFormat = ExtensionFormat;
            if (IsSvgByExtension())
            {
                TryLoadSvgSize();
            }
        }

        private void InitMetadata(string filePath)
        {
            // 使用：添加MetadataExtractor元数据数据
            var directories = ImageMetadataReader.ReadMetadata(filePath);//所有的元数据目录集合

            // Every tag of every directory is matched by its display name, so a tag present in
            // several directories is seen several times. Most string fields keep the last value
            // met, while Width and Height keep the largest.
            foreach (var directory in directories)
            {
                foreach (var tag in directory.Tags)
                {
                    //相对路径
                    if (tag.Name == "File Name")
                    {
                        FileName = tag.Description ?? "";
                    }
                    //文件大小
                    if (tag.Name == "File Size")
                    {
                        // StringToLong keeps only the digits, so a description "2048576 bytes"
                        // gives 2048576, and text with no digits gives 0.
                        FileSize = StringToLong(tag.Description, 0);
                    }
                    //文件修改日期
                    if (tag.Name == "File Modified Date")
                    {
                        // An unparseable date leaves default(DateTime), which
                        // ModificationDateString shows as empty.
                        ModificationDate = StringToDateTime(tag.Description);
                    }
                    //检查到文件类型名
                    if (tag.Name == "Detected File Type Name")
                    {
                        DetectedFormat = tag.Description ?? "";
                    }

                    // Several tag names can report a width. Comparing with the current Width means
                    // a later, smaller value cannot replace a larger one: tags giving 4000 and
                    // then 160 leave Width at 4000.
                    if (MetadataExtractorTagNames.WidthTagNames.Contains(tag.Name))
                    {
                        int tempWidth = StringToInt(tag.Description, 0); // 将读取到的宽度值解析为整数，解析失败则默认为 0 解析成功则取更大的宽度值，确保覆盖原始值。
                        if (tempWidth > Width)
                        {
                            Width = tempWidth;
                        }
                    }

                    if (MetadataExtractorTagNames.HeightTagNames.Contains(tag.Name))
                    {
                        int tempHeight = StringToInt(tag.Description, 0);
                        if (tempHeight > Height)
                        {
                            Height = tempHeight;
                        }
                    }

                    if (MetadataExtractorTagNames.BitDepthTagNames.Contains(tag.Name))
                    {
                        BitDepth = tag.Description ?? "";
                    }

                    // Only digits are kept, so "72 dots per inch" gives 72; a value with a decimal
                    // point loses it, so "72.5" becomes 725.
                    if (MetadataExtractorTagNames.DpiXTagNames.Contains(tag.Name))
                    {
                        DpiX = StringToInt(tag.Description, 0);
                    }
                    if (MetadataExtractorTagNames.DpiYTagNames.Contains(tag.Name))
                    {
                        DpiY = StringToInt(tag.Description, 0);
                    }
                    if (MetadataExtractorTagNames.DateTimeTagNames.Contains(tag.Name))
                    {
                        // When no pattern matches, StringToDateTime returns default(DateTime); that
                        // is not stored, so TakenDate stays null and the IFD0 date can still fill it.
                        var takenDate = StringToDateTime(tag.Description);
                        if (takenDate != default) TakenDate = takenDate;
                    }
                    // These string fields take the raw description text, a later matching tag
                    // overwrites an earlier one, and a null description becomes an empty string.
                    if (MetadataExtractorTagNames.CameraMakeTagNames.Contains(tag.Name))
                    {
                        CameraMaker = tag.Description ?? "";
                    }
                    if (MetadataExtractorTagNames.CameraModelTagNames.Contains(tag.Name))
                    {
                        CameraModel = tag.Description ?? "";
                    }
                    if (MetadataExtractorTagNames.LensModelTagNames.Contains(tag.Name))
                    {
                        LensModel = tag.Description ?? "";
                    }
                    if (MetadataExtractorTagNames.ApertureTagNames.Contains(tag.Name))
                    {
                        Aperture = tag.Description ?? "";
                    }
                    if (MetadataExtractorTagNames.MaxApertureTagNames.Contains(tag.Name))
                    {
                        MaxAperture = tag.Description ?? "";
                    }
                    if (MetadataExtractorTagNames.ExposureTimeTagNames.Contains(tag.Name))
                    {
                        ExposureTime = tag.Description ?? "";
                    }
                    if (MetadataExtractorTagNames.ExposureBiasTagNames.Contains(tag.Name))
                    {
                        ExposureCompensation = tag.Description ?? "";
                    }
                    if (MetadataExtractorTagNames.IsoTagNames.Contains(tag.Name))
                    {
                        Iso = tag.Description ?? "";
                    }
                    if (MetadataExtractorTagNames.FocalLengthTagNames.Contains(tag.Name))
                    {
                        FocalLength = tag.Description ?? "";
                    }
                    if (MetadataExtractorTagNames.MeteringModeTagNames.Contains(tag.Name))
                    {
                        MeteringMode = tag.Description ?? "";
                    }
                    if (MetadataExtractorTagNames.FlashTagNames.Contains(tag.Name))
                    {
                        Flash = tag.Description ?? "";
                    }
                    if (MetadataExtractorTagNames.WhiteBalanceTagNames.Contains(tag.Name))
                    {
                        WhiteBalance = tag.Description ?? "";
                    }
                    if (MetadataExtractorTagNames.ExposureProgramTagNames.Contains(tag.Name))
                    {
                        ExposureProgram = tag.Description ?? "";
                    }
                }
            }

            //文件名不为空，说明已经获取到有效的文件目录元数据
            if (!string.IsNullOrEmpty(FileName))
            {
                // Without a File Name tag ExtensionFormat stays empty, so Format shows only the
                // bracketed detected part and IsRawByExtension returns false.
                var fileInfo = new FileInfo(FilePath);
                ExtensionFormat = fileInfo.Extension.TrimStart('.').ToUpperInvariant();
            }
        }

        public Task EnsureExpandLoadedAsync(CancellationToken ct)
        {
            // Fast path on the caller's thread: an item that is already claimed returns a
            // completed task without scheduling any work.
            lock (_expandLock)
            {
                if (_expandLoaded)
                {
                    return Task.CompletedTask;
                }
            }

            // The token is also passed to Task.Run, so if it is cancelled before the delegate
            // starts, the returned task is cancelled and _expandLoaded stays false.
            return Task.Run(() =>
            {
                // A cancellation seen before the item is claimed returns without touching the
                // flag, so nothing needs resetting.
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                // 双重检查，避免极少数竞态下重复触发
                lock (_expandLock)
                {
                    if (_expandLoaded)
                    {
                        return;
                    }

                    // The flag is set before any loading happens, so IsExpandLoaded turns true as
                    // soon as a run starts. A run cancelled after this point clears it again
                    // (Cancelled), so a later call loads the item.
                    _expandLoaded = true;
                }

                // Checks the token and, when it is cancelled, releases the claim so the whole load
                // can run again later; partial results already written stay on the item.
                bool Cancelled()
                {
                    if (!ct.IsCancellationRequested) return false;
                    lock (_expandLock)
                    {
                        _expandLoaded = false;
                    }
                    return true;
                }

                if (Cancelled())
                {
                    return;
                }

                // 1) 优先做轻量解析（Shell / SVG），避免首屏被元数据拖慢
                // 使用微软的Windows API代码包读取图片的DPI和位深信息，并更新ImageItem类的相关属性
                TryLoadWindowsDpiAndBitDepth();

                if (Cancelled())
                {
                    return;
                }

                // SVG files skip the metadata read: the format is fixed to SVG, the size comes
                // from rendering, and ParseMetadata sees the directory list, which is empty on
                // this path, so it only tries its System.Drawing size fallback. This branch has no
                // later cancellation check, so once entered it finishes and the item stays loaded.
                if (IsSvgByExtension())
                {
                    DetectedFormat = "SVG";
                    TryLoadSvgSize();
                    ParseMetadata();
                    RaiseBatchChanged();
                    return;
                }

                // 2) 再做传统元数据解析（扩展名：HEIF / JPG / PNG / WEBP / BMP）
                try
                {
                    // A null result is replaced by an empty list so that later code can count and
                    // filter without null checks; an exception from the read goes to the catch
                    // below.
                    this._directories = ImageMetadataReader.ReadMetadata(FilePath) ?? Array.Empty<Directory>();

                    // 2) 魔数识别（更可靠，但 RAW 这一块可能仍需要扩展名兜底）
                    // InitMetadata does not read the header, so it is read here when still unread.
                    if (_fileHeaderReadCount <= 0) TryReadHeader();
                    // Returns a format name from the leading bytes, or null when no known
                    // signature and no usable ftyp box is found.
                    var magicFormat = DetectFormatFromHeader();

                    // 3) RAW 识别（扩展名白名单优先）
                    var rawByExt = IsRawByExtension();

                    // 4) 元数据 Directories 推断（用于补齐一些场景）
                    // 最终优先级：魔数 → RAW → Directories → 扩展名
                    string? directoryFormat = DetectFormatFromDirectories(_directories ?? Array.Empty<Directory>());
                    // Blank text from the directory guess is turned into null so the chain below
                    // treats it as no answer.
                    if (string.IsNullOrWhiteSpace(directoryFormat))
                        directoryFormat = null;

                    // Example: a file named x.CR2 whose bytes match no signature reports CR2 even
                    // when a JPEG directory was found, while a file named x.jpg holding PNG bytes
                    // reports PNG.
                    if (!string.IsNullOrWhiteSpace(magicFormat))
                    {
                        DetectedFormat = magicFormat;
                    }
                    else if (rawByExt)
                    {
                        DetectedFormat = ExtensionFormat;
                    }
                    else if (!string.IsNullOrWhiteSpace(directoryFormat))
                    {
                        DetectedFormat = directoryFormat;
                    }
                    else
                    {
                        DetectedFormat = ExtensionFormat;
                    }
                }
                catch (Exception ex)
                {
                    // On failure the item still counts as loaded: the extension becomes the format
                    // and the directories are emptied, so ParseMetadata falls back to
                    // System.Drawing for the size.
                    LogHelper.AddLog($"读取图片元数据失败 {FilePath}: {ex.Message}");
                    DetectedFormat = ExtensionFormat;
                    this._directories = Array.Empty<Directory>();
                }

                // Checked again because the metadata read can be slow. Cancelling here discards
                // nothing already set but lets a later call redo the whole pass.
                if (Cancelled())
                {
                    return;
                }

                // ParseMetadata writes through the setters, each of which posts its own
                // notification; RaiseBatchChanged then covers texts such as Format,
                // TakenDateString and Directories that no setter announces.
                ParseMetadata();
                RaiseBatchChanged();
            }, ct);
        }

        /// <summary>
        /// Read under the same lock the expand run uses, so callers see the claim as soon as a run
        /// has set it.
        /// </summary>
        public bool IsExpandLoaded
        {
            get
            {
                lock (_expandLock)
                {
                    return _expandLoaded;
                }
            }
        }

        private void ParseMetadata()
        {
            // 辅助函数：根据非空输入更新最大宽高（避免被 0 覆盖）
            void TrySetSize(int? w, int? h)
            {
                // Only a positive value larger than the current one is taken, e.g. Width 4000 with
                // a reported 160 stays 4000; null means this side is not being set.
                if (w.HasValue && w.Value > 0 && w.Value > Width) Width = w.Value;
                if (h.HasValue && h.Value > 0 && h.Value > Height) Height = h.Value;
            }

            try
            {
                // 关键兜底：有些格式（尤其是 HEIF/HEIC）MetadataExtractor 可能不产出需要的 directory，
                //          导致 Width/Height 一直是 0，表格于是显示为空字符串。
                //          这里做一次系统级尺寸兜底（可能为 0，也没关系）。
                if (_directories == null || _directories.Count == 0)
                {
                    // With no directories the rest is skipped, so orientation, dates and camera
                    // fields keep whatever InitMetadata set.
                    TryFallbackSizeBySystemDrawing();
                    return;
                }
                // JPG
                var jpegDir = _directories.OfType<JpegDirectory>().FirstOrDefault();
                // PNG
                var pngDir = _directories.OfType<PngDirectory>().FirstOrDefault();
                // BMP
                var bmpDir = _directories.OfType<BmpHeaderDirectory>().FirstOrDefault();
                // WEBP
                var webpDir = _directories.OfType<WebPDirectory>().FirstOrDefault();
                // HEIF
                var heifDir = _directories.OfType<HeicImagePropertiesDirectory>().FirstOrDefault();

                // EXIF
                var exifIfd0 = _directories.OfType<ExifIfd0Directory>().FirstOrDefault();
                // Only the first directory of each type is used; later directories of the same
                // type are ignored.
                var exifSubIfd = _directories.OfType<ExifSubIfdDirectory>().FirstOrDefault();
                var exifImg = _directories.OfType<ExifImageDirectory>().FirstOrDefault();
                var sonyMaker = _directories.OfType<SonyType1MakernoteDirectory>().FirstOrDefault();
                var canonMaker = _directories.OfType<CanonMakernoteDirectory>().FirstOrDefault();
                var nikonMaker = _directories.OfType<NikonType2MakernoteDirectory>().FirstOrDefault();
                var olympusMaker = _directories.OfType<OlympusMakernoteDirectory>().FirstOrDefault();

                // ---------------- JPEG ----------------
                if (jpegDir != null)
                {
                    if (jpegDir.TryGetInt32(JpegDirectory.TagImageWidth, out var w)) TrySetSize(w, null);
                    if (jpegDir.TryGetInt32(JpegDirectory.TagImageHeight, out var h)) TrySetSize(null, h);
                }

                // ---------------- PNG ----------------
                if (pngDir != null)
                {
                    if (pngDir.TryGetInt32(PngDirectory.TagImageWidth, out var w)) TrySetSize(w, null);
                    if (pngDir.TryGetInt32(PngDirectory.TagImageHeight, out var h)) TrySetSize(null, h);
                }

                // ---------------- BMP ----------------
                if (bmpDir != null)
                {
                    if (bmpDir.TryGetInt32(BmpHeaderDirectory.TagImageWidth, out var w)) TrySetSize(w, null);
                    if (bmpDir.TryGetInt32(BmpHeaderDirectory.TagImageHeight, out var h)) TrySetSize(null, h);
                }

                // ---------------- WEBP ----------------
                if (webpDir != null)
                {
                    // WebP sizes are applied only when both width and height are present, unlike
                    // the other formats, where each side is read on its own.
                    if (webpDir.TryGetInt32(WebPDirectory.TagImageWidth, out var w) && webpDir.TryGetInt32(WebPDirectory.TagImageHeight, out var h))
                    {
                        TrySetSize(w, h);
                    }
                }

                // ---------------- HEIF ----------------
                if (heifDir != null)
                {
                    if (heifDir.TryGetInt32(HeicImagePropertiesDirectory.TagImageWidth, out var w)) TrySetSize(w, null);
                    if (heifDir.TryGetInt32(HeicImagePropertiesDirectory.TagImageHeight, out var h)) TrySetSize(null, h);
                }

                // ---------------- EXIF SubIFD ----------------
                if (exifSubIfd != null)
                {
                    // The SubIFD is checked for both the EXIF pixel size tags and the plain image
                    // size tags, and TrySetSize keeps the largest value across all of them.
                    if (exifSubIfd.TryGetInt32(ExifDirectoryBase.TagExifImageWidth, out var w)) TrySetSize(w, null);
                    if (exifSubIfd.TryGetInt32(ExifDirectoryBase.TagExifImageHeight, out var h)) TrySetSize(null, h);

                    if (exifSubIfd.TryGetInt32(ExifDirectoryBase.TagImageWidth, out w)) TrySetSize(w, null);
                    if (exifSubIfd.TryGetInt32(ExifDirectoryBase.TagImageHeight, out h)) TrySetSize(null, h);
                }

                // ---------------- EXIF Image ----------------
                if (exifImg != null)
                {
                    if (exifImg.TryGetInt32(ExifDirectoryBase.TagImageWidth, out var w)) TrySetSize(w, null);
                    if (exifImg.TryGetInt32(ExifDirectoryBase.TagImageHeight, out var h)) TrySetSize(null, h);
                }

                // ---------------- 最后补全：当前还是 0 时再试一次系统兜底 ----------------
                if (DisplayWidth == 0 || DisplayHeight == 0)
                {
                    // A display side is zero exactly when a raw side is zero, so this asks whether
                    // Width or Height is still 0. The fallback then fills only the zero side.
                    TryFallbackSizeBySystemDrawing();
                }

                // ---------------- Orientation（Exif 274） ----------------
                if (exifIfd0 != null && exifIfd0.TryGetInt32(ExifDirectoryBase.TagOrientation, out var ori))
                {
                    OrientationRaw = ori;
                }
                else
                {
                    // With IFD0 or its orientation tag missing, OrientationRaw is set back to 1,
                    // so it never keeps a value this pass did not read.
                    OrientationRaw = 1;
                }

                // ---------------- Taken Date ----------------
                if (exifSubIfd != null)
                {
                    // The original time is preferred over the digitized time, and either one
                    // replaces a TakenDate that InitMetadata already set.
                    if (exifSubIfd.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out var taken))
                    {
                        TakenDate = taken;
                    }
                    else if (exifSubIfd.TryGetDateTime(ExifDirectoryBase.TagDateTimeDigitized, out var digitized))
                    {
                        TakenDate = digitized;
                    }
                }

                // The IFD0 date is used only while TakenDate is null. A value left by InitMetadata
                // counts as set.
                if (TakenDate == null && exifIfd0 != null)
                {
                    if (exifIfd0.TryGetDateTime(ExifDirectoryBase.TagDateTime, out var fbDt))
                    {
                        TakenDate = fbDt;
                    }
                }

                // ---------------- Camera Make / Model ----------------
                // 1) 优先尝试从 IFD0 中读取（大多数厂商如索尼、尼康、佳能的基础相机信息在这里）
                if (exifIfd0 != null)
                {
                    // IFD0 values replace the InitMetadata text only when not blank, and
                    // surrounding spaces are trimmed off.
                    var makeFromIfd0 = exifIfd0.GetDescription(ExifDirectoryBase.TagMake);
                    if (!string.IsNullOrWhiteSpace(makeFromIfd0)) CameraMaker = makeFromIfd0.Trim();

                    var modelFromIfd0 = exifIfd0.GetDescription(ExifDirectoryBase.TagModel);
                    if (!string.IsNullOrWhiteSpace(modelFromIfd0)) CameraModel = modelFromIfd0.Trim();
                }

                // 2) 降级机制：如果 IFD0 为空，尝试从 ExifImageDirectory 中读取
                if (string.IsNullOrEmpty(CameraMaker) && exifImg != null)
                {
                    var makeFromExifImg = exifImg.GetDescription(ExifDirectoryBase.TagMake);
                    if (!string.IsNullOrWhiteSpace(makeFromExifImg)) CameraMaker = makeFromExifImg.Trim();
                }
                if (string.IsNullOrEmpty(CameraModel) && exifImg != null)
                {
                    var modelFromExifImg = exifImg.GetDescription(ExifDirectoryBase.TagModel);
                    if (!string.IsNullOrWhiteSpace(modelFromExifImg)) CameraModel = modelFromExifImg.Trim();
                }

                // ---------------- Lens Model ----------------
                // 1) 优先尝试从 ExifSubIfdDirectory 中读取标准的 LensModel (0xA434)
                if (exifSubIfd != null)
                {
                    var lensModel = exifSubIfd.GetDescription(ExifDirectoryBase.TagLensModel);
                    if (!string.IsNullOrWhiteSpace(lensModel)) LensModel = lensModel.Trim();
                }

                // 2) 降级机制：尝试从 ExifImageDirectory 中读取
                if (string.IsNullOrEmpty(LensModel) && exifImg != null)
                {
                    var lensFromExifImg = exifImg.GetDescription(ExifDirectoryBase.TagLensModel);
                    if (!string.IsNullOrWhiteSpace(lensFromExifImg)) LensModel = lensFromExifImg.Trim();
                }

                // 3) 极端降级机制：尝试从 Sony 厂商专有 MakerNote 中读取 LensSpec
                if (string.IsNullOrEmpty(LensModel) && sonyMaker != null)
                {
                    var lensSpecStr = sonyMaker.GetDescription(SonyType1MakernoteDirectory.TagLensSpec);
                    if (!string.IsNullOrWhiteSpace(lensSpecStr))
                    {
                        var trimmed = lensSpecStr.Trim();
                        // The maker-note lens spec text is accepted only if it contains a letter
                        // or "mm". An all-digit description such as "0 0 0 0" is left out, and the
                        // next maker note is tried.
                        if (trimmed.Any(char.IsLetter) || trimmed.Contains("mm", StringComparison.OrdinalIgnoreCase))
                        {
                            LensModel = trimmed;
                        }
                    }
                }

                // 4) 针对厂商 MakerNote 的扩展补齐
                if (string.IsNullOrEmpty(LensModel) && canonMaker != null)
                {
                    var lensFromCanon = canonMaker.GetDescription(CanonMakernoteDirectory.TagLensModel);
                    if (!string.IsNullOrWhiteSpace(lensFromCanon)) LensModel = lensFromCanon.Trim();
                }
                if (string.IsNullOrEmpty(LensModel) && nikonMaker != null)
                {
                    var lensFromNikon = nikonMaker.GetDescription(NikonType2MakernoteDirectory.TagLens);
                    if (!string.IsNullOrWhiteSpace(lensFromNikon)) LensModel = lensFromNikon.Trim();
                }
                if (string.IsNullOrEmpty(LensModel) && olympusMaker != null)
                {
                    // This maker note is queried with the standard EXIF lens model tag id rather
                    // than a maker-specific one.
                    var lensFromOlympus = olympusMaker.GetDescription(ExifDirectoryBase.TagLensModel);
                    if (!string.IsNullOrWhiteSpace(lensFromOlympus)) LensModel = lensFromOlympus.Trim();
                }

                // ---------------- Aperture ----------------
                if (exifSubIfd != null && exifSubIfd.TryGetRational(ExifDirectoryBase.TagFNumber, out var ap))
                {
                    // Shown with one decimal place, so a rational 28/10 gives "F2.8" and 63/10
                    // gives "F6.3".
                    double apValue = ap.ToDouble();
                    Aperture = "F" + apValue.ToString("F1");
                }

                // ---------------- Max Aperture ----------------
                if (exifSubIfd != null && exifSubIfd.TryGetRational(ExifDirectoryBase.TagMaxAperture, out var maxAp))
                {
                    // The tag holds an APEX value; the F-number is 2^(APEX/2), so APEX 3 gives F2.8.
                    double maxApValue = Math.Pow(2, maxAp.ToDouble() / 2);
                    MaxAperture = "F" + maxApValue.ToString("F1");
                }

                // ---------------- Exposure Time ----------------
                if (exifSubIfd != null && exifSubIfd.TryGetRational(ExifDirectoryBase.TagExposureTime, out var exp))
                {
                    // A zero or negative time gives an empty string from FormatExposureTime, which
                    // still overwrites the InitMetadata text.
                    ExposureTime = FormatExposureTime(exp);
                }

                // ---------------- Exposure Compensation ----------------
                if (exifSubIfd != null && exifSubIfd.TryGetRational(ExifDirectoryBase.TagExposureBias, out var ec))
                {
                    // Values within 0.01 of zero print as "0 EV". Otherwise up to two decimals are
                    // shown with an explicit plus sign, so 1/3 gives "+0.33 EV" and -2/3 gives
                    // "-0.67 EV".
                    double ecValue = ec.ToDouble();
                    if (Math.Abs(ecValue) < 0.01)
                    {
                        ExposureCompensation = "0 EV";
                    }
                    else
                    {
                        string signPrefix = ecValue > 0 ? "+" : "";
                        ExposureCompensation = $"{signPrefix}{ecValue:0.##} EV";
                    }
                }

                // ---------------- Exposure Program ----------------
                if (exifSubIfd != null && exifSubIfd.TryGetInt32(ExifDirectoryBase.TagExposureProgram, out var expProgram))
                {
                    // Unlisted numbers keep their value in the text, e.g. 9 gives "Exposure
                    // program: 9".
                    ExposureProgram = expProgram switch
                    {
                        0 => "Not defined",
                        1 => "Manual control",
                        2 => "Program AE",
                        3 => "Aperture priority",
                        4 => "Shutter priority",
                        5 => "Creative program",
                        6 => "Action program",
                        7 => "Portrait mode",
                        8 => "Landscape mode",
                        _ => $"Exposure program: {expProgram}"
                    };
                }

                // ---------------- ISO ----------------
                if (exifSubIfd != null && exifSubIfd.TryGetInt32(ExifDirectoryBase.TagIsoEquivalent, out var iso))
                {
                    // Example: 400 gives "ISO-400".
                    Iso = "ISO-" + iso.ToString();
                }

                // ---------------- Focal Length ----------------
                if (exifSubIfd != null && exifSubIfd.TryGetRational(ExifDirectoryBase.TagFocalLength, out var focal))
                {
                    double focalValue = focal.ToDouble();
                    // Example: a rational 50/1 gives "50.0 mm".
                    FocalLength = $"{focalValue:F1} mm";
                }

                // ---------------- Flash ----------------
                if (exifSubIfd != null && exifSubIfd.TryGetInt32(ExifDirectoryBase.TagFlash, out var flash))
                {
                    // The flash value is kept as a two-digit hex code rather than decoded into
                    // words, e.g. 16 gives "0x10".
                    Flash = $"0x{flash:X2}";
                }

                // ---------------- White Balance ----------------
                if (exifSubIfd != null && exifSubIfd.TryGetInt32(ExifDirectoryBase.TagWhiteBalanceMode, out var wb))
                {
                    // Only 0 and 1 have names; any other number is shown with its value.
                    WhiteBalance = wb switch
                    {
                        0 => "Auto white balance",
                        1 => "Manual white balance",
                        _ => $"White balance: {wb}"
                    };
                }

                // ---------------- Metering Mode ----------------
                if (exifSubIfd != null && exifSubIfd.TryGetInt32(ExifDirectoryBase.TagMeteringMode, out var meter))
                {
                    MeteringMode = meter switch
                    {
                        0 => "Unknown",
                        1 => "Average",
                        2 => "Center-weighted average",
                        3 => "Spot",
                        4 => "Multi-spot",
                        5 => "Multi-segment",
                        6 => "Partial",
                        255 => "Other",
                        _ => $"Metering mode: {meter}"
                    };
                }
            }
            catch (Exception ex)
            {
                // An exception anywhere above stops the remaining steps, so the fields after the
                // failing one keep their earlier values.
                LogHelper.AddLog($"处理图片 EXIF 信息失败 {FilePath}: {ex.Message}");
            }
        }

        // ---------------- Windows Property（Shell）补全 DPI / 位深度 ----------------
        private void TryLoadWindowsDpiAndBitDepth()
        {
            // Each property is applied on its own, so a missing horizontal resolution does not
            // stop the vertical one or the bit depth from being set.
            try
            {
                // The Shell object is disposed when the try block is left, including when an
                // exception is thrown.
                using var shellFile = ShellFile.FromFilePath(FilePath);

                // ShellProperties 中属性类型是 double?、uint?，需要安全解包
                double? xDouble = shellFile.Properties.System.Image.HorizontalResolution.Value;
                // Only positive values are used, so a DPI that InitMetadata found is kept when the
                // Shell reports nothing; 71.5 rounds to 72 and 72.5 to 73.
                if (xDouble.HasValue && xDouble.Value > 0)
                {
                    // 四舍五入后写入 int?，避免隐式截断
                    DpiX = (int)Math.Round(xDouble.Value, MidpointRounding.AwayFromZero);
                }

                double? yDouble = shellFile.Properties.System.Image.VerticalResolution.Value;
                if (yDouble.HasValue && yDouble.Value > 0)
                {
                    DpiY = (int)Math.Round(yDouble.Value, MidpointRounding.AwayFromZero);
                }

                // 位深是 uint?（可能为 null），转字符串再赋给 BitDepth（string?）
                uint? bitDepth = shellFile.Properties.System.Image.BitDepth.Value;
                // A bit depth of 0 or null leaves the earlier text in place.
                if (bitDepth.HasValue && bitDepth.Value > 0)
                {
                    BitDepth = $"{bitDepth.Value}";
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so expansion continues with the SVG or
                // metadata step.
                LogHelper.AddLog($"Windows Shell 读取 DPI/位深度失败 {FilePath}: {ex.Message}");
            }
        }

        // ---------------- SVG 尺寸兜底（Svg.Skia） ----------------
        public bool IsSvgByExtension() =>
            string.Equals(Path.GetExtension(this.FilePath), ".svg", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// 从svg源文件读取图片的宽度和高度。
        /// 调用 Svg.Skia 渲染引擎加载文件，通过 CullRect（裁剪边界）得到尺寸。
        /// </summary>
        private void TryLoadSvgSize()
        {
            try
            {
                // Width and Height are replaced directly rather than compared with earlier values,
                // and only when both bounds are positive; 100.5 by 50.4 becomes 101 × 50.
                using var skSvg = new SKSvg();
                var picture = skSvg.Load(FilePath);
                if (picture != null)
                {
                    var bounds = picture.CullRect;
                    if (bounds.Width > 0 && bounds.Height > 0)
                    {
                        Width = (int)Math.Round(bounds.Width, MidpointRounding.AwayFromZero);
                        Height = (int)Math.Round(bounds.Height, MidpointRounding.AwayFromZero);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.AddLog($"SVG 尺寸读取失败 {FilePath}: {ex.Message}");
            }
        }

        // ---------------- 二进制读取文件头（读取一次复用） ----------------
        private void TryReadHeader()
        {
            try
            {
                // FileShare.Read lets other readers open the file at the same time, but the open
                // fails if another handle already has it open for writing.
                using var fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                // A single Read call; the count it returns, at most 8192, is what the header
                // checks rely on, so a shorter file simply gives fewer valid bytes.
                _fileHeaderReadCount = fs.Read(_fileHeader, 0, _fileHeader.Length);
            }
            catch (Exception ex)
            {
                // Zero marks the header as unread, so DetectFormatFromHeader returns null and the
                // expand step may try the read again.
                _fileHeaderReadCount = 0;
                LogHelper.AddLog($"读取文件头失败 {FilePath}: {ex.Message}");
            }
        }

        // ---------------- 系统级尺寸兜底（System.Drawing） ----------------
        /// <summary>
        /// 从文件中读取图片的宽度和高度。只从PNG, JPG, GIF, BMP, TIFF等位图格式中读取图片尺寸，底层依赖 GDI+（gdiplus.dll）。
        /// 这段代码仅作为兜底方案，当元数据没能给出尺寸时，直接利用 System.Drawing.Image.FromFile 解码图像本身，读取其自身的固有宽高。
        /// </summary>
        private void TryFallbackSizeBySystemDrawing()
        {
            try
            {
                // Decodes the image through System.Drawing, and the image is disposed when the
                // block is left.
                using var img = System.Drawing.Image.FromFile(FilePath);
                if (img.Width > 0 && img.Height > 0)
                {
                    // Only sides that are still 0 are filled, so sizes already found in metadata
                    // are never replaced by this decode.
                    if (Width <= 0) Width = img.Width;
                    if (Height <= 0) Height = img.Height;
                }
            }
            catch
            {
                // 忽略：在无头环境/非 Windows 环境下可能无法使用 GDI+ 解码
            }
        }

        // ---------------- 系统级尺寸兜底（WIC BitmapDecoder） ----------------
        private void TryFallbackSizeByWic()
        {
            try
            {
                // Opens with FileShare.ReadWrite, so this can read a file that another process has
                // open for writing.
                using var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // DelayCreation with no caching lets the frame sizes be read while the stream is
                // still open inside this block.
                var decoder = BitmapDecoder.Create(
                    stream,
                    BitmapCreateOptions.DelayCreation,
                    BitmapCacheOption.None
                );

                // A decoder with no frames throws here, and the exception is caught below, leaving
                // the sizes unchanged.
                var frame = decoder.Frames[0];
                if (Width <= 0) Width = frame.PixelWidth;
                if (Height <= 0) Height = frame.PixelHeight;
            }
            catch (Exception)
            {
                // 忽略：WIC 无法解码某些图片（例如 HEIF/HEIC），属于正常情况
            }
        }

        // ---------------- 元数据 Directories 推断 ----------------
        private static string DetectFormatFromDirectories(IReadOnlyList<Directory> directories)
        {
            // Empty or null input gives an empty string, which the caller turns into null.
            if (directories == null || directories.Count == 0)
            {
                return "";
            }
            // The first match in this order wins, so a list holding both a HEIF properties
            // directory and a JPEG directory reports HEIF.
            if (directories.OfType<HeicImagePropertiesDirectory>().Any()) return "HEIF";
            if (directories.OfType<JpegDirectory>().Any()) return "JPG";
            if (directories.OfType<PngDirectory>().Any()) return "PNG";
            if (directories.OfType<WebPDirectory>().Any()) return "WEBP";
            if (directories.OfType<BmpHeaderDirectory>().Any()) return "BMP";

            return "";
        }

        // ---------------- 工具 ----------------
        private static string FormatExposureTime(Rational r)
        {
            try
            {
                double exp = r.ToDouble();
                // Zero or negative times give an empty string.
                if (exp <= 0) return "";
                // One second or longer is shown directly with up to three decimals, e.g. 2.5 gives
                // "2.5 s".
                if (exp >= 1) return $"{exp:0.###} s";

                // Shorter times are shown as a reciprocal rounded to a whole number: 0.004 gives
                // "1/250 s" and 0.3 gives "1/3 s".
                double invValue = 1.0 / exp;
                return $"1/{invValue:0} s";
            }
            catch
            {
                return "";
            }
        }


        private string GetFileSizeString()
        {
            long size = FileSize;
            // Units step by 1024 and print with up to two decimals, so 1536 gives "1.5 KB" and
            // 5000000 gives "4.77 MB".
            if (size < 1024) return $"{size} B";
            if (size < 1024 * 1024) return $"{size / 1024.0:0.##} KB";
            if (size < 1024 * 1024 * 1024) return $"{size / 1024.0 / 1024.0:0.##} MB";
            return $"{size / 1024.0 / 1024.0 / 1024.0:0.##} GB";
        }

        private string GetDimensionsString()
        {
            int w = DisplayWidth;
            int h = DisplayHeight;
            // If either side is 0, as before any size is known, the result is an empty string
            // instead of "0 × 0".
            if (w <= 0 || h <= 0) return "";
            return $"{w} × {h}";
        }

        /// <summary>
        /// Only the name is checked, so a RAW file with an unlisted extension is not recognized
        /// here.
        /// </summary>
        private bool IsRawByExtension()
        {
            // ExtensionFormat 在构造时已是大写
            return RawExtensionSet.Contains(ExtensionFormat);
        }

        private string? DetectFormatFromHeader()
        {
            // Reads a big-endian 32-bit value, e.g. bytes 00 00 00 18 give 24; any read past the
            // valid bytes gives 0.
            uint ReadBeUInt32OrZero(int offset)
            {
                if (offset < 0 || offset + 4 > _fileHeaderReadCount)
                    return 0;

                return ((uint)_fileHeader[offset] << 24) |
                       ((uint)_fileHeader[offset + 1] << 16) |
                       ((uint)_fileHeader[offset + 2] << 8) |
                       (uint)_fileHeader[offset + 3];
            }

            // Turns four bytes into four characters one-to-one; an out-of-range read gives an
            // empty string.
            string ReadFourCC(int offset)
            {
                if (offset < 0 || offset + 4 > _fileHeaderReadCount)
                    return "";

                return new string(new[]
                {
                    (char)_fileHeader[offset],
                    (char)_fileHeader[offset + 1],
                    (char)_fileHeader[offset + 2],
                    (char)_fileHeader[offset + 3]
                });
            }

            // Header bytes come from TryReadHeader, called by InitDefault or by the expand step
            // before this. An empty or unreadable file leaves the count at 0, so the method returns
            // null and detection falls through to the RAW, directory and extension steps.
            if (_fileHeaderReadCount <= 0)
                return null;

            // 1) 先判断 JPEG/PNG/WEBP/BMP（这些不依赖 ftyp）
            if (_fileHeaderReadCount >= 3 &&
                _fileHeader[0] == 0xFF && _fileHeader[1] == 0xD8 && _fileHeader[2] == 0xFF)
                return "JPG";

            // Each signature check first makes sure enough bytes were read. The first match among
            // these fixed checks wins, before any ftyp search.
            if (_fileHeaderReadCount >= 8 &&
                _fileHeader[0] == 0x89 && _fileHeader[1] == 0x50 && _fileHeader[2] == 0x4E && _fileHeader[3] == 0x47 &&
                _fileHeader[4] == 0x0D && _fileHeader[5] == 0x0A && _fileHeader[6] == 0x1A && _fileHeader[7] == 0x0A)
                return "PNG";

            if (_fileHeaderReadCount >= 12 &&
                _fileHeader[0] == 0x52 && _fileHeader[1] == 0x49 && _fileHeader[2] == 0x46 && _fileHeader[3] == 0x46 &&
                _fileHeader[8] == 0x57 && _fileHeader[9] == 0x45 && _fileHeader[10] == 0x42 && _fileHeader[11] == 0x50)
                return "WEBP";

            // Needs only two bytes, the shortest of the fixed signatures.
            if (_fileHeaderReadCount >= 2 &&
                _fileHeader[0] == 0x42 && _fileHeader[1] == 0x4D)
                return "BMP";

            // 2) 再判断 ftyp box：用 "ftyp" 四字节定位（比固定偏移稳）
            for (int i = 0; i < System.Math.Min(_fileHeaderReadCount - 4, 4096); i++)
            {
                // The scan starts at offset 0 and stops before the read count minus 4 or 4096,
                // whichever is smaller, so i+3 stays inside the valid bytes.
                if (_fileHeader[i] == (byte)'f' && _fileHeader[i + 1] == (byte)'t' && _fileHeader[i + 2] == (byte)'y' && _fileHeader[i + 3] == (byte)'p')
                {
                    // box size 通常在 i-4
                    int boxStart = i - 4;
                    // The box size sits four bytes before the type, so a match at offsets 0 to 3
                    // has no room for it; the search stops and the method returns null.
                    if (boxStart < 0) break;

                    // Example: for a box starting at 0 with size 24, the major brand is at 8, the
                    // minor version at 12 is skipped, and compatible brands are read from 16 and
                    // 20.
                    uint boxSize = ReadBeUInt32OrZero(boxStart);

                    // major_brand at i+4..i+8，minor_version at i+8..i+12
                    int majorBrandPos = i + 4;
                    // A header too short to hold the major brand and version still reports HEIF
                    // once the type marker has been seen.
                    if (majorBrandPos + 8 > _fileHeaderReadCount)
                        return "HEIF";

                    // major brand
                    string majorBrand = ReadFourCC(majorBrandPos);

                    // compatible brands：从 i+12 开始，每 4 字节一个
                    int compatStart = majorBrandPos + 8;

                    // 计算本次 ftyp box 的结束位置，避免读取越界/读到下一 box 的内容
                    int boxEnd = boxSize > 0 ? boxStart + (int)boxSize : _fileHeaderReadCount;
                    // A size of 0 means reading to the end of the valid bytes, and any size
                    // reaching past them is clamped to the read count.
                    boxEnd = System.Math.Min(boxEnd, _fileHeaderReadCount);

                    // The set ignores case and starts with the major brand, so a brand counts
                    // whether it is the major brand or a compatible one.
                    var brands = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { majorBrand };

                    // 读 compatible brands（直到 box 结束）
                    for (int pos = compatStart; pos + 4 <= boxEnd; pos += 4)
                    {
                        string brand = ReadFourCC(pos);
                        if (!string.IsNullOrWhiteSpace(brand))
                            brands.Add(brand);
                    }

                    // AVIF
                    if (brands.Contains("avif") || brands.Contains("avis")) return "AVIF";

                    // HEIC / HEIF 家族（有些文件 major brand 可能是 heif，但 compatible 里会带 heic）
                    if (brands.Contains("heic") || brands.Contains("heix")) return "HEIC";
                    // HEIF（mif1/msf1 常见）
                    if (brands.Contains("mif1") || brands.Contains("msf1")) return "HEIF";

                    // Once an ftyp box with room for its size is found, the result is never null:
                    // brands not listed above still report HEIF.
                    return "HEIF";
                }
            }

            // Reached when no signature matched and no ftyp marker appeared in the scanned range.
            return null;
        }

        // ------------ 私有工具方法 ------------
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // Equals handles nulls and boxed values, so assigning an equal value neither changes
            // the field nor raises an event. The return value tells callers such as OrientationRaw
            // whether to notify dependent properties.
            if (Equals(field, value)) return false;
            field = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        private void RaisePropertyChanged(string? propertyName)
        {
            // Null or blank names are dropped, so nothing is raised without a property name.
            if (string.IsNullOrWhiteSpace(propertyName)) return;

            // 桌面端：通过捕获的 SynchronizationContext 异步投递，
            // 把 PropertyChanged 编组到 WPF UI 线程执行，避免跨线程 UI 访问异常；
            // 同时在单测等无 WPF 上下文的环境下（SynchronizationContext == null）直接 Raise。
            if (_syncContext != null)
            {
                // Post queues the event instead of running it, so handlers on the UI thread run
                // later and read the property's value at that time, not necessarily the value that
                // triggered the event.
                _syncContext.Post(_ =>
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }, null);
            }
            else
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void RaiseBatchChanged()
        {
            // Each name is raised again even if unchanged. This refreshes derived texts such as
            // Format, TakenDateString and Directories that no setter announces, and every call
            // goes through the same posting path.
            RaisePropertyChanged("DetectedFormat");
            RaisePropertyChanged("Format");
            RaisePropertyChanged("DpiX");
            RaisePropertyChanged("DpiY");
            RaisePropertyChanged("BitDepth");
            RaisePropertyChanged("Width");
            RaisePropertyChanged("Height");
            RaisePropertyChanged("DisplayWidth");
            RaisePropertyChanged("DisplayHeight");
            RaisePropertyChanged("DimensionsString");
            RaisePropertyChanged("OrientationRaw");
            RaisePropertyChanged("TakenDate");
            RaisePropertyChanged("TakenDateString");
            RaisePropertyChanged("CameraMaker");
            RaisePropertyChanged("CameraModel");
            RaisePropertyChanged("LensModel");
            RaisePropertyChanged("Aperture");
            RaisePropertyChanged("MaxAperture");
            RaisePropertyChanged("ExposureTime");
            RaisePropertyChanged("ExposureCompensation");
            RaisePropertyChanged("ExposureProgram");
            RaisePropertyChanged("Iso");
            RaisePropertyChanged("FocalLength");
            RaisePropertyChanged("Flash");
            RaisePropertyChanged("WhiteBalance");
            RaisePropertyChanged("MeteringMode");
            RaisePropertyChanged("Directories");
            RaisePropertyChanged("IsExpandLoaded");
        }

        #region 增强功能

        // 将任何类型的字符串转换为长整型
        // 去除所有非数字字符
        // 支持 "5 100 originals" → 5100
        // 支持 "1000€" → 1000
        // 支持 "$ 1 000 000." → 1000000
        // 支持 "false" → 0（默认值）
        private static long StringToLong(string? inputString, long defaultValue = 0)
        {
            // Null input returns the default. Digits anywhere in the text are joined, so "1,234.5"
            // gives 12345, and a number longer than a long can hold fails to parse and returns the
            // default.
            if (inputString == null)
            {
                return defaultValue;
            }
            try
            {
                StringBuilder sb = new StringBuilder();
                string text = inputString.Trim();
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (char.IsDigit(c))
                    {
                        sb.Append(c);
                    }
                }
                string cleanedString = sb.ToString();
                if (string.IsNullOrEmpty(cleanedString))
                {
                    return defaultValue;
                }
                if (long.TryParse(cleanedString, out long number))
                {
                    return number;
                }
                return defaultValue;
            }
            catch (Exception ex)
            {
                LogHelper.AddLog("MetadataExtractor解码 StringToLong失败", ex);
                return defaultValue;
            }
        }

        // 将任何类型的字符串转换为整型
        // 去除所有非数字字符
        // 支持 "5 100 originals" → 5100
        // 支持 "1000€" → 1000
        // 支持 "$ 1 000 000." → 1000000
        // 支持 "false" → 0（默认值）
        private static int StringToInt(string? inputString, int defaultValue = 0)
        {
            if (inputString == null)
            {
                return defaultValue;
            }
            try
            {
                StringBuilder sb = new StringBuilder();
                string text = inputString.Trim();
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (char.IsDigit(c))
                    {
                        sb.Append(c);
                    }
                }
                string cleanedString = sb.ToString();
                if (string.IsNullOrEmpty(cleanedString))
                {
                    return defaultValue;
                }
                // Same digit filter as StringToLong but limited to int, so "3000000000" returns
                // the default instead of wrapping around.
                if (int.TryParse(cleanedString, out int number))
                {
                    return number;
                }
                return defaultValue;
            }
            catch (Exception ex)
            {
                LogHelper.AddLog("MetadataExtractor解码 StringToLong失败", ex);
                return defaultValue;
            }
        }

        /// <summary>
        /// 将各种格式的日期字符串转换为 DateTime（支持本地时间）
        /// </summary>
        /// <param name="input">原始日期字符串</param>
        /// <param name="defaultValue">解析失败时返回的默认值</param>
        private static DateTime StringToDateTime(string? input, DateTime defaultValue = default)
        {
            // Patterns are tried from the most specific down to culture-based parsing. The first
            // one that matches decides the result, and an exception while building its value ends
            // the search with the default.
            if (string.IsNullOrEmpty(input)) return defaultValue;

            try
            {
                // 格式1: "2017:12:12 14:12:34"
                var match = Regex.Match(input, @"^(\d{4}):(\d{2}):(\d{2})\s+(\d{2}):(\d{2}):(\d{2})$");
                if (match.Success)
                {
                    int year = int.Parse(match.Groups[1].Value);
                    int month = int.Parse(match.Groups[2].Value);
                    int day = int.Parse(match.Groups[3].Value);
                    int hour = int.Parse(match.Groups[4].Value);
                    int minute = int.Parse(match.Groups[5].Value);
                    int second = int.Parse(match.Groups[6].Value);
                    // The value is built from the captured fields with Kind left unspecified. An
                    // out-of-range field such as month 13 throws and is caught below.
                    return new DateTime(year, month, day, hour, minute, second); // Local（本地时间）
                }

                // 格式2: "8月 13 17:09:03 +0800 2025" 中文月份
                var matchCn = Regex.Match(input, @"(\d{1,2})月\s*(\d{1,2})\s+(\d{1,2}):(\d{2}):(\d{2})\s+([+-]\d{2}:?\d{2})\s+(\d{4})");
                // This pattern is not anchored, so it can match inside longer text, and month and
                // day may have one or two digits.
                if (matchCn.Success)
                {
                    int month = int.Parse(matchCn.Groups[1].Value);
                    int day = int.Parse(matchCn.Groups[2].Value);
                    int hour = int.Parse(matchCn.Groups[3].Value);
                    int minute = int.Parse(matchCn.Groups[4].Value);
                    int second = int.Parse(matchCn.Groups[5].Value);
                    string zone = matchCn.Groups[6].Value.Replace(":", "");
                    int year = int.Parse(matchCn.Groups[7].Value);

                    var localTime = new DateTime(year, month, day, hour, minute, second); // 本地时间
                    // Only the sign and hours of the offset are used, so a +0530 offset becomes 5
                    // hours; an offset outside the range DateTimeOffset allows throws and gives
                    // the default.
                    var tzOffset = TimeSpan.FromHours(int.Parse(zone.Substring(0, 3)));
                    // DateTimeOffset.DateTime returns the same clock reading that was passed in,
                    // so the offset does not shift the returned value; it only has to be valid.
                    return new DateTimeOffset(localTime, tzOffset).DateTime; // Local
                }

                // 格式3: 带时区 "2025-09-23T10:00:00-08:00"
                var matchTz = Regex.Match(input, @"^(\d{4})-(\d{2})-(\d{2})T(\d{2}):(\d{2}):(\d{2})");
                // Anchored only at the start, so any trailing offset or fraction is ignored and
                // the clock fields are taken as written.
                if (matchTz.Success)
                {
                    int year = int.Parse(matchTz.Groups[1].Value);
                    int month = int.Parse(matchTz.Groups[2].Value);
                    int day = int.Parse(matchTz.Groups[3].Value);
                    int hour = int.Parse(matchTz.Groups[4].Value);
                    int minute = int.Parse(matchTz.Groups[5].Value);
                    int second = int.Parse(matchTz.Groups[6].Value);
                    return new DateTime(year, month, day, hour, minute, second); // Local
                }

                // 格式4: 标准 ISO "2025-05-05 09:59:44"
                var matchIso = Regex.Match(input, @"^(\d{4})-(\d{2})-(\d{2})\s+(\d{2}):(\d{2}):(\d{2})$");
                // Requires whitespace between the date and the time, and nothing after the
                // seconds.
                if (matchIso.Success)
                {
                    int year = int.Parse(matchIso.Groups[1].Value);
                    int month = int.Parse(matchIso.Groups[2].Value);
                    int day = int.Parse(matchIso.Groups[3].Value);
                    int hour = int.Parse(matchIso.Groups[4].Value);
                    int minute = int.Parse(matchIso.Groups[5].Value);
                    int second = int.Parse(matchIso.Groups[6].Value);
                    return new DateTime(year, month, day, hour, minute, second); // Local
                }

                // 格式5或格式6: 让 .NET 自动解析或使用标准格式
                if (DateTime.TryParse(input, out DateTime result))
                {
                    // DateTime.TryParse follows the current culture, so the same text can parse
                    // differently under different regional settings.
                    return result; // 如果含 offset，默认转为 Local
                }

                // 格式5（变体2）: "yyyy-MM-dd" 或 "yyyy/MM/dd" 等标准格式字符串
                string[] formats = { "yyyy:MM:dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy/MM/dd HH:mm:ss", "yyyy:MM:dd", "yyyy-MM-dd", "yyyy/MM/dd" };
                // Reached only when culture parsing failed. The exact invariant-culture formats
                // also accept date-only forms, such as colon-separated dates, which give midnight.
                if (DateTime.TryParseExact(input, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime exactResult))
                {
                    return exactResult; // 默认是 Unspecified，会自动当 Local
                }

                // No match gives default(DateTime), which the callers in this class treat as no
                // date.
                return defaultValue;
            }
            catch (Exception ex) // 异常
            {
                LogHelper.AddLog($"MetadataExtractor解码 StringDataTimeFormat失败", ex);
                return defaultValue;
            }
        }

        #endregion
    }
}
