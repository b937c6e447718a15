/*
 * Maps each file in a folder tree to its FileInfo; keys are paths as Directory.GetFiles returns
 * them, so they begin with folder as passed, relative if it is.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Cyvenix.V3.UniLoader.Helper
{
    public static class FileHelper
    {
        /// <summary>
        /// 文件夹下所有层级的文件, 以完整路径为键; 文件夹不存在时为空
        /// </summary>
        public static Dictionary<string, FileInfo> GetFileList(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return new Dictionary<string, FileInfo>();
            }
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).ToDictionary(a => a, a => new FileInfo(a));
        }
    }
}
