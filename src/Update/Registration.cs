/*
 * Registers each .vsto manifest of the update as an Excel add-in for the current user. It writes a
 * key named after the file under Excel\Addins that points at the copy in the program folder.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Update
{
    /// <summary>
    /// Регистрация надстройки в Office для текущего пользователя
    /// </summary>
    internal static class Registration
    {
        /// <summary>
        /// Записывает ключ Excel\Addins для каждого файла .vsto обновления
        /// </summary>
        internal static void Apply()
        {
            foreach (FileItem file in Settings.Info.Files)
            {
                if (!file.Path.EndsWith(".vsto", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var name = Path.GetFileNameWithoutExtension(file.Path);
                // For Path "Sub\UpdateTestAddin.vsto" the key name is "UpdateTestAddin".
                // CreateSubKey opens an existing key, so a rerun overwrites its values.
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\Excel\Addins\" + name))
                {
                    key.SetValue("Manifest", "file:///" + Path.GetFullPath(Path.Combine(Settings.CurrentVersion, file.Path)) + "|vstolocal");
                    key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
                    key.SetValue("FriendlyName", name);
                }
            }
        }
    }
}
