using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Xml.Serialization;

namespace Update
{
    /// <summary>
    /// Настройки обновления: App.config, news.txt и update.xml
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// Папка, в которую загружается обновление
        /// </summary>
        public static string workingDirectory;

        /// <summary>
        /// Папка установленной программы
        /// </summary>
        public static string CurrentVersion;

        /// <summary>
        /// Программа, которую запускает кнопка "Запустить"
        /// </summary>
        public static string CurrentCMD;

        public static List<string> NewsList;

        /// <summary>
        /// Содержимое update.xml; null, если его нет
        /// </summary>
        public static UpdateInfo Info;

        private static Configuration config;

        static Settings()
        {
            Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
        }

        /// <summary>
        /// Читает настройки из файла конфигурации
        /// </summary>
        internal static void Load(string configFile)
        {
            config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = configFile }, ConfigurationUserLevel.None);
            workingDirectory = Value("workingDirectory");
            if (string.IsNullOrEmpty(workingDirectory))
            {
                workingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            }
            CurrentVersion = Value("CurrentVersion");
            CurrentCMD = Value("CurrentCMD");
            NewsList = new List<string>(File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "news.txt")));

            Info = null;
            var infoFile = Path.Combine(workingDirectory, "update.xml");
            if (File.Exists(infoFile))
            {
                using (var stream = File.OpenRead(infoFile))
                {
                    Info = (UpdateInfo)new XmlSerializer(typeof(UpdateInfo)).Deserialize(stream);
                }
            }
        }

        /// <summary>
        /// Сохраняет папку загрузки до следующего запуска
        /// </summary>
        internal static void SaveWorkingDirectory(string folder)
        {
            config.AppSettings.Settings.Remove("workingDirectory");
            config.AppSettings.Settings.Add("workingDirectory", folder);
            config.Save(ConfigurationSaveMode.Modified);
            workingDirectory = folder;
        }

        private static string Value(string key)
        {
            return config.AppSettings.Settings[key]?.Value;
        }
    }

    /// <summary>
    /// Описание обновления (update.xml)
    /// </summary>
    public class UpdateInfo
    {
        public List<FileItem> Files = new List<FileItem>();

        /// <summary>
        /// Адрес установщика среды VSTO
        /// </summary>
        public string VSTO;

        /// <summary>
        /// MD5 установщика среды VSTO
        /// </summary>
        public string VSTOHash;

        /// <summary>
        /// Файл в папке загрузки, который открывается после установки
        /// </summary>
        public string Cmd;
    }
}
