/*
 * Prepares the machine for an update and starts it. It checks the registry for .NET Framework 4.8
 * and, when it is absent, runs a bundled installer, then offers to kill a fixed set of running
 * processes and launches update.exe with a quiet install command. It also places uninstall
 * shortcuts on the desktop and in the Start menu. Most failures are caught and either logged
 * through MessageLog or turned into a false return. Paths come from AppState.StartupPath or from a
 * registry value, and ReplacePlaceholders fills text templates from AppState.
 */
using System;
using System.Windows.Forms;

/// <summary>
/// 业务工具类：运行环境检查、关闭相关进程、启动安装以及创建卸载快捷方式。
/// </summary>
internal static class SetupHelper
{
    /// <summary>
    /// 强制安装.NET Framework 4.8。
    /// </summary>
    internal static bool EnsureInstalled()
    {
        // Returns true when the framework is already present and otherwise returns the installer's
        // result. Any exception that escapes becomes a logged error and false.
        try
        {
            // 检查是否已经安装
            if (!IsFrameworkInstalled())
            {
                return RunFrameworkInstaller();
            }

            return true;
        }
        catch (Exception)
        {
            MessageLog.AddError(StringTable.bmb(-332016678));
            return false;
        }
    }

    /// <summary>
    /// 检查.NET Framework 4.8是否已安装
    /// </summary>
    private static bool IsFrameworkInstalled()
    {
        try
        {
            bool isInstalled = false;

            // 只检查常见的注册表位置（主要的.NET Framework 4.x位置），4.8的Release值不小于528040
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                // A missing key, a missing value or a value that is not an int all give false. For
                // example, Release 528040 passes and 528039 fails.
                isInstalled = key != null && key.GetValue(@"Release") is int release && release >= 528040;
            }

            // 如果没有找到，检查另一个常见位置
            if (!isInstalled)
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Client"))
                {
                    isInstalled = key != null && key.GetValue(@"Release") is int release && release >= 528040;
                }
            }

