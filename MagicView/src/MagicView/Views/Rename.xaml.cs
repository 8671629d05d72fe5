/*
 * Provides a WPF rename dialog whose name field is a RichTextBox that mixes typed text with tag
 * chips, each chip a Border inside an InlineUIContainer whose Uid holds a field name.
 * GetRenameResult replaces chips with the selected image's values to produce the live, sanitized
 * PreviewName. GetRenameTemplateResult writes chips back as {FieldName}, which is the same form
 * LoadTemplateFromString parses and the ini file stores. The nested WindowUIProperties holds the
 * saved template and the tag collections, and both are rebuilt from the view model whenever the
 * selected image changes. A rename keeps the original directory and extension, refuses to
 * overwrite an existing file, moves the file and then updates the view model.
 */
using Img;
using Img.Helpers;
using Img.Views;
using Img.ViewModels;
using MagicView.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using static Img.ViewModels.MainViewModel;


namespace MagicView.Views
{


    /// <summary>
    /// Rename.xaml 的交互逻辑
    /// </summary>
    public partial class Rename : Window, INotifyPropertyChanged
    {

        /// <summary>
        /// Extra horizontal pixels that EnsureCaretVisible scrolls past the caret, so the caret is
        /// not left sitting on the viewport edge.
        /// </summary>
        private const double ScrollPadding = 24d;

        private string CurrentPath { get; set; }

        /// <summary>
        /// Created before InitializeComponent runs; TemplateStr is read from the ini file when this
        /// object is constructed.
        /// </summary>
        public WindowUIProperties UIProperties { get; }

        private readonly MainViewModel Vm;

        public Rename(MainViewModel vm)
        {
            Vm = vm;
            UIProperties = new WindowUIProperties();
            InitializeComponent();
            DataContext = Vm;
            if(vm is INotifyPropertyChanged npc)
            {
                // The window subscribes to the view model, and the handler is removed on Closed so
                // the view model's event does not keep referencing a closed window.
                npc.PropertyChanged += VmOnPropertyChanged;
                Closed += (_, _) => npc.PropertyChanged -= VmOnPropertyChanged;
            }
            // Must come after InitializeComponent, because PART_NewName exists only once the XAML
            // has been loaded.
            PART_NewName.TextChanged += PART_NewName_TextChanged;
            CurrentPath = vm.CurrentImagePath;
            UIProperties.ImageDisplayUpdate(vm);
            UIProperties.TemplateTagLoad(vm);
            // Building the editor from the template is deferred until Loaded; the tag collections
            // are already filled above so chips can resolve.
            Loaded += Window_Loaded;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Rebuilds the editor from the stored template, then sets the preview explicitly; the
            // empty fallback makes an empty editor show an empty preview rather than "NewFile".
            LoadTemplateFromString();
            PreviewName = SanitizeWindowsFileName(GetRenameResult(), 200, "");
        }

        /// <summary>
        /// Only a change of SelectedImageItem matters here; it refreshes the size, rebuilds the
        /// tags with the new image's values and reloads the editor from TemplateStr, which discards
        /// any unsaved edits in the field.
        /// </summary>
        private void VmOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            //此处可以更新预构建名内容
            if (e.PropertyName == nameof(MainViewModel.SelectedImageItem))
            {
                UIProperties.ImageDisplayUpdate(Vm);
                UIProperties.TemplateTagLoad(Vm);
                LoadTemplateFromString();
            }
        }

        void DragMove_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        /// <summary>
        /// 预览名称
        /// </summary>
        private string _previewName = "";
        /// <summary>
        /// Raises PropertyChanged on this window, not on the view model that is the DataContext.
        /// </summary>
        public string PreviewName
        {
            get => _previewName;
            set
            {
                _previewName = value;
                OnPropertyChanged(nameof(PreviewName));
            }
        }

