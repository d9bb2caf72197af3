namespace Update
{
    /// <summary>
    /// Файл обновления: адрес, путь в папке программы и MD5
    /// </summary>
    public class FileItem
    {
        public string Url;

        public string Path;

        public string Hash;
    }
}
