using System.Windows.Media.Imaging;

namespace Img.Services;
/// <summary>
/// 图片加载接口,规定所有图片加载器必须实现的方法
/// </summary>
public interface ImageLoader
{
    /// <summary>
    /// 加载图片文件并返回BitmapImage对象
    /// </summary>
    /// <param name="filePath">图片文件完整路径</param>
    /// <param name="errorMessage">错误信息输出参数,加载失败时包含具体原因</param>
    /// <returns>加载成功返回BitmapImage对象,失败返回空（不处理具体文件格式）</returns>
    BitmapImage? LoadImage(string filePath, out string errorMessage);
}
