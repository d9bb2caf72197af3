/*
 * Downloads one update file into the download folder and checks its MD5. When a copy already there
 * has the expected hash, it skips the download, so a repeated run fetches only files that are
 * absent or changed.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Update
{
    /// <summary>
    /// Загрузка файлов обновления в папку загрузки
    /// </summary>
    internal static class Downloader
    {
        /// <summary>
        /// Загружает файл, если его нет или его MD5 не совпадает с hash, и проверяет MD5 загруженного
        /// </summary>
        internal static async Task DownloadFileAsync(string url, string path, string hash)
        {
            var target = Path.Combine(Settings.workingDirectory, path);
            // Md5 returns uppercase hex, so comparing without case lets a lowercase hash in
            // update.xml match too.
            if (File.Exists(target) && string.Equals(Md5(target), hash, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Creates any missing subfolders of path first, because writing a file into a folder
            // that does not exist throws.
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            using (var client = new WebClient())
            {
                await client.DownloadFileTaskAsync(url, target);
            }
            // The same check runs after the download, so wrong content throws and the fetched file
            // stays in place.
            if (!string.Equals(Md5(target), hash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("MD5 файла " + path + " не совпадает с " + hash);
            }
        }

        private static string Md5(string file)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(file))
            {
                // BitConverter gives dash-separated pairs such as "9F-0A-…"; dropping the dashes
                // leaves 32 uppercase hex digits.
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }
    }
}
