/*
 * Creates a desktop shortcut to the program in CurrentCMD, named after that file without its
 * extension, and tells whether that shortcut already exists. The shortcut is built through
 * late-bound calls on the WScript.Shell COM object.
 */
using System;
using System.IO;
using System.Reflection;

namespace Update
{
    /// <summary>
    /// Ярлык программы на рабочем столе
    /// </summary>
    internal static class Shortcuts
    {
        private static string ShortcutFile()
        {
            // For CurrentCMD "C:\App\Run.exe" this gives "<Desktop>\Run.lnk", so Exist and Create
            // always look at the same file.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), Path.GetFileNameWithoutExtension(Settings.CurrentCMD) + ".lnk");
        }

        internal static bool Exist()
        {
            return File.Exists(ShortcutFile());
        }

        /// <summary>
        /// Создаёт ярлык через COM-объект WScript.Shell
        /// </summary>
        internal static void Create()
        {
            object shell = Activator.CreateInstance(Type.GetTypeFromProgID(@"WScript.Shell"));
            // CreateShortcut only returns an object, and nothing is written to disk until Save
            // runs after the properties are set.
            object shortcut = shell.GetType().InvokeMember(@"CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { ShortcutFile() });
            Set(shortcut, @"TargetPath", Settings.CurrentCMD);
            Set(shortcut, @"WorkingDirectory", Path.GetDirectoryName(Settings.CurrentCMD));
            Set(shortcut, @"IconLocation", Settings.CurrentCMD);
            shortcut.GetType().InvokeMember(@"Save", BindingFlags.InvokeMethod, null, shortcut, null);
        }

        private static void Set(object shortcut, string name, string value)
        {
            shortcut.GetType().InvokeMember(name, BindingFlags.SetProperty, null, shortcut, new object[] { value });
        }
    }
}
