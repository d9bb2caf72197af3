using System.IO;

namespace Update
{
    /// <summary>
    /// Резервная копия и установка файлов обновления
    /// </summary>
    internal static class Installer
    {
        /// <summary>
        /// Копирует заменяемые файлы программы в папку Backup
        /// </summary>
        internal static void Prepare()
        {
            foreach (FileItem file in Settings.Info.Files)
            {
                var current = Path.Combine(Settings.CurrentVersion, file.Path);
                if (File.Exists(current))
                {
                    Copy(current, Path.Combine(Settings.CurrentVersion, "Backup", file.Path));
                }
            }
        }

        /// <summary>
        /// Копирует загруженные файлы в папку программы
        /// </summary>
        internal static void Install()
        {
            foreach (FileItem file in Settings.Info.Files)
            {
                Copy(Path.Combine(Settings.workingDirectory, file.Path), Path.Combine(Settings.CurrentVersion, file.Path));
            }
        }

        private static void Copy(string source, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(source, target, true);
        }
    }
}
