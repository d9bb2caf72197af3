/*
 * Keeps error and warning strings in two static lists that last for the whole process, echoes each
 * entry to the console as it is added, and joins both lists into one user-facing text on request.
 * Entries build up until the matching Clear method is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// 错误和警告信息管理
/// </summary>
internal static class MessageLog
{
    private static readonly List<string> errors = new List<string>();

    private static readonly List<string> warnings = new List<string>();

    /// <summary>
    /// Returns the live list, so anything a caller adds to it or removes from it changes what
    /// BuildSummary later reports.
    /// </summary>
    public static List<string> GetErrors()
    {
        return errors;
    }

    public static List<string> GetWarnings()
    {
        return warnings;
    }

    /// <summary>
    /// 添加错误
    /// </summary>
    public static void AddError(string error)
    {
        GetErrors().Add(error);
        Console.WriteLine(@"一般错误:" + error);
    }

    /// <summary>
    /// 清空错误
    /// </summary>
    public static void ClearErrors()
    {
        GetErrors().Clear();
    }

    public static void AddWarning(string warn)
    {
        GetWarnings().Add(warn);
        Console.WriteLine(@"致命错误:" + warn);
    }

    public static void ClearWarnings()
    {
        GetWarnings().Clear();
    }

    /// <summary>
    /// 汇总错误和警告信息
    /// </summary>
    public static string BuildSummary()
    {
        // A part stays empty when its list is empty, so with no entries the summary is an empty
        // string.
        var errorPrompt = string.Empty;
        var warnPrompt = string.Empty;

        //判断是否存在错误
        if (GetErrors().Count > 0)
        {
            errorPrompt = "程序错误，请删除软件重装或联系技术支持。" + System.Environment.NewLine + 
                "请手动执行升级程序或升级完毕之后检查软件是否正常，如有错误请卸载重装。" + System.Environment.NewLine + string.Join(System.Environment.NewLine, GetErrors()) + System.Environment.NewLine;
        }

        //判断是否存在警告
        if (GetWarnings().Count > 0)
        {
            warnPrompt = "提醒：" + System.Environment.NewLine + string.Join(System.Environment.NewLine, GetWarnings()) + System.Environment.NewLine;
        }

        return errorPrompt + warnPrompt;
    }
}
