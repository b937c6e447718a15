/*
 * Writes shortcuts to the desktop or to a named subfolder of the Start menu's Programs folder, and
 * deletes them there by name. The two DeleteShortcut overloads mirror the two create methods.
 */
using System;
using System.IO;

namespace Cyvenix.V3.UniLoader.Helper
{
    /// <summary>
    /// 桌面和开始菜单的快捷方式, 写成不需要COM的Internet快捷方式(name.url)
    /// </summary>
    public static class ShortcutHelper
    {
        private static string DesktopPath
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }
        }

        private static string ProgramsPath(string folder)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), folder);
        }

        public static void CreateDesktopShortcut(string name, string target, string description)
        {
            CreateShortcut(DesktopPath, name, target);
        }

        public static void CreateProgramsShortcut(string name, string target, string folder, string description)
        {
            CreateShortcut(ProgramsPath(folder), name, target);
        }

        public static void DeleteShortcut(string name)
        {
            File.Delete(Path.Combine(DesktopPath, name + ".url"));
        }

        public static void DeleteShortcut(string name, string folder)
        {
            // Only the .url file is removed and the subfolder stays; File.Delete raises no error
            // when the file is already gone.
            File.Delete(Path.Combine(ProgramsPath(folder), name + ".url"));
        }

        private static void CreateShortcut(string folder, string name, string target)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name + ".url"),
                string.Format("[InternetShortcut]\r\nURL={0}\r\n", new Uri(target).AbsoluteUri));
        }
    }
}
