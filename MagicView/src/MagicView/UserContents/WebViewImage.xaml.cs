/*
 * Shows one image inside a WebView2 control by loading a single HTML page once and then swapping
 * only the image source through script for each later path. ApplyImagePathAsync maps the image's
 * folder to a numbered virtual host and serves its files through a WebResourceRequested handler.
 * It then passes the URL and a rising token to the page's setImage and waits up to three seconds
 * for an image-ready message carrying that token. Zoom, fit, rotate, pan and checkerboard calls
 * are thin wrappers that run functions on the page's window.__mv object, while the host window's
 * mouse and state events drive a timer that starts a file drag-out when the left button is held
 * and the cursor leaves the window. MarkDisposing sets a shared flag that the async paths check,
 * and all WebView2 setup goes through EnsureWebView2WithTempUserDataAsync on the UI thread.
 */
using MagicView.Helpers;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Img.Helpers;

namespace MagicView.UserContents
{
    public partial class WebViewImage : UserControl
    {
        /// <summary>
        /// Laid out in field order so it matches the two-int point that GetCursorPos writes in
        /// screen coordinates.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X, Y;
        }

        /// <summary>
        /// Virtual-key code of the left mouse button, passed to GetAsyncKeyState by the drag
        /// monitor.
        /// </summary>
        private const int VK_LBUTTON = 0x01;

        /// <summary>
        /// Maps each virtual host name handed out so far to the folder it stands for; the
        /// WebResourceRequested handler looks the request host up here to find the file. Case is
        /// ignored so a host read back from a request URI finds its key whatever its case.
        /// </summary>
        private readonly Dictionary<string, string> _hostDirMap = new(StringComparer.OrdinalIgnoreCase);

        // ✅ 只第一次 NavigateToString(HTML_TEMPLATE)
        private bool _pageInited = false;

        // Completes when that first NavigateToString has loaded the template page (NavigationCompleted).
        private Task? _pageLoaded;

        // ✅ 当前目录映射 host
        private string? _mappedHost = null;
        /// <summary>
        /// Numbers the virtual hosts: the first folder becomes app1, the next app2 and so on, so a
        /// folder switch always uses a host name the page has not requested before.
        /// </summary>
        private int _hostSeq = 0;

        // ✅ 记录当前已映射的目录（用于判断是否需要切换目录）
        private string? _mappedDir = null;

        // ✅ 标记 WebResourceRequested 已挂钩（避免重复 +=）
        private bool _webResHooked = false;

        // ✅ 保存 handler 引用，必须 Remove，否则闭包对象可能一直被 WebView2 持有
        private EventHandler<CoreWebView2WebResourceRequestedEventArgs>? _webResHandler;

        /// <summary>
        /// Holds the path of the image last applied or cleared; StartDragOutFile reads it as the
        /// file to drag out.
        /// </summary>
        public static readonly DependencyProperty ImagePathProperty =
            DependencyProperty.Register(
                nameof(ImagePath),
                typeof(string),
                typeof(WebViewImage),
                new PropertyMetadata(null, OnImagePathChanged));

        public string ImagePath
        {
            get => (string)GetValue(ImagePathProperty);
            set => SetValue(ImagePathProperty, value);
        }

        /// <summary>
        /// Registered as the change callback but does nothing, so setting ImagePath alone never
        /// loads an image; ApplyImagePathAsync has to be called.
        /// </summary>
        private static void OnImagePathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // 只存值，不在这里触发导航
        }

        // ✅ js 回报图片真正 onload（指定 nav 才算）
        private TaskCompletionSource<bool>? _imageReadyTcs = null;

        // ✅ 全局导航/操作序号：每次 ApplyImagePathAsync + 每次切图(setImage) 都自增
        private int _navToken = 0;

        // ✅ 标记 WebMessageReceived 已挂钩（避免重复 +=）
        private bool _webMsgHooked = false;

        // ✅ 保存 WebMessage handler 引用，必须 Remove，避免闭包持有 + 卸载时机异常
        private EventHandler<CoreWebView2WebMessageReceivedEventArgs>? _webMsgHandler;

        /// <summary>
        /// Page loaded once per control. Its script keeps scale, rotation, natural size and pan in
        /// one state object and rebuilds the img CSS transform in apply. Panning is clamped so no
        /// empty border shows once the rotated, scaled image overflows the stage, and a minimap
        /// with a draggable viewport rectangle appears only while the image overflows and is
        /// unrotated. setImage stores a token, covers the stage, fits large images or shows small
        /// ones at 1:1, then posts image-ready with that token; handlers for an older token do
        /// nothing.
        /// </summary>
        const string HTML_TEMPLATE = @"<!doctype html>
<html>
<head>
<meta charset=""utf-8"">
<style>
html, body { margin: 0; width: 100%; height: 100%; background: transparent; overflow: hidden; }
#stage { position: relative; width: 100%; height: 100%; background: transparent; overflow: hidden; }
#img {
  position: absolute;
  left: 50%;
  top: 50%;
  transform-origin: center;
  user-select: none;
  -webkit-user-drag: none;
  image-rendering: auto;
  pointer-events: none;
}

/* ✅ 透明背景棋盘格：只作用于图片 */
#img.checker {
    background-color: #bfbfbf;
    background-image:
        linear-gradient(45deg, rgba(255, 255, 255, .55) 25%, transparent 25%),
        linear-gradient(-45deg, rgba(255, 255, 255, .55) 25%, transparent 25%),
        linear-gradient(45deg, transparent 75%, rgba(255, 255, 255, .55) 75%),
        linear-gradient(-45deg, transparent 75%, rgba(255, 255, 255, .55) 75%);
    background-size: 20px 20px;
    background-position: 0 0, 0 10px, 10px -10px, -10px 0px;
}

/* ✅ cover: 把 WebView2 可能吐出来的上一帧盖住 */
#cover{
  position:absolute;
  inset:0;
  background: transparent; /* 想更“过渡感”可换成 rgba(0,0,0,.12) */
  opacity: 0;
  pointer-events:none;
  transition: opacity .08s linear;
  z-index: 99998;
}
#cover.on{ opacity: 1; }

/* minimap */
#minimap{
  position:absolute;
  right:12px;
  bottom:60px;
  width:220px;
  height:140px;
  background: #222;
  border-radius:8px;
  overflow:hidden;
  z-index:99999;
  user-select:none;
}
#minimap.hide{ display:none; }
#miniWrap{ position:relative; width:100%; height:100%; }
#miniImg{
  width:100%;
  height:100%;
  object-fit:contain;
  pointer-events:none;
}
#miniRect{
  position:absolute;
  left:0;
  top:0;
  border:2px solid #3BA9FF;
  background: Rgba(0,0,0,0);
  box-sizing:border-box;
  border-radius:4px;
  cursor:grab;
}
#miniRect:active{ cursor:grabbing; }
</style>
</head>
<body>
<div id=""stage"">
  <div id=""cover""></div>
  <img id=""img"" src="""" />
</div>

<div id=""minimap"" class=""hide"">
  <div id=""miniWrap"">
    <img id=""miniImg"" src="""" />
    <div id=""miniRect""></div>
  </div>
