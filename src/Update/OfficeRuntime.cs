using System;
using Microsoft.Win32;

namespace Update
{
    /// <summary>
    /// Проверка среды выполнения VSTO
    /// </summary>
    internal static class OfficeRuntime
    {
        /// <summary>
        /// Среда VSTO зарегистрирована (в том числе под WOW6432Node)
        /// </summary>
        internal static bool IsInstalled()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VSTO Runtime Setup\v4R") ?? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\VSTO Runtime Setup\v4R"))
                {
                    return key != null;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
