namespace MagicView.Helpers;

/// <summary>
/// 文件排序方式枚举
/// </summary>
public enum FileSortBy
{
    /// <summary>按文件名排序</summary>
    Name,
    /// <summary>按文件大小排序</summary>
    Size,
    /// <summary>按文件类型排序</summary>
    Type,
    /// <summary>按修改日期排序</summary>
    DateModified,
    /// <summary>按创建日期排序</summary>
    DateCreated,
    /// <summary>按访问日期排序</summary>
    DateAccessed
}

/// <summary>
/// 排序方向枚举
/// </summary>
public enum SortOrder
{
    /// <summary>升序</summary>
    Ascending,
    /// <summary>降序</summary>
    Descending
}
