namespace WpfImgInfo.Models
{
    /// <summary>
    /// One metadata tag of an image: the directory it was read from, its name and its text.
    /// </summary>
    public class ExifField
    {
        public string Directory { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }
}
