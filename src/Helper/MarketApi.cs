/*
 * Fetches an application's file manifest from the market and downloads single files, checking each
 * against the size and MD5 in its manifest entry. Callers pass one entry's path, MD5 and size,
 * with the same downloadUrl and folder used for the manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Cyvenix.V3.UniLoader.Helper
{
    public static class MarketApi
    {
        /// <summary>
        /// 应用文件夹的文件清单: 相对路径, MD5, 大小
        /// </summary>
        public static IEnumerable<Tuple<string, string, long>> GetFileList(string downloadUrl, string folder)
        {
            var files = XDocument.Load(string.Format("{0}/{1}/", downloadUrl, folder));
            // Select runs lazily, so attributes are read only on enumeration; a missing Size
            // throws there, while a missing Path or Md5 gives null.
            return files.Root.Elements("File").Select(a => Tuple.Create((string)a.Attribute("Path"), (string)a.Attribute("Md5"), (long)a.Attribute("Size")));
        }

        /// <summary>
        /// 下载一个文件并校验大小和MD5, 不一致时删除文件并抛出异常
        /// </summary>
        public static void DownloadFile(string downloadUrl, string folder, string path, string md5, string localFile, long size)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(localFile));
            using (var webClient = new WebClient())
            {
                webClient.DownloadFile(string.Format("{0}/{1}/{2}", downloadUrl, folder, path), localFile);
            }
            string localMd5;
            using (var stream = File.OpenRead(localFile))
            using (var hash = MD5.Create())
            {
                localMd5 = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "");
            }
            // BitConverter yields uppercase hex such as AB-01, cut to AB01, and the comparison
            // ignores case, so a lowercase manifest MD5 still matches.
            if (new FileInfo(localFile).Length != size || !string.Equals(localMd5, md5, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(localFile);
                throw new InvalidDataException(string.Format("文件{0}校验失败", path));
            }
        }
    }
}