</div>

<script>
(function () {
  // ====== error capture (no devtools needed) ======
  window.__mv_error = """";
  window.onerror = function (msg, src, line, col, err) {
    window.__mv_error = String(msg || """") + "" @ "" + String(line || 0) + "":"" + String(col || 0);
  };

  var st = { scale: 1, rotate: 0, imgW: 0, imgH: 0, translateX: 0, translateY: 0 };

  var stage = document.getElementById('stage');
  var img = document.getElementById('img');
  var cover = document.getElementById('cover');

  var minimap = document.getElementById('minimap');
  var miniImg = document.getElementById('miniImg');
  var miniRect = document.getElementById('miniRect');
  var miniW = 220, miniH = 140;

  var isDragging = false, dragStartX = 0, dragStartY = 0, dragStartTranslateX = 0, dragStartTranslateY = 0;
  var miniDragging = false, miniStartX = 0, miniStartY = 0, rectStartX = 0, rectStartY = 0;

  // ✅ setImage 用的导航 token，防快速切图乱序
  var nav = 0;

  function showCover(){ cover.classList.add('on'); }
  function hideCover(){ cover.classList.remove('on'); }

  function clamp(v, min, max) { return Math.max(min, Math.min(max, v)); }

  function rotatedSize(w, h, deg) {
    var r = ((deg % 360) + 360) % 360;
    return (r === 90 || r === 270) ? { w: h, h: w } : { w: w, h: h };
  }

  // object-fit: contain content rect inside minimap box
  function getMiniContentRect() {
    var cw = miniW, ch = miniH;
    var iw = st.imgW || 0, ih = st.imgH || 0;
    if (!iw || !ih) return { x: 0, y: 0, w: 0, h: 0 };

    var s = Math.min(cw / iw, ch / ih);
    var w = iw * s;
    var h = ih * s;
    var x = (cw - w) / 2;
    var y = (ch - h) / 2;
    return { x: x, y: y, w: w, h: h };
  }

  // minimap only when image display size overflows stage (no translate trigger)
  function shouldShowMinimap() {
    if (!st.imgW || !st.imgH) return false;

    var rect = stage.getBoundingClientRect();
    var stageW = rect.width || 0;
    var stageH = rect.height || 0;
    if (!stageW || !stageH) return false;

    var rs = rotatedSize(st.imgW, st.imgH, st.rotate);
    var dispW = rs.w * (st.scale || 1);
    var dispH = rs.h * (st.scale || 1);

    var eps = 1.0;
    return dispW > stageW + eps || dispH > stageH + eps;
  }

  // compute viewport rect on image space, then intersect with image bounds
  function calcViewRectOnImage() {
    var stageRect = stage.getBoundingClientRect();
    var vw = stageRect.width || 0;
    var vh = stageRect.height || 0;
    var s = st.scale || 1;

    var imgCx = st.imgW / 2;
    var imgCy = st.imgH / 2;

    var viewCx = imgCx - st.translateX / s;
    var viewCy = imgCy - st.translateY / s;

    var viewW = vw / s;
    var viewH = vh / s;

    var left = viewCx - viewW / 2;
    var top  = viewCy - viewH / 2;

    var x1 = Math.max(0, left);
    var y1 = Math.max(0, top);
    var x2 = Math.min(st.imgW, left + viewW);
    var y2 = Math.min(st.imgH, top + viewH);

    return { left: x1, top: y1, width: Math.max(0, x2 - x1), height: Math.max(0, y2 - y1) };
  }

  function updateMiniRect() {
    if (!shouldShowMinimap()) {
      minimap.classList.add('hide');
      return;
    }
    minimap.classList.remove('hide');

    var cr = getMiniContentRect();
    if (!cr.w || !cr.h) return;

    var vr = calcViewRectOnImage();

    var x = cr.x + (vr.left / st.imgW) * cr.w;
    var y = cr.y + (vr.top  / st.imgH) * cr.h;
    var w = (vr.width  / st.imgW) * cr.w;
    var h = (vr.height / st.imgH) * cr.h;

    // minimum size
    w = Math.max(10, w);
    h = Math.max(10, h);

    // clamp inside content rect
    x = clamp(x, cr.x, cr.x + cr.w - w);
    y = clamp(y, cr.y, cr.y + cr.h - h);

    miniRect.style.left = x + 'px';
    miniRect.style.top = y + 'px';
    miniRect.style.width = w + 'px';
    miniRect.style.height = h + 'px';
  }

  function clampTranslateToBounds() {
    // only meaningful when overflow
    if (!shouldShowMinimap()) {
      st.translateX = 0;
      st.translateY = 0;
      return;
    }

    var rect = stage.getBoundingClientRect();
    var stageW = rect.width || 0;
    var stageH = rect.height || 0;

    var rs = rotatedSize(st.imgW, st.imgH, st.rotate);
    var dispW = rs.w * (st.scale || 1);
    var dispH = rs.h * (st.scale || 1);

    // how far can center move before empty space shows
    var maxX = Math.max(0, (dispW - stageW) / 2);
    var maxY = Math.max(0, (dispH - stageH) / 2);

    st.translateX = clamp(st.translateX, -maxX, maxX);
    st.translateY = clamp(st.translateY, -maxY, maxY);
  }

  function apply() {
    clampTranslateToBounds();

    var tx = st.translateX, ty = st.translateY;
    img.style.transform =
      'translate(calc(-50% + ' + tx + 'px), calc(-50% + ' + ty + 'px)) ' +
      'scale(' + st.scale + ') ' +
      'rotate(' + st.rotate + 'deg)';

    // hide rect if rotated (avoid misleading until full rotate mapping)
    if ((st.rotate % 360 + 360) % 360 !== 0) {
      minimap.classList.add('hide');
    } else {
      updateMiniRect();
    }

    updateCheckerGrid();
    //img.classList.add(""checker"");

  }

    function updateCheckerGrid() {
                  if (!img.classList.contains(""checker"")) return;

                  var base = 20;

                  var s = st.scale || 1;
                  var g = base / s;

                  var h = g / 2;

                  img.style.backgroundSize = g + ""px "" + g + ""px"";
                  img.style.backgroundPosition = [
                      ""0px 0px"",
                      ""0px "" + h + ""px"",
                      h + ""px "" + -h + ""px"",
                      -h + ""px 0px""
                  ].join("", "");
              }

  function fit() {
    var rect = stage.getBoundingClientRect();
    var s = rotatedSize(st.imgW, st.imgH, st.rotate);
    if (!rect.width || !rect.height || !s.w || !s.h) return;

    var sx = rect.width / s.w;
    var sy = rect.height / s.h;

    st.scale = Math.min(sx, sy);
    st.translateX = 0;
    st.translateY = 0;
    apply();
  }

  function zoomBy(f) {
    st.scale = clamp(st.scale * f, 0.05, 50);
    apply();
  }

  function rotateBy(deg) {
    st.rotate = (st.rotate + deg) % 360;
    apply();
  }

  // drag main view only when overflow
  stage.addEventListener('mousedown', function (e) {
    if (!shouldShowMinimap()) return;

    isDragging = true;
    dragStartX = e.clientX;
    dragStartY = e.clientY;
    dragStartTranslateX = st.translateX;
    dragStartTranslateY = st.translateY;
    e.preventDefault();
  });

  window.addEventListener('mousemove', function (e) {
    if (miniDragging) {
      var dxm = e.clientX - miniStartX;
      var dym = e.clientY - miniStartY;

      var w = miniRect.getBoundingClientRect().width;
      var h = miniRect.getBoundingClientRect().height;

      var cr = getMiniContentRect();
      if (!cr.w || !cr.h) return;

      var x = clamp(rectStartX + dxm, cr.x, cr.x + cr.w - w);
      var y = clamp(rectStartY + dym, cr.y, cr.y + cr.h - h);

      miniRect.style.left = x + 'px';
      miniRect.style.top = y + 'px';

      var cx = (x + w / 2 - cr.x) / cr.w;
      var cy = (y + h / 2 - cr.y) / cr.h;

      var centerImgX = clamp(cx, 0, 1) * st.imgW;
      var centerImgY = clamp(cy, 0, 1) * st.imgH;

      // 方向修正：拖动视口框相当于移动视口，图片平移方向相反
      st.translateX = -(centerImgX - st.imgW / 2) * st.scale;
      st.translateY = -(centerImgY - st.imgH / 2) * st.scale;

      apply();
      return;
    }

    if (!isDragging) return;

    st.translateX = dragStartTranslateX + (e.clientX - dragStartX);
    st.translateY = dragStartTranslateY + (e.clientY - dragStartY);
    apply();
  });

  window.addEventListener('mouseup', function () {
    isDragging = false;
    miniDragging = false;
  });

  miniRect.addEventListener('mousedown', function (e) {
    if (!shouldShowMinimap()) return;
    if ((st.rotate % 360 + 360) % 360 !== 0) return;

    miniDragging = true;
    miniStartX = e.clientX;
    miniStartY = e.clientY;
    rectStartX = parseFloat(miniRect.style.left || '0');
    rectStartY = parseFloat(miniRect.style.top  || '0');
    e.preventDefault();
    e.stopPropagation();
  });

  // wheel zoom inside webview as a fallback
  stage.addEventListener('wheel', function (e) {
    e.preventDefault();
    if (e.deltaY < 0) zoomBy(1.15);
    else zoomBy(1 / 1.15);
  }, { passive: false });

function shouldFitAtOpen() {
              var rect = stage.getBoundingClientRect();
              var stageW = rect.width || 0;
              var stageH = rect.height || 0;
              if (!stageW || !stageH) return true; // 舞台没量出来，保险起见走 fit

              // 注意：考虑旋转后的尺寸
              var s = rotatedSize(st.imgW, st.imgH, st.rotate);
              if (!s.w || !s.h) return true;

              // 只要任一方向超出，就需要 fit（=缩小）
              return s.w > stageW || s.h > stageH;
          }

  // ✅ 单页切图 API：只换 img.src，不导航
  function setImage(url, miniUrl, token) {
  // ✅ 传了 token，就用 token 作为“唯一序号”
  if (typeof token === 'number' && Number.isFinite(token)) {
    nav = token;
  } else {
    nav = nav + 1;
  }
  var my = nav;

  showCover();

  img.onload = null;
  img.onerror = null;

  // ✅ 更新 minimap
  if (miniImg) miniImg.src = (miniUrl || url || """");

  img.onload = function () {
    if (my !== nav) return;

    st.imgW = img.naturalWidth || 0;
    st.imgH = img.naturalHeight || 0;

    // ✅ 大图才 fit，小图直接 1:1
    if (shouldFitAtOpen()) {
        fit();
    } else {
        st.scale = 1;
        st.translateX = 0;
        st.translateY = 0;
        apply();
    }

    requestAnimationFrame(function () {
      if (my !== nav) return;

      hideCover();

      if (window.chrome && chrome.webview) {
        chrome.webview.postMessage({ type: 'image-ready', nav: my });
      }
    });
  };

  img.onerror = function () {
    if (my !== nav) return;
    hideCover();
  };

  img.src = (url || """");
}

  window.__mv = {
    fit: fit,
    zoomIn: function () { zoomBy(1.15); },
    zoomOut: function () { zoomBy(1 / 1.15); },
    rotateLeft: function () { rotateBy(-90); },
    rotateRight: function () { rotateBy(90); },
    getError: function () { return window.__mv_error || """"; },
    clearImage: function () {
      nav++;              // 让所有在途 onload 失效
      showCover();        // 直接盖住
      img.onload = null;
      img.onerror = null;
      img.src = '';       // 关键：断开上一张图
      st.imgW = 0;
      st.imgH = 0;
    },

    actual: function () { st.scale = 1; st.translateX = 0; st.translateY = 0; apply(); },
    resetPan: function () { st.translateX = 0; st.translateY = 0; apply(); },
    stopDrag: function () { isDragging = false; miniDragging = false; },
    setChecker: function (on) {
                    img.classList.toggle(""checker"", !!on);
                },
                toggleChecker: function () {
                    img.classList.toggle(""checker"");
                    return img.classList.contains(""checker"");
                },
    // 单页切图
    setImage: setImage
  };

  // initial apply for empty state
  apply();
})();
</script>
</body>
</html>";

        // ✅ 标记是否正在释放资源
        private bool _isDisposed = false;

        // ✅ 标记是否正在释放资源（线程安全）
        private int _isDisposingFlag = 0;

        /// <summary>
        /// Window that contains this control, captured on Loaded; its state and mouse events feed
        /// the minimize handling and the drag-out monitor.
        /// </summary>
        private Window? _hostWindow;
        /// <summary>
        /// Element named RootGrid looked up in the host window on Loaded and cleared on Unloaded.
        /// </summary>
        private FrameworkElement? _rootGrid;

        /// <summary>
        /// Created on the first drag start and reused afterwards; ticks every 50 ms while a left
        /// press that began over the web view is held.
        /// </summary>
        private DispatcherTimer? _dragMonitorTimer;
        /// <summary>
        /// Set when a left press starts over the web view; cleared on release, when the monitor
        /// sees the button up, when a drag-out starts and when that drag-out ends.
        /// </summary>
        private bool _isDraggingImage;
        /// <summary>
        /// True once the cursor has left the window during a held press, so a later tick returns at
        /// once and no second drag-out starts.
        /// </summary>
        private bool _dragOutStarted;

        /// <summary>
        /// One helper shared by all instances; read on every image switch to decide whether the
        /// checkerboard is shown.
        /// </summary>
        private static IniFileHelper _iniFileHelper = new IniFileHelper();

        /// <summary>
        /// Window hooks are attached on Loaded rather than here because Window.GetWindow can only
        /// find the window once the control sits in its tree.
        /// </summary>
        public WebViewImage()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Makes text safe inside a single-quoted JavaScript literal, as used by the setImage call.
        /// Backslashes are doubled first so the backslashes added for quotes and line breaks are
        /// not doubled again; for example the text it's becomes it\'s. Null or empty input gives
        /// the empty string.
        /// </summary>
        static string EscapeJsString(string s)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;

            return s
                .Replace("\\", "\\\\")
                .Replace("'", "\\'")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n");
        }

        // ==========================================================
        // ✅ 外部统一清空接口
        //    - 确保 WebView2 存在且可访问
        //    - 执行 JS clearImage
        //    - 清空 ImagePath（避免异常关/二次任务误判）
        // ==========================================================
        public async Task ClearAsync()
        {
            // 兜底：释放流程已启动则不再操作
            if (IsDisposing())
                return;

            // 确保 WebView2 初始化完成
            await EnsureWebView2WithTempUserDataAsync();

            // Null when WebView2 could not be set up; nothing is cleared then and ImagePath keeps
            // its value.
            var core = PART_WebView.CoreWebView2;
            if (core == null)
                return;

            // Fit runs before clearImage because fit needs the old natural size, which clearImage
            // sets to zero; in the other order fit would return without touching scale or pan.
            await FitAsync();
            // 执行前端清空逻辑
            await core.ExecuteScriptAsync("window.__mv && window.__mv.clearImage();");

            // An empty path makes StartDragOutFile return early, so no drag-out can start for the
            // cleared image.
            ImagePath = "";
        }

        // ==========================================================
        // ✅ 单页原地切图：替代 NavigateAsync(imgUrl)
        // ==========================================================
        public async Task ApplyImagePathAsync(string path)
        {
            // Any exception in the switch, including one from WebView2 setup or script execution,
            // is logged by the catch below instead of reaching the caller.
            try
            {
                // 兜底处理
                if (IsDisposing())
                    return;

                // Blank input is ignored and leaves the current image and ImagePath untouched.
                if (string.IsNullOrWhiteSpace(path))
                    return;

                // ImagePath changes before WebView2 is ready, so the drag-out file follows the
                // requested path even if the switch later times out or returns early.
                ImagePath = path;

                // 兜底：释放流程已启动则不再操作
                if (IsDisposing())
                    return;

                await EnsureWebView2WithTempUserDataAsync();

                var core = PART_WebView.CoreWebView2;
                if (core == null)
                    return;

                // A path with no folder or no file part, such as a bare drive root, is dropped by
                // the check below.
                var dir = Path.GetDirectoryName(path);
                var fileName = Path.GetFileName(path);
                if (string.IsNullOrWhiteSpace(dir) || string.IsNullOrWhiteSpace(fileName))
                    return;

                // 2) 切目录：换映射到这个目录（同目录切图不会触发任何网络请求）
                if (!string.Equals(_mappedDir, dir, StringComparison.OrdinalIgnoreCase))
                {
                    // The old host mapping is removed before the new one is made; any failure
                    // there is swallowed so the switch goes on.
                    if (!string.IsNullOrWhiteSpace(_mappedHost))
                    {
                        try { core.ClearVirtualHostNameToFolderMapping(_mappedHost); } catch { }
                    }

                    // Example: the first folder gets host app1 and a second folder app2; going
                    // back to the first folder later maps it again under a new number, app3, since
                    // only the current folder is remembered.
                    _hostSeq++;
                    _mappedHost = $"app{_hostSeq}";
                    _mappedDir = dir;
                    // Recorded before the handler is hooked and the mapping is set, so a request
                    // arriving right after finds its folder.
                    _hostDirMap[_mappedHost] = dir;

                    // Hooks the resource handler on the first folder change only; later calls
                    // return at once.
                    EnsureWebResourceHooked(core);

                    // Maps the host to the folder with access allowed; requests to the same host
                    // also pass through the WebResourceRequested handler, which answers from
                    // _hostDirMap.
                    core.SetVirtualHostNameToFolderMapping(
                        _mappedHost,
                        dir,
                        Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
                }

                // 3) ✅ 先生成本次导航/切图的 token，并写进 URL（关键：缓存隔离）
                _navToken++;
                // Token for this switch; it goes into the URL and into setImage, and the message
                // handler completes the wait only for a reply whose nav equals the current
                // _navToken.
                var myNav = _navToken;

                // Escapes the name for a URL path; the resource handler reverses it with
                // UnescapeDataString. Example: file a b.png with token 4 on host app2 gives path
                // a%20b.png and query v=4.
                var fileNameEsc = Uri.EscapeDataString(fileName);
                // The query differs on every switch, so even the same file gets a new URL each
                // time; the handler ignores it because it reads only the path.
                var thisUrl = $"https://{_mappedHost}/{fileNameEsc}?v={myNav}";

                // The minimap shows the same URL as the main image.
                var miniUrl = thisUrl;
                // Transparent so whatever lies behind the control shows around the image, matching
                // the page's transparent background.
                PART_WebView.DefaultBackgroundColor = System.Drawing.Color.Transparent;

                // Reapplied on every switch; with IsZoomControlEnabled off, zoom gestures are left
                // to the page's own wheel handler.
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsZoomControlEnabled = false;

                // 4) 只第一次导入模板（之后永不 NavigateToString 了）
                if (!_pageInited)
                {
                    // Set before navigating so a second call arriving while the page loads skips
                    // this block and awaits the same _pageLoaded task.
                    _pageInited = true;
                    var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // Completes on the first NavigationCompleted; later navigations call
                    // TrySetResult on a finished source and change nothing. The handler stays
                    // attached.
                    core.NavigationCompleted += (_, _) => loaded.TrySetResult(true);
                    _pageLoaded = loaded.Task;
                    core.NavigateToString(HTML_TEMPLATE);
                }

                // NavigateToString is asynchronous: setImage needs the template's script, so every
                // switch waits until the page has loaded (at once after the first).
                await _pageLoaded!;

                // 5) ✅ 用 image-ready 等“onload（指定 nav）”，不要用 NavigationCompleted
                var imageReadyTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _imageReadyTcs = imageReadyTcs;
                // A fresh completion source is created for each switch before the script runs, so
                // a quick image-ready reply cannot hit a source that does not exist yet. This call
                // awaits its own source: a later switch replaces the field, and this one then times
                // out instead of waiting on the newer image.
                EnsureWebMessageHooked(core);

                // Both URLs are escaped for the single-quoted literals in the script below; the
                // token is a plain integer and goes in unquoted.
                var jsUrl = EscapeJsString(thisUrl);
                var jsMini = EscapeJsString(miniUrl);

                // 6) ✅ 切图：把 token 一起传进去，JS 按 token 做唯一序号（一致了）
                if (IsDisposing())
                    return;

                // The template page has loaded (awaited above), so window.__mv exists; the
                // "window.__mv &&" guard only makes the call a no-op if that navigation failed.
                await core.ExecuteScriptAsync(
                    $"window.__mv && window.__mv.setImage('{jsUrl}','{jsMini}', {myNav});");

                // 7) 等“本次图片 onload”完成
                var timeoutTask = Task.Delay(3000);
                // Waits at most 3000 ms for image-ready. On timeout the method returns without
                // applying the checkerboard setting, leaving the page as it is.
                var done = await Task.WhenAny(imageReadyTcs.Task, timeoutTask);
                if (done == timeoutTask)
                {
                    return;
                }

                // The checkerboard setting is read from the ini file on every switch, so a config
                // change shows on the next image.
                await SetImageBackgroundAsync(); // 设置棋盘背景

                if (IsDisposing())
                    return;

                // The source has already completed here, so this await returns at once; a
                // cancelled source never gets this far, because MarkDisposing raises the flag
                // checked just above before cancelling.
                await imageReadyTcs.Task;

                if (IsDisposing())
                    return;
            }
            catch (Exception ex)
            {
                // Logged and swallowed; callers get a completed task even when the switch failed.
                LogHelper.AddLog("=========异常完成错误信息");
                LogHelper.AddLog(ex);
            }
        }


        // 在 EnsureWebView2WithTempUserDataAsync() 之后、第一次 NavigateToString 之前调用
        private void EnsureWebResourceHooked(CoreWebView2 core)
        {
            // The flag makes the filter and handler attach once per control although every folder
            // change calls this.
            if (_webResHooked)
                return;

            _webResHooked = true;

            // Intercepts every https request the page makes, in all resource contexts; the handler
            // itself picks out the app hosts.
            core.AddWebResourceRequestedFilter("https://*/*", CoreWebView2WebResourceContext.All);

            // Kept in a field so DisposeAsync can detach the same delegate.
            _webResHandler = (_, e) =>
            {
                // After disposal has started, requests get no custom response and no deferral is
                // taken.
                if (IsDisposing())
                    return;

                // ✅ 延迟响应，让响应能异步回来，不阻塞答复
                var deferral = e.GetDeferral();

                // Every exit from this block, including the early returns below, reaches the
                // finally that completes the deferral; a request left without a response then
                // proceeds as WebView2 would handle it by default.
                try
                {
                    var uri = new Uri(e.Request.Uri);
                    // Requests to hosts not starting with app are left alone.
                    if (!uri.Host.StartsWith("app", StringComparison.OrdinalIgnoreCase))
                        return;

                    // A host missing from the map, or mapped to a blank folder, gets no response
                    // from here.
                    if (!_hostDirMap.TryGetValue(uri.Host, out var dir) || string.IsNullOrWhiteSpace(dir))
                        return;

                    // Reverses the escaping done when the URL was built; the token query is not
                    // part of AbsolutePath. Example: path /a%20b.png becomes a b.png and is joined
                    // to the mapped folder.
                    var relative = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
                    var fullPath = System.IO.Path.Combine(dir, relative);

                    // ✅ 文件没了：返回 404，直接异步结束
                    if (!System.IO.File.Exists(fullPath))
                    {
                        // A missing file gets a plain-text 404 marked no-store. The image then
                        // fails, the page's onerror only removes the cover and posts nothing, so
                        // ApplyImagePathAsync ends on its 3 s timeout.
                        var msg = new MemoryStream(System.Text.Encoding.UTF8.GetBytes("404"));
                        e.Response = core.Environment.CreateWebResourceResponse(
                            msg,
                            404,
                            "Not Found",
                            "Content-Type: text/plain; charset=utf-8\r\nCache-Control: no-store\r\n");
                        return;
                    }

                    // ✅ SVG 强制 image/svg+xml
                    var ext = System.IO.Path.GetExtension(fullPath).ToLowerInvariant();

                    // Content type by lower-cased extension. Example: photo.JPG lowers to .jpg and
                    // is sent as image/jpeg, while .webp or .bmp falls through to
                    // application/octet-stream.
                    string ct = ext == ".svg" ? "image/svg+xml" :
                                ext == ".gif" ? "image/gif" :
                                ext == ".png" ? "image/png" :
                                (ext == ".jpg" || ext == ".jpeg") ? "image/jpeg" :
                                "application/octet-stream";

                    // Opened with FileShare.ReadWrite so a file another program holds open for
                    // writing can still be read; the stream is handed to the response and not
                    // disposed here.
                    var fs = new FileStream(
                        fullPath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.ReadWrite);

                    // Every served file is marked no-store; together with the changing query this
                    // keeps each switch reading the file from disk rather than from a cached copy.
                    e.Response = core.Environment.CreateWebResourceResponse(
                        fs,
                        200,
                        "OK",
                        "Content-Type: " + ct + "\r\nCache-Control: no-store\r\n");
                }
                catch (Exception ex)
                {
                    // Errors such as a file vanishing between the existence check and the open are
                    // logged; the request then continues without a custom response.
                    LogHelper.AddLog("[WV2] WebResourceRequested 异常: " + ex.Message);
                }
                finally
                {
                    deferral.Complete();
                }
            };
            core.WebResourceRequested += _webResHandler;
        }

        // 在 EnsureWebView2WithTempUserDataAsync() 之后调用一次
        private void EnsureWebMessageHooked(CoreWebView2 core)
        {
            // Attached once per control; the handler reads _imageReadyTcs and _navToken when a
            // message arrives, so it always serves the most recent switch.
            if (_webMsgHooked) return;
            _webMsgHooked = true;

            _webMsgHandler = (_, e) =>
            {
                if (IsDisposing()) return;

                try
                {
                    // The page posts an object, so this is its JSON text, for example type
                    // image-ready and nav 7 with no spaces between keys and values; the checks
                    // below search that text directly instead of parsing it.
                    var json = e.WebMessageAsJson ?? string.Empty;

                    // 只处理 type=image-ready
                    if (!json.Contains("\"type\":\"image-ready\"", StringComparison.OrdinalIgnoreCase))
                        return;

                    // 匹配 nav（防串页/防过期）；没有 nav 就直接认为结束
                    const string navKey = "\"nav\":";
                    int k = json.IndexOf(navKey, StringComparison.OrdinalIgnoreCase);
                    // A message with no nav field completes the current wait whatever switch it
                    // came from.
                    if (k < 0)
                    {
                        _imageReadyTcs?.TrySetResult(true);
                        return;
                    }

                    // Reads the digits right after the key. Example: for nav 12 the scan covers
                    // the two digits, stops at the closing brace and parses 12; if no digit
                    // follows the key, TryParse fails and the message is ignored.
                    int s = k + navKey.Length;
                    int p = s;
                    while (p < json.Length && char.IsDigit(json[p])) p++;
                    if (!int.TryParse(json.Substring(s, p - s), out int nav2))
                        return;

                    // 过期的 image-ready 丢弃
                    if (nav2 == _navToken)
                        _imageReadyTcs?.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    // Failures are logged; the pending wait then ends on its timeout.
                    LogHelper.AddLog("========================", ex);
                }
            };

            core.WebMessageReceived += _webMsgHandler;
        }

        /// <summary>
        /// True only after the first ApplyImagePathAsync has started loading the page; a successful
        /// PrewarmAsync alone creates the WebView2 core but leaves this false.
        /// </summary>
        public bool IsPrewarmed => PART_WebView?.CoreWebView2 != null && _pageInited;

        /// <summary>
        /// Creates the WebView2 core ahead of the first image. Returns true when already prewarmed
        /// or when setup succeeds, and false when it fails or is cancelled; those exceptions are
        /// logged, not thrown.
        /// </summary>
        public async Task<bool> PrewarmAsync()
        {
            if (IsPrewarmed)
                return IsPrewarmed;

            try
            {
                await EnsureWebView2WithTempUserDataAsync();
                return true;
            }
            catch (OperationCanceledException)
            {
                LogHelper.AddLog("[WebViewImage] 预热操作被取消");
            }
            catch (Exception ex)
            {
                LogHelper.AddLog("[WebViewImage] WebView2 预热失败: " + ex.Message);
            }
            return false;
        }

        // ==========================================================
        // ✅ 关闭时的清理
        // ==========================================================
        public async Task DisposeAsync()
        {
            // ✅ 标记开始释放（最先设置，阻止所有后续操作）
            MarkDisposing();

            try
            {
                LogHelper.AddLog("[WebViewImage] 开始清理资源（不调用 Stop）...");

                // The request filter is removed first so new requests stop reaching the handler;
                // each handler is then detached using the same delegate stored when it was
                // attached.
                var core = PART_WebView?.CoreWebView2;
                if (core != null)
                {
                    // 1) 先移除资源过滤器和事件，防止继续处理请求
                    try
                    {
                        // A failure here is logged and the handler removal below still runs.
                        core.RemoveWebResourceRequestedFilter("https://*/*", CoreWebView2WebResourceContext.All);
                        LogHelper.AddLog("[WebViewImage] 资源过滤器已移除");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.AddLog("移除过滤器失败: " + ex.Message);
                    }

                    if (_webResHandler != null)
                    {
                        core.WebResourceRequested -= _webResHandler;
                        _webResHandler = null;
                    }

                    if (_webMsgHandler != null)
                    {
                        core.WebMessageReceived -= _webMsgHandler;
                        _webMsgHandler = null;
                    }
                }


                // 等待一小段时间让操作完成
                await Task.Delay(100);

                LogHelper.AddLog("[WebViewImage] 清理完成（未调用 Stop）");
            }
            catch (Exception ex)
            {
                LogHelper.AddLog("清理异常: " + ex.Message);
            }
        }

        /// <summary>
        /// Raises the flag checked throughout the control, then cancels any pending image wait so a
        /// running ApplyImagePathAsync stops waiting for image-ready. The flag goes first so the
        /// woken call sees IsDisposing and returns. DisposeAsync calls this too; repeating it
        /// changes nothing, since the flag is already 1 and the source already cancelled.
        /// </summary>
        public void MarkDisposing()
        {
            // ✅ 原子设置为 1（原子操作）
            System.Threading.Interlocked.Exchange(ref _isDisposingFlag, 1);

            // ✅ 取消正在等待的任务
            _imageReadyTcs?.TrySetCanceled();
        }

        // ==========================================================
        // ✅ 辅助方法：检查是否正在释放
        // ==========================================================
        private bool IsDisposing()
        {
            // ✅ 读取时使用普通读取（Interlocked.CompareExchange 的简便用法）
            return System.Threading.Interlocked.CompareExchange(ref _isDisposingFlag, 0, 0) == 1;
        }

        /// <summary>
        /// Each page command first makes sure the core exists, then calls one window.__mv function;
        /// before the template page has loaded, the guard in the script turns the call into a
        /// no-op. Each zoom step multiplies the scale by 1.15 or divides by it, clamped by the page
        /// to 0.05 to 50, so 1 becomes 1.15 and then 1.3225.
        /// </summary>
        public async Task ZoomInAsync()
        {
            await EnsureWebView2WithTempUserDataAsync();
            var core = PART_WebView.CoreWebView2;
            if (core == null) return;
            await core.ExecuteScriptAsync("window.__mv && window.__mv.zoomIn();");
        }

        public async Task ZoomOutAsync()
        {
            await EnsureWebView2WithTempUserDataAsync();
            var core = PART_WebView.CoreWebView2;
            if (core == null) return;
            await core.ExecuteScriptAsync("window.__mv && window.__mv.zoomOut();");
        }

        /// <summary>
        /// Fit picks the largest scale at which the rotated image fits the stage on both axes and
        /// re-centres it. Example: a 4000 by 3000 image in an 800 by 600 stage gets scale 0.2;
        /// rotated 90 degrees it gets min(800/3000, 600/4000) = 0.15.
        /// </summary>
        public async Task FitAsync()
        {
            await EnsureWebView2WithTempUserDataAsync();
            var core = PART_WebView.CoreWebView2;
            if (core == null) return;
            await core.ExecuteScriptAsync("window.__mv && window.__mv.fit();");
        }

        /// <summary>
        /// Sets scale 1 and removes panning; apply then re-clamps the pan for the new size.
        /// </summary>
        public async Task ActualSizeAsync()
        {
            await EnsureWebView2WithTempUserDataAsync();
            var core = PART_WebView.CoreWebView2;
            if (core == null) return;
            await core.ExecuteScriptAsync("window.__mv && window.__mv.actual();");
        }

        /// <summary>
        /// Rotation moves in 90-degree steps kept between -270 and 270 by the page's modulo; while
        /// rotated the minimap is hidden.
        /// </summary>
        public async Task RotateLeftAsync()
        {
            await EnsureWebView2WithTempUserDataAsync();
            var core = PART_WebView.CoreWebView2;
            if (core == null) return;
            await core.ExecuteScriptAsync("window.__mv && window.__mv.rotateLeft();");
        }

        public async Task RotateRightAsync()
        {
            await EnsureWebView2WithTempUserDataAsync();
            var core = PART_WebView.CoreWebView2;
            if (core == null) return;
            await core.ExecuteScriptAsync("window.__mv && window.__mv.rotateRight();");
        }

        /// <summary>
        /// Centres the image without changing scale or rotation.
        /// </summary>
        public async Task ResetPanAsync()
        {
            await EnsureWebView2WithTempUserDataAsync();
            var core = PART_WebView.CoreWebView2;
            if (core == null) return;
            await core.ExecuteScriptAsync("window.__mv && window.__mv.resetPan();");
        }

        // ==============================
        // ✅ 内部停止拖动
        // ==============================
        private async Task StopDragAsync()
        {
            // Ends any pan or minimap drag on the page, which otherwise ends only on a mouseup the
            // page itself receives; the drag monitor calls this when the cursor leaves the window.
            await EnsureWebView2WithTempUserDataAsync();
            var core = PART_WebView.CoreWebView2;
            if (core == null) return;

            await core.ExecuteScriptAsync("window.__mv && window.__mv.stopDrag();");
        }

        // ==============================
        // ✅ 棋盘背景设置
        // ==============================
        private async Task SetImageBackgroundAsync()
        {
            // GridBackground in section BasisConfig, default false, chooses whether the page draws
            // the checkerboard behind the image. The page sizes the checker cell as 20 divided by
            // the scale, so at scale 2 a 10-pixel cell still shows as 20 screen pixels.
            await EnsureWebView2WithTempUserDataAsync();
            var core = PART_WebView.CoreWebView2;
            if (core == null) return;

            //根据配置切换背景
            if (_iniFileHelper.ReadBool("BasisConfig", "GridBackground", false))
            {
                await core.ExecuteScriptAsync("window.__mv && window.__mv.setChecker(true);");
            }
            else
            {
                await core.ExecuteScriptAsync("window.__mv && window.__mv.setChecker(false);");
            }

        }

        // ==============================
        //  截图
        // ==============================
        public async Task<System.Windows.Media.Imaging.BitmapSource?> CaptureBitmapAsync()
        {
            // Captures what the WebView2 currently shows rather than the source file, so zoom,
            // rotation, cover and minimap appear in the result.
            await EnsureWebView2WithTempUserDataAsync();
            var core = PART_WebView.CoreWebView2;
            if (core == null) return null;

            var ms = new MemoryStream();
            try
            {
                // PNG
                await core.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, ms);
                // Rewound so the decoder reads the PNG from its start.
                ms.Position = 0;

                // OnLoad decodes everything now, so the stream can be disposed in the finally
                // while the returned frame stays usable.
                var decoder = new System.Windows.Media.Imaging.PngBitmapDecoder(
                    ms,
                    System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);

                var frame = decoder.Frames[0];
                // Frozen so the bitmap can be used from other threads.
                frame.Freeze();
                return frame;
            }
            finally
            {
                ms?.Dispose();
            }
        }


        /// <summary>
        /// Hooks the host window each time the control is loaded; OnUnloaded removes the same
        /// handlers.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _hostWindow = Window.GetWindow(this);
            if (_hostWindow != null)
            {
                _hostWindow.StateChanged += HostWindow_StateChanged;
                _hostWindow.PreviewMouseLeftButtonDown += Window_PreviewMouseLeftButtonDown;
                _hostWindow.PreviewMouseLeftButtonUp += Window_PreviewMouseLeftButtonUp;
                _rootGrid = _hostWindow.FindName("RootGrid") as FrameworkElement;
            }
        }
        /// <summary>
        /// Detaches from the window and stops the monitor so a held press cannot start a drag-out
        /// after unload.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_hostWindow == null)
                return;

            _hostWindow.StateChanged -= HostWindow_StateChanged;
            _hostWindow.PreviewMouseLeftButtonDown -= Window_PreviewMouseLeftButtonDown;
            _hostWindow.PreviewMouseLeftButtonUp -= Window_PreviewMouseLeftButtonUp;

            StopDragMonitor();
            _hostWindow = null;
            _rootGrid = null;
        }

        /// <summary>
        /// While minimized the web view is hidden and ignores hit testing; any other window state
        /// restores both.
        /// </summary>
        private async void HostWindow_StateChanged(object? sender, EventArgs e)
        {
            if (_hostWindow == null)
                return;

            // ✅ 关键：最小化时先禁用命中测试
            if (_hostWindow.WindowState == WindowState.Minimized)
            {
                PART_WebView.IsHitTestVisible = false;
                PART_WebView.Visibility = Visibility.Hidden;
                return;
            }

            // 恢复时再打开
            PART_WebView.Visibility = Visibility.Visible;
            PART_WebView.IsHitTestVisible = true;
        }

        /// <summary>
        /// Only a press inside the web view's bounds, while it is visible and hit-testable, starts
        /// the monitor; presses elsewhere in the window are ignored.
        /// </summary>
        private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsMouseOverWebView()) return;

            _isDraggingImage = true;
            _dragOutStarted = false;

            StartDragMonitor();
        }

        /// <summary>
        /// Any left release the window sees ends the monitor, wherever the press started.
        /// </summary>
        private void Window_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // 注意：窗口正常结束拖拽后会收到 up
            _isDraggingImage = false;
            _dragOutStarted = false;
            StopDragMonitor();
        }

        /// <summary>
        /// The timer is created once and reused; calling Start on a running timer keeps it running.
        /// </summary>
        private void StartDragMonitor()
        {
            if (_dragMonitorTimer == null)
            {
                _dragMonitorTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(50)
                };
                _dragMonitorTimer.Tick += DragMonitorTimer_Tick;
            }
            _dragMonitorTimer.Start();
        }

        private void StopDragMonitor()
        {
            _dragMonitorTimer?.Stop();
        }

        /// <summary>
        /// Each tick: if the left button is up, monitoring ends; if it is still held and the cursor
        /// is outside the window, the page drag is stopped, the view is refit and a file drag-out
        /// starts.
        /// </summary>
        private void DragMonitorTimer_Tick(object? sender, EventArgs e)
        {
            if (_dragOutStarted) return;

            // ✅ 关键：左键已经松开（无论在不在窗口内都会被触发）
            // 这样即使你在另一个窗口/外部松开，也会自动停止监控
            if ((GetAsyncKeyState(VK_LBUTTON) & 0x8000) == 0)
            {
                // Stops the timer once the release is seen, even when it happened over another
                // window and no button-up reached this one.
                StopDragMonitor();
                _isDraggingImage = false;
                return;
            }

            // ✅ 只有在“用户一直按着左键且先按下拖动”的前提下，
            //    鼠标从窗口内移动到窗口外，才触发拖出
            if (IsMouseOutsideWindow())
            {
                StopDragMonitor();

                // Neither this call nor FitAsync below is awaited, so both are only started before
                // the drag-out begins.
                StopDragAsync();    //先取消拖动状态

                FitAsync();

                _isDraggingImage = false;
                // Guards against a second drag-out from a later tick; StartDragOutFile clears it
                // again in its finally.
                _dragOutStarted = true;

                LogHelper.AddLog("触发文件拖出");
                StartDragOutFile();
            }
        }

        /// <summary>
        /// The position is in the web view's own coordinates, so inside means 0 to ActualWidth and
        /// 0 to ActualHeight, edges included.
        /// </summary>
        private bool IsMouseOverWebView()
        {
            if (PART_WebView.Visibility != Visibility.Visible || !PART_WebView.IsHitTestVisible)
                return false;

            var p = Mouse.GetPosition(PART_WebView);
            return p.X >= 0 && p.Y >= 0 &&
                   p.X <= PART_WebView.ActualWidth &&
                   p.Y <= PART_WebView.ActualHeight;
        }

        /// <summary>
        /// Compares the cursor in screen pixels with the window content's screen rectangle. Any
        /// exception, a missing window or missing content counts as inside, so no drag-out starts
        /// then.
        /// </summary>
        private bool IsMouseOutsideWindow()
        {
            if (_hostWindow == null)
                return false;

            try
            {
                if (!GetCursorPos(out var pt))
                    return false;

                var frameworkElement = _hostWindow.Content as FrameworkElement;
                if (frameworkElement == null)
                    return false;

                // 获取窗口内容区域的 DPI 缩放比例
                var source = PresentationSource.FromVisual(frameworkElement);
                double dpiX = 1.0, dpiY = 1.0;

                if (source != null)
                {
                    // M11 and M22 are the horizontal and vertical device scale factors; 1.0 is
                    // kept when there is no presentation source.
                    dpiX = source.CompositionTarget.TransformToDevice.M11;
                    dpiY = source.CompositionTarget.TransformToDevice.M22;
                }

                // PointToScreen gives device pixels, the same unit as the cursor position and the
                // scaled size below.
                var topLeft = frameworkElement.PointToScreen(new Point(0, 0));

                // 将窗口内容区域的逻辑尺寸转换为物理像素
                var width = frameworkElement.ActualWidth * dpiX;
                // Example: content of 800 by 600 at 150 percent scaling measures 1200 by 900
                // pixels.
                var height = frameworkElement.ActualHeight * dpiY;

                var x = pt.X - topLeft.X;
                var y = pt.Y - topLeft.Y;

                const double extraRight = 8.0;
                const double extraBottom = 8.0;

                // An 8-pixel margin on every side still counts as inside. Example: with width
                // 1200, x of 1207 is inside and 1209 is outside; x of -9 is outside.
                return !(x >= -extraBottom &&
                         y >= -extraBottom &&
                         x <= width + extraRight &&
                         y <= height + extraBottom);
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Offers ImagePath as a file drop with Copy as the only allowed effect; nothing starts
        /// when the path is blank or the file no longer exists. DoDragDrop returns only when the
        /// drop ends, and any exception it throws is swallowed.
        /// </summary>
        private void StartDragOutFile()
        {
            if (string.IsNullOrWhiteSpace(ImagePath) || !System.IO.File.Exists(ImagePath))
                return;

            try
            {
                var data = new DataObject(DataFormats.FileDrop, new[] { ImagePath });

                System.Windows.DragDrop.DoDragDrop(PART_WebView, data, System.Windows.DragDropEffects.Copy);
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                // DoDragDrop 结束后清状态，避免残留
                _isDraggingImage = false;
                _dragOutStarted = false;
            }
        }
        /// <summary>
        /// One profile slot for the whole process, shared by every instance and acquired on the
        /// first WebView2 setup.
        /// </summary>
        private static WebView2ProfileSlots.SlotHandle? s_processSlot = null;

        /// <summary>
        /// Calls from another thread are re-run on the control's dispatcher and awaited there,
        /// since the WebView2 control must be used on its own thread. Once the core exists this
        /// returns at once, so every command calls it first.
        /// </summary>
        private async Task EnsureWebView2WithTempUserDataAsync()
        {
            if (!Dispatcher.CheckAccess())
            {
                await Dispatcher.InvokeAsync(() => EnsureWebView2WithTempUserDataAsync()).Task.Unwrap();
                return;
            }

            if (PART_WebView.CoreWebView2 != null)
                return;

            if (s_processSlot == null)
            {
                // Reached only after the dispatcher check above, so the check and assignment run
                // on the control's UI thread.
                s_processSlot = WebView2ProfileSlots.AcquireProcessSlot();
            }

            LogHelper.AddLog($"[WebView2] 使用槽位: {s_processSlot.SlotIndex}, UserDataFolder: {s_processSlot.UserDataFolder}");
            // The environment is built for the slot's user data folder; which folder is used and
            // how environments are reused is decided by WebView2ProfileSlots.
            CoreWebView2Environment env = await WebView2ProfileSlots.GetOrCreateEnvironmentAsync(s_processSlot.UserDataFolder);

            try
            {
                await PART_WebView.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex)
            {
                // Logs the HRESULT as eight hex digits, then rethrows so callers such as
                // PrewarmAsync see the failure.
                LogHelper.AddLog($"EnsureCoreWebView2Async 失败: 0x{ex.HResult:X8} {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Reads the cursor's screen position, which works even when the cursor is outside the
        /// window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        /// <summary>
        /// The high bit (0x8000) of the result is set while the key is down, which lets the monitor
        /// notice a release that happens outside the window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);
    }
}
