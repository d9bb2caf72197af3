/*
 * Shows update progress as plain message boxes under one shared caption, with one method for each
 * finished stage and Show for any other text.
 */
using System.Windows;

namespace Update
{
    /// <summary>
    /// Сообщения о ходе обновления
    /// </summary>
    internal static class WinMessageBox
    {
        /// <summary>
        /// Blocks until the user closes the box.
        /// </summary>
        internal static void Show(string text, string caption)
        {
            MessageBox.Show(text, caption);
        }

        internal static void FinishDownload()
        {
            Show("Файлы загружены", "Обновление");
        }

        internal static void FinishRegistration()
        {
            Show("Регистрация завершена", "Обновление");
        }

        internal static void FinishInstall()
        {
            Show("Установка завершена", "Обновление");
        }
    }
}
