/*
 * Registers every file under a folder and its subfolders in FilesService.files, then opens
 * FilesService over HTTP at a base address. Main supplies defaults for both arguments and keeps
 * the process alive. Each file is registered before the host opens, so its length is read once, at
 * startup.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Threading;
using FilesContract.Demo;

namespace FilesService.Demo
{
    /// <summary>
    /// 启动文件下载服务
    /// </summary>
    public class Program
    {
        /// <summary>
        /// 参数：文件夹（默认 files）、基地址（默认 http://localhost:8733/）
        /// </summary>
        public static void Main(string[] args)
        {
            var baseAddress = args.Length > 1 ? args[1] : "http://localhost:8733/";
            Start(args.Length > 0 ? args[0] : "files", baseAddress);
            Console.WriteLine("文件下载服务已启动：" + baseAddress);
            // Blocks the main thread forever so the returned host stays open; it is never closed
            // here.
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// 登记文件夹及其子文件夹中的文件，并在基地址打开服务
        /// </summary>
        public static WebServiceHost Start(string folder, string baseAddress)
        {
            var root = Path.GetFullPath(folder);
            foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                // MapPath is the path relative to root, with forward slashes and one leading
                // slash: root /srv/files and file /srv/files/docs/a.bin give /docs/a.bin.
                FilesService.files.Add(new CusFileInfo
                {
                    filepath = file,
                    FileLength = new FileInfo(file).Length,
                    MapPath = "/" + file.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/')
                });
            }

            var host = new WebServiceHost(typeof(FilesService), new Uri(baseAddress));
            var binding = new WebHttpBinding { TransferMode = TransferMode.Streamed, MaxReceivedMessageSize = long.MaxValue };
            host.AddServiceEndpoint(typeof(IFilesService), binding, "");
            host.Open();
            return host;
        }
    }
}