            return isInstalled;
        }
        catch (Exception)
        {
            // A registry read error counts as not installed, which sends EnsureInstalled on to the
            // installer.
            return false;
        }
    }

    /// <summary>
    /// 运行.NET Framework 4.8安装程序
    /// </summary>
    private static bool RunFrameworkInstaller()
    {
        try
        {
            // 构建.NET Framework 4.8安装程序路径
            string dotNetInstallerPath = System.IO.Path.Combine(AppState.StartupPath, @"ndp48-web.exe");

            // Without the bundled web installer, the user sees a modal over the main form and the
            // check fails.
            if (!System.IO.File.Exists(dotNetInstallerPath))
            {
                AntdUI.Modal.open(AppState.MainForm, @"缺少 .NET 4.8 环境", @"当前程序缺少 .NET Framework 4.8 环境，无法继续运行，请联系技术支持！");
                return false;
            }

            // The runas verb needs UseShellExecute to be true before it raises an elevation
            // prompt. If the prompt is declined, Start throws and the catch below returns false.
            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = dotNetInstallerPath,
                UseShellExecute = true,
                Verb = "runas" // 请求管理员权限
            };

            using System.Diagnostics.Process process = System.Diagnostics.Process.Start(startInfo);
            if (process != null)
            {
                // This blocks until the installer exits, and any nonzero exit code gives false.
                process.WaitForExit();
                return process.ExitCode == 0;
            }

            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// 关闭相关进程
    /// </summary>
    internal static bool CloseRunningApps()
    {
        // 定义要检查的进程名称（不带.exe扩展名）
        string[] processNames = { "dotNetFaceRecognition", "BarrierGate", "PayLedgerScreen", "PayTrends", "BroadcastPlayList", "BackRecharge" };
        // Used only as a flag: it becomes 1 when any listed name has at least one process, however
        // many instances are running.
        int processCount = 0;

        foreach (string processName in processNames)
        {
            // 根据进程名称获取进程列表
            System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(processName);
            // 判断进程是否正在运行
            if (processes.Length > 0)
            {
                processCount = 1;
            }
        }

        if (processCount > 0)
        {
            // The dialog appears only when something is running. Cancel returns false without
            // killing anything.
            DialogResult result = MessageBox.Show(
            "检测到程序正在运行，需要停止相关程序才可以更新程序。\n\n点击【确认】：此操作将会关闭相关程序以继续进行更新操作。\n\n点击【取消】：您可以先保存您的工作，然后再次尝试当前更新操作。",
            "警告：正在尝试关闭程序",
            MessageBoxButtons.OKCancel,
            MessageBoxIcon.Question
        );
            if (result == DialogResult.OK)
            {
                foreach (string processName in processNames)
                {
                    // The process list is fetched again after the dialog, because processes may
                    // have started or exited while it was open.
                    System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(processName);
                    foreach (System.Diagnostics.Process process in processes)
                    {
                        process.Kill();
                        // The code pauses 100 ms after each kill, so five matching processes add
                        // about half a second.
                        System.Threading.Thread.Sleep(100);
                    }
                }
                return true;

            }
            else
            {
                return false;
            }
        }
        else
        {
            return true;
        }
    }

    /// <summary>
    /// 自动完成安装
    /// </summary>
    internal static void StartSilentInstall()
    {
        // The installer path and the /quiet /norestart switches go to update.exe as one argument
        // string. This call does not wait for update.exe to finish.
        System.Diagnostics.Process.Start("update.exe", AppState.StartupPath + @"\1.exe /quiet /norestart");
    }

    /// <summary>
    /// 从注册表读取安装路径并启动静默安装
    /// </summary>
    internal static void StartRegisteredSilentInstall()
    {
        try
        {
            // 从注册表读取安装路径
            string installPath = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ShenZhen\MIVIVEX", @"InstallPath", null);
            if (installPath != null)
            {
                // 启动"1.exe"
                System.Diagnostics.Process.Start("update.exe", installPath + @"\1.exe /quiet /norestart");
            }
        }
        catch (Exception)
        {
            MessageLog.AddError("当前程序只支持从安装包升级，不支持覆盖升级");
        }
    }

    /// <summary>
    /// 在桌面和开始菜单创建卸载快捷方式
    /// </summary>
    internal static void CreateShortcuts()
    {
        try
        {
            // 构建源文件路径和目标文件路径
            string sourceFile = System.IO.Path.Combine(AppState.StartupPath, @"3.exe");
            string fileName = @"Uninstall.lnk";
            string desktopTargetFile = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop), fileName);
            
            // 创建桌面快捷方式
            CreateShortcut(sourceFile, desktopTargetFile, @"程序卸载", System.IO.Path.GetDirectoryName(sourceFile), sourceFile);
            
            // 创建开始菜单快捷方式
            string startMenuTargetFile = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.StartMenu), fileName);
            CreateShortcut(sourceFile, startMenuTargetFile, @"程序卸载", System.IO.Path.GetDirectoryName(sourceFile), sourceFile);
        }
        catch (Exception ex)
        {
            // Any failure logs this warning. If the desktop shortcut fails, the Start menu
            // shortcut is never attempted.
            MessageLog.AddWarning(@"请使用管理员权限运行本软件");
            // 显示错误信息
            Console.WriteLine(@"创建卸载快捷方式失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Drives the WScript.Shell COM object through late-bound InvokeMember calls, so no interop
    /// assembly is referenced. Properties are set on the returned shortcut object, and nothing is
    /// written to disk until Save runs.
    /// </summary>
    private static void CreateShortcut(string sourceFile, string targetFile, string arguments, string workingDirectory, string iconFile)
    {
        // 创建Shell对象
        object shell = Activator.CreateInstance(Type.GetTypeFromProgID(@"WScript.Shell"));

        // 使用动态绑定调用Shell方法
        object shortcut = shell.GetType().InvokeMember(
            @"CreateShortcut",
            System.Reflection.BindingFlags.InvokeMethod,
            null,
            shell,
            new object[] { targetFile }
        );

        // 设置快捷方式属性
        shortcut.GetType().InvokeMember(
            @"TargetPath",
            System.Reflection.BindingFlags.SetProperty,
            null,
            shortcut,
            new object[] { sourceFile }
        );

        shortcut.GetType().InvokeMember(
            @"WorkingDirectory",
            System.Reflection.BindingFlags.SetProperty,
            null,
            shortcut,
            new object[] { workingDirectory }
        );

        shortcut.GetType().InvokeMember(
            @"Arguments",
            System.Reflection.BindingFlags.SetProperty,
            null,
            shortcut,
            new object[] { arguments }
        );

        shortcut.GetType().InvokeMember(
            @"IconLocation",
            System.Reflection.BindingFlags.SetProperty,
            null,
            shortcut,
            new object[] { iconFile }
        );

        // 保存快捷方式
        shortcut.GetType().InvokeMember(
            @"Save",
            System.Reflection.BindingFlags.InvokeMethod,
            null,
            shortcut,
            null
        );
    }

    /// <summary>
    /// 替换文本中的占位符
    /// </summary>
    internal static string ReplacePlaceholders(string text)
    {
        // Each token is replaced everywhere it occurs. {Vison} stays in the text when VersionInfo
        // is null, and one fresh GUID per call fills every {NewGuid} in this text.
        text = text.Replace(@"{ProductName}", AppState.ProductName);

        if(AppState.VersionInfo != null)
        {
            text = text.Replace(@"{Vison}", AppState.VersionInfo.Vison);
        }

        text = text.Replace(@"{NewGuid}", Guid.NewGuid().ToString());

        return text;
    }
}