        private bool _templateIsChecked;
        /// <summary>
        /// When true at rename time, the current template is written to the ini file.
        /// </summary>
        public bool TemplateIsChecked
        {
            get => _templateIsChecked;
            set
            {
                _templateIsChecked = value;
                OnPropertyChanged(nameof(TemplateIsChecked));
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Resets the editor to TemplateStr before closing; nothing is renamed or saved.
            LoadTemplateFromString();
            Close();
        }


        #region Tag富文本框

        /// <summary>
        /// The Border's DataContext is the TemplateTag it displays. Every click inserts a new chip,
        /// whatever the toggled IsSelected value turns out to be.
        /// </summary>
        private void ClickTag_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border &&
                border.DataContext is WindowUIProperties.TemplateTag tag)
            {
                tag.IsSelected = !tag.IsSelected;
                InsertTagToRichTextBox(tag);
            }
        }


        /// <summary>
        /// 将 TemplateTag 作为“原子 InlineUIContainer” 插入到光标位置
        /// </summary>
        private void InsertTagToRichTextBox(WindowUIProperties.TemplateTag tag)
        {
            if (PART_NewName == null) return;

            // 1. 构建标签可视化
            var textBlock = new TextBlock
            {
                Text = tag.DisplayText,
                FontSize = 14,
                FontWeight = FontWeights.Regular,
                Foreground = new SolidColorBrush(Color.FromRgb(10, 89, 247)),
                VerticalAlignment = VerticalAlignment.Center
            };

            // Uid is the only link from a chip back to its tag, and it is read by the Backspace
            // handler and by both result builders.
            var border = new Border
            {
                Child = textBlock,
                Uid = tag.FieldName,//Uid储存标签FieldName

                Height= 22,
                Padding = new Thickness(8, 0, 8, 0),
                Background = new SolidColorBrush(Colors.White),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(2, 0, 2, 0),
            };

            // 2. 关键：用 InlineUIContainer 包装，并直接插入到光标处
            var inlineUI = new InlineUIContainer(border, PART_NewName.CaretPosition)
            {
                BaselineAlignment = BaselineAlignment.Bottom
            };

            // The constructor has already inserted the container at the caret; moving the caret
            // after it makes the next typed text or tag follow the chip.
            PART_NewName.CaretPosition = inlineUI.ElementEnd;
            PART_NewName.Focus();
        }


        /// <summary>
        /// Enter is swallowed so the document stays a single paragraph, because both result
        /// builders read only the first block.
        /// </summary>
        private void PART_NewName_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // 禁止回车
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                e.Handled = true;
                return;
            }

            // Backspace directly after a chip removes the whole chip and clears the matching tag's
            // IsSelected.
            if (e.Key == Key.Back && PART_NewName != null)
            {
                var caretPosition = PART_NewName.CaretPosition;

                // 检查是否在标签之后
                if (caretPosition.GetPointerContext(LogicalDirection.Backward) ==
                    TextPointerContext.ElementEnd)
                {
                    // This only applies when the element just before the caret is a tag container;
                    // after text, or after any other element, the default Backspace runs.
                    var inlineUI = caretPosition.GetAdjacentElement(LogicalDirection.Backward) as InlineUIContainer;
                    if (inlineUI != null)
                    {
                        var border = inlineUI.Child as Border;
                        if (border != null && !string.IsNullOrEmpty(border.Uid))
                        {
                            var fieldName = border.Uid;   // Uid 里存的就是 FieldName

                            // 同时恢复 BasisTags 和 ExifTags 里对应的标签 IsSelected
                            var tag = UIProperties.BasisTags.FirstOrDefault(t => t.FieldName == fieldName)
                                   ?? UIProperties.ExifTags.FirstOrDefault(t => t.FieldName == fieldName);

                            // BasisTags is searched before ExifTags, so the first tag with that
                            // field name is the one cleared.
                            if (tag != null)
                                tag.IsSelected = false;

                            // 删除这个标签
                            (inlineUI.Parent as Paragraph)?.Inlines.Remove(inlineUI);
                            // Marking the event handled stops the default Backspace from also
                            // deleting content before the chip.
                            e.Handled = true;
                        }
                    }
                }
            }
        }

        private void PART_NewName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every document change, including those made by LoadTemplateFromString, recomputes
            // the preview with a 200-character limit and an empty fallback.
            PreviewName = SanitizeWindowsFileName(GetRenameResult(), 200, "");

            if (sender is not RichTextBox rtb) return;

            // 在布局完成后再滚动，避免拿到旧坐标
            rtb.Dispatcher.BeginInvoke(new Action(() =>
            {
                // This is queued at Background priority so it runs after layout, when
                // GetCharacterRect reflects the new text.
                EnsureCaretVisible(rtb);
            }),
            System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Walks the first paragraph's inlines in order. Runs add their text and chips add their
        /// tag's current Value; other inline kinds add nothing. For example, "IMG_" + chip Name
        /// (value "photo") + "_x" gives "IMG_photo_x". A field name with no matching tag is written
        /// as {FieldName}.
        /// </summary>
        private string GetRenameResult()
        {
            if (PART_NewName == null)
                return string.Empty;

            // Only the first block is considered, which relies on Enter being blocked.
            var paragraph = PART_NewName.Document.Blocks.FirstOrDefault() as Paragraph;
            if (paragraph == null)
                return string.Empty;

            var builder = new StringBuilder();

            foreach (var inline in paragraph.Inlines)
            {
                switch (inline)
                {
                    case Run run:
                        builder.Append(run.Text);
                        break;

                    case InlineUIContainer uiContainer:
                        if (uiContainer.Child is Border border &&
                            !string.IsNullOrEmpty(border.Uid))
                        {
                            string fieldName = border.Uid;

                            // 从现有标签集合里找真实值
                            var tag = UIProperties.BasisTags.FirstOrDefault(t => t.FieldName == fieldName)
                                   ?? UIProperties.ExifTags.FirstOrDefault(t => t.FieldName == fieldName);

                            if (tag != null)
                                builder.Append(tag.Value);
                            else
                                builder.Append($"{{{fieldName}}}"); // 找不到时兜底
                        }
                        break;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Follows the same walk as GetRenameResult, but writes each chip as {FieldName}, so the
        /// example above becomes "IMG_{Name}_x". This is the string saved to the ini file and
        /// parsed back by LoadTemplateFromString.
        /// </summary>
        private string GetRenameTemplateResult()
        {
            if (PART_NewName == null)
                return string.Empty;

            var paragraph = PART_NewName.Document.Blocks.FirstOrDefault() as Paragraph;
            if (paragraph == null)
                return string.Empty;

            var builder = new StringBuilder();

            foreach (var inline in paragraph.Inlines)
            {
                switch (inline)
                {
                    case Run run:
                        builder.Append(run.Text);
                        break;

                    case InlineUIContainer uiContainer:
                        if (uiContainer.Child is Border border &&
                            !string.IsNullOrEmpty(border.Uid))
                        {
                            //利用大括号双向保存 模板文本 和 tag  标签
                            builder.Append("{" + border.Uid + "}");
                        }
                        break;
                }
            }

            return builder.ToString();
        }

        #endregion

        /// <summary>
        /// Checks whether F2 is currently held rather than testing e.Key, then closes through
        /// CloseButton_Click, which also resets the editor.
        /// </summary>
        private void PART_F2_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.F2))
            {
                CloseButton_Click(sender, e);
                return;
            }
        }

        /// <summary>
        /// A null TemplateStr leaves the editor untouched; otherwise the editor is cleared and
        /// refilled with text runs and chips.
        /// </summary>
        private void LoadTemplateFromString()
        {
            string template = UIProperties.TemplateStr;
            if (template == null)
                return;

            // 清空现有内容
            PART_NewName.Document.Blocks.Clear();
            var paragraph = new Paragraph();
            PART_NewName.Document.Blocks.Add(paragraph);

            // 用于提取标签 {xxxx} 和剩余文本
            var tagPattern = new Regex(@"(\{[^}]+\})");
            // Because the pattern has a capture group, Split keeps the matched tags:
            // "IMG_{Name}_{Iso}" gives "IMG_", "{Name}", "_", "{Iso}", "". The empty piece is
            // skipped. "{}" does not match, since at least one character is needed between the
            // braces, so it stays as text.
            foreach (string part in tagPattern.Split(template))
            {
                if (string.IsNullOrEmpty(part))
                    continue;

                if (part.StartsWith("{") && part.EndsWith("}"))
                {
                    // 插入标签
                    var tag = UIProperties.NameToTemplateTag(part);
                    // A braced name that matches no tag is dropped without inserting anything.
                    if (tag != null)
                    {
                        InsertTagToRichTextBox(tag);
                    }
                }
                else
                {
                    // 插入普通文本
                    PART_NewName.CaretPosition.InsertTextInRun(part);
                    // The caret is advanced past the inserted text so later pieces append in
                    // order; if the offset cannot be resolved, the caret stays where it is.
                    PART_NewName.CaretPosition = PART_NewName.CaretPosition.GetPositionAtOffset(part.Length)
                                                 ?? PART_NewName.CaretPosition;
                }
            }
        }

        private void SetFileNameButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 1) 原始完整路径（带扩展名）
                string currentPath = Vm.SelectedImageItem.FilePath;
                // The source is re-read from the selected item at click time, not taken from
                // CurrentPath.
                if (string.IsNullOrWhiteSpace(currentPath) || !File.Exists(currentPath))
                {
                    MessageBox.Show("原文件不存在或路径为空");
                    return;
                }

                // 2) 用户输入的“新文件名”（可能含扩展名、也可能不含）
                string newFileName = PreviewName;

                // 3) 做 Windows 非法字符清理
                newFileName = SanitizeWindowsFileName(newFileName);

                // Read before the move and the view-model refresh; if the selection changes during
                // that refresh, VmOnPropertyChanged would rebuild the editor.
                string templateString = GetRenameTemplateResult();

                // 4) 原目录 + 原扩展名（确保永远以同目录、同后缀）
                string directory = Path.GetDirectoryName(currentPath);
                // The extension includes its leading dot and is always reapplied, so a name the
                // user types cannot change the file type.
                string ext = Path.GetExtension(currentPath);

                if (string.IsNullOrWhiteSpace(directory))
                {
                    MessageBox.Show("路径异常，无法获取目录");
                    return;
                }

                // 5) 去掉输入里可能自带的扩展名，只保留“主名”
                string baseName = Path.GetFileNameWithoutExtension(newFileName);

                // 避免极端长文件名导致路径过长：这里简单裁剪一下主名
                // Windows 单段文件名上限通常 255；完整路径限制更严格，先简单保护
                if (baseName.Length > 200) baseName = baseName.Substring(0, 200);

                // 6) 重新拼出目标路径：同目录 + 主名 + 原后缀
                string newPath = Path.Combine(directory, baseName + ext);

                // For example, with D:\p\a.jpg and preview "trip.v2", GetFileNameWithoutExtension
                // leaves "trip" and the target is D:\p\trip.jpg. An empty preview sanitizes to
                // "NewFile", which gives D:\p\NewFile.jpg.
                LogHelper.AddLog(newPath ?? "");

                // 7) 同路径直接关闭
                if (string.Equals(currentPath, newPath, StringComparison.OrdinalIgnoreCase))
                {
                    // The comparison ignores case, so a rename that only changes letter case just
                    // closes without moving the file.
                    Close();
                    return;
                }

                // 8) 防覆盖：目标已存在就提示
                if (File.Exists(newPath))
                {
                    // The window stays open so the user can choose another name.
                    MessageBox.Show("目标文件名已存在，请换一个名称");
                    return;
                }

                // 9) 执行改名
                File.Move(currentPath, newPath);

                // 10) 同步当前项
                if (Vm.SelectedImageItem.FilePath == currentPath)
                {
                    // The item is updated only if it still points at the old path.
                    Vm.SelectedImageItem.FilePath = newPath;
                    Vm.SelectedImageItem.FileName = Path.GetFileName(newPath);
                    Vm.PingTitle();
                }

                Vm.LoadImagesFromDirectory(currentPath, newPath, "重命名");

                if (TemplateIsChecked)
                {
                    // Uses the same section and key that WindowUIProperties reads for its initial
                    // TemplateStr, so the next dialog starts from this template.
                    App.CurrentApp.IniFile.WriteValue("BasisConfig", "RenameTemplate", templateString ?? "");
                }

                Close();
            }
            catch (Exception ex)
            {
                // Any exception, including one from File.Move, is shown in a message, and the
                // window stays open.
                MessageBox.Show("重命名失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 将任意字符串转换为可用的 Windows 文件名(不含扩展名)
        /// </summary>
        public static string SanitizeWindowsFileName(
            string name,
            int maxLength = 200,
            string fallback = "NewFile")
        {
            // Null or whitespace input returns the fallback unchanged. The preview passes "" as
            // fallback, while the rename path uses the default "NewFile".
            if (string.IsNullOrWhiteSpace(name))
                return fallback;

            // 1. 去掉控制字符（换行、回车等）
            name = name.Replace("\r", " ").Replace("\n", " ").Trim();

            // 2. 去掉非法字符
            var invalidChars = Path.GetInvalidFileNameChars();
            // Each invalid character becomes '-', so "a/b:c" becomes "a-b-c".
            name = new string(name.Select(ch =>
                invalidChars.Contains(ch) ? '-' : ch
            ).ToArray());

            // 3. 压缩多空格
            name = Regex.Replace(name, @"\s+", " ").Trim();

            // 4. 不能以 . 或 空格结尾（Windows 规则）
            name = name.TrimEnd(' ', '.');

            // 5. 空名兜底
            if (string.IsNullOrWhiteSpace(name))
                name = fallback;

            // 6. 长度限制（避免过长路径）
            if (maxLength > 0 && name.Length > maxLength)
            {
                // Truncation can expose trailing spaces or dots, so they are trimmed again after
                // the cut.
                name = name.Substring(0, maxLength);
                name = name.TrimEnd(' ', '.');
            }

            // 7. 保留名处理（CON, PRN, COM1...）
            if (IsReservedDeviceName(Path.GetFileNameWithoutExtension(name)))
                name = "_" + name;

            // Reserved checks look at the part before the extension, so "con.txt" becomes
            // "_con.txt" and "CON" becomes "_CON".
            return name;
        }

        /// <summary>
        /// 检查 Windows 保留设备名
        /// </summary>
        private static bool IsReservedDeviceName(string baseName)
        {
            // Whitespace is never treated as reserved.
            if (string.IsNullOrWhiteSpace(baseName))
                return false;

            // Trimming and invariant upper-casing make " com3 " match like "COM3".
            string upper = baseName.Trim().ToUpperInvariant();

            // 文本名容易出错部分
            if (upper == "CON" || upper == "PRN" ||
                upper == "AUX" || upper == "NUL")
                return true;

            // COM1-COM9  LPT1-LPT9
            if (upper.Length == 4)
            {
                // Only four-character names with digits 1–9 match: "lpt5" is reserved, while
                // "LPT0" and "COM10" are not.
                if ((upper.StartsWith("COM") || upper.StartsWith("LPT")) &&
                    char.IsDigit(upper[3]) &&
                    upper[3] >= '1' && upper[3] <= '9')
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Turns the wheel into horizontal scrolling of the single-line field.
        /// </summary>
        private void PART_NewName_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not RichTextBox rtb)
                return;

            // The ScrollViewer is found in the RichTextBox's template; if none exists yet, the
            // wheel event is left to its default handling.
            var sv = FindDescendant<ScrollViewer>(rtb);
            if (sv == null)
                return;

            // 横向滚动：滚轮向左 delta>0
            var target = sv.HorizontalOffset - e.Delta;
            if (target < 0) target = 0;
            if (target > sv.ScrollableWidth) target = sv.ScrollableWidth;

            sv.ScrollToHorizontalOffset(target);
            // Handled so the RichTextBox does not also apply its own wheel scrolling.
            e.Handled = true;
        }

        /// <summary>
        /// Scrolls horizontally just far enough to bring the caret into view, plus ScrollPadding.
        /// </summary>
        private static void EnsureCaretVisible(RichTextBox rtb)
        {
            var sv = FindDescendant<ScrollViewer>(rtb);
            if (sv == null)
                return;

            Rect caretRect;
            try
            {
                // Taken on the forward side of the caret, in the same coordinates as
                // ViewportWidth.
                caretRect = rtb.CaretPosition.GetCharacterRect(LogicalDirection.Forward);
            }
            catch
            {
                // GetCharacterRect 在布局未就绪/空文档时可能抛异常
                return;
            }

            // caretRect 是“相对 rtb/文本视口”的坐标（和视口宽度同一坐标系）
            double viewportWidth = rtb.ViewportWidth;

            // 1) 光标右侧越界：向右滚动刚好显示光标末端
            double overflowRight = caretRect.Right - viewportWidth;

            // With a viewport of 400 and caret right edge at 430, the overflow is 30, so the
            // offset grows by 30 + 24 and is capped at ScrollableWidth.
            if (overflowRight > 0)
            {
                double target = sv.HorizontalOffset + overflowRight + ScrollPadding;
                if (target > sv.ScrollableWidth)
                    target = sv.ScrollableWidth;

                sv.ScrollToHorizontalOffset(target);
                return;
            }

            // 2) 光标左侧越界：向左滚动
            if (caretRect.Left < 0)
            {
                // With caret left at -10, the offset shrinks by 10 + 24 and is floored at 0.
                double target = sv.HorizontalOffset + caretRect.Left - ScrollPadding;
                if (target < 0)
                    target = 0;

                sv.ScrollToHorizontalOffset(target);
                return;
            }
        }

        // visual tree 查找 ScrollViewer
        private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            // Searches depth-first in pre-order and returns the first match, so the outermost
            // ScrollViewer under the RichTextBox wins. Before the template is applied there are no
            // children, and the result is null.
            if (root == null) return null;

            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T typed)
                    return typed;

                var deeper = FindDescendant<T>(child);
                if (deeper != null)
                    return deeper;
            }
            return null;
        }

        #region PropertyChanged

        /// <summary>
        /// Raised by OnPropertyChanged for PreviewName and TemplateIsChecked.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Only logs the serialized template; it does not write it to the ini file.
            LogHelper.AddLog(GetRenameTemplateResult() ?? "");
        }
        #endregion


        //窗体相关
        public class WindowUIProperties : ViewModelBase
        {
            //关闭按键
            public DrawingGroup? CloseIcon { get; set; }
            public DrawingGroup? CloseIconHover { get; set; }


            //显示宽度
            public int DisplayWidth { get; set; }
            //显示高度
            public int DisplayHeight { get; set; }

            /// <summary>
            /// 模板文本
            /// </summary>
            private string _templateStr = App.CurrentApp.IniFile.ReadString("BasisConfig", "RenameTemplate", "{Name}");
            /// <summary>
            /// Starts from the ini value, or "{Name}" if none is stored, and notifies through
            /// SetProperty when changed.
            /// </summary>
            public string TemplateStr
            {
                get => _templateStr;
                set => SetProperty(ref _templateStr, value);
            }

            /// <summary>
            /// 模板字符串
            /// </summary>
            public List<string> TemplateString { get; set; } = new List<string>();

            /// <summary>
            /// Loads the normal and hover close icons, with the normal one using the Color.Text
            /// resource and the hover one using white.
            /// </summary>
            public WindowUIProperties()
            {
                (CloseIcon, CloseIconHover) = DrawingGroupHelper.GetNameToIcon(
                      "Icon_Close",
                       ResourceHelper.FindResource<Color>("Color.Text"),
                       Colors.White
                    );
                }

            public void ImageDisplayUpdate(MainViewModel vm)
            {
                // Falls back to 0 when nothing is selected. These are plain auto-properties, so
                // change notifications are raised by hand below.
                DisplayWidth = vm.SelectedImageItem?.DisplayWidth ?? 0;
                DisplayHeight = vm.SelectedImageItem?.DisplayHeight ?? 0;
                OnPropertyChanged(nameof(DisplayWidth));
                OnPropertyChanged(nameof(DisplayHeight));
            }

            //拆分为EXIF信息和非EXIF信息
            public ObservableCollection<TemplateTag> BasisTags { get; set; } = new ObservableCollection<TemplateTag>();
            public ObservableCollection<TemplateTag> ExifTags { get; set; } = new ObservableCollection<TemplateTag>();

            /// <summary>
            /// Replaces both collections with new TemplateTag objects holding a snapshot of the
            /// current image's values, so every IsSelected resets to false. Chips already in the
            /// editor still resolve, because they are looked up by field name.
            /// </summary>
            public void TemplateTagLoad(MainViewModel vm)
            {
                BasisTags = new ObservableCollection<TemplateTag>
                {
                    new TemplateTag {DisplayText = "原始名称", FieldName = "Name",Value=Path.GetFileNameWithoutExtension(vm.SelectedImageItem?.FileName??"") ?? string.Empty },
                    new TemplateTag {DisplayText = "修改时间", FieldName = "ModificationDateString",Value=vm.SelectedImageItem?.ModificationDateString ?? string.Empty},
                    new TemplateTag {DisplayText = "文件格式", FieldName = "Format",Value=vm.SelectedImageItem?.ExtensionFormat ?? string.Empty},
                    new TemplateTag {DisplayText = "文件大小", FieldName = "FileSize",Value=vm.SelectedImageItem?.FileSizeString ?? string.Empty},
                };

                ExifTags = new ObservableCollection<TemplateTag>
                {
                    new TemplateTag {DisplayText = "分辨率", FieldName = "DimensionsString",Value= vm.SelectedImageItem?.DimensionsString ?? string.Empty},
                    new TemplateTag {DisplayText = "拍摄事件", FieldName = "TakenDateString",Value= vm.SelectedImageItem?.TakenDateString ?? string.Empty},
                    new TemplateTag {DisplayText = "相机型号", FieldName = "CameraModel",Value= vm.SelectedImageItem?.CameraModel ?? string.Empty},
                    new TemplateTag {DisplayText = "镜头", FieldName = "LensModel",Value= vm.SelectedImageItem?.LensModel ?? string.Empty},
                    new TemplateTag {DisplayText = "焦距", FieldName = "FocalLength",Value= vm.SelectedImageItem?.FocalLength ?? string.Empty},
                    new TemplateTag {DisplayText = "ISO", FieldName = "Iso",Value= vm.SelectedImageItem?.Iso ?? string.Empty},
                    new TemplateTag {DisplayText = "光圈", FieldName = "Aperture",Value= vm.SelectedImageItem?.Aperture ?? string.Empty},
                    new TemplateTag {DisplayText = "闪光灯", FieldName = "Flash",Value= vm.SelectedImageItem?.Flash ?? string.Empty},
                };

                // The collections are new instances, so bindings must be told that the properties
                // themselves have changed.
                OnPropertyChanged(nameof(BasisTags));
                OnPropertyChanged(nameof(ExifTags));

                return;
            }


            /// <summary>
            /// Expects a braced name such as "{Iso}": the first and last characters are removed
            /// without checking, so a string shorter than two characters throws. BasisTags is
            /// searched before ExifTags, and null is returned when there is no match.
            /// </summary>
            public TemplateTag? NameToTemplateTag(
                string name)
                {
                // 去掉开头和结尾的大括号
                name = name.Substring(1, name.Length - 2);
                foreach (var item in BasisTags)
                {
                    if (item.FieldName == name)
                    {
                        return item;
                    }
                }
                foreach(var item in ExifTags)
                {
                    if (item.FieldName == name)
                    {
                        return item;
                    }
                }
                return null;
            }

            /// <summary>
            /// Only IsSelected raises change notifications; DisplayText, FieldName and Value are
            /// set once, when the collections are built.
            /// </summary>
            public class TemplateTag : ViewModelBase
            {


                /// <summary>
                /// 是否选中
                /// </summary>
                private bool _isSelected = false;
                /// <summary>
                /// Shown as the tag's selected state and cleared when its chip is removed with
                /// Backspace.
                /// </summary>
                public bool IsSelected
                {
                    get => _isSelected;
                    set => SetProperty(ref _isSelected, value);
                }

                /// <summary>
                /// 显示名称
                /// </summary>
                public string DisplayText 
                    { get; set; } = string.Empty;

                /// <summary>
                /// 字段名称
                /// </summary>
                public string FieldName 
                    { get; set; } = string.Empty;

                /// <summary>
                /// tag标签对应的值
                /// </summary>
                public string Value 
                    { get; set; } = string.Empty;


            }





        }
    }
}
