/*
 * Serves the files listed in a shared static catalog as streams over WCF web HTTP. Each download
 * call finds the catalog entry whose MapPath equals path + "/" + serverfile and throws a
 * FaultException if there is none. It then wraps a read-only FileStream in a CusStreamReader
 * bounded by an offset and a byte count. One overload takes those bounds from an HTTP Range header
 * and sets the 206 status and Content-Range header. The other overload takes the bounds as
 * parameters. GetFiles returns the same list that the lookups search.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Text.RegularExpressions;
using System.ServiceModel.Web;
using FilesContract.Demo;
using System.Net;

namespace FilesService.Demo
{
    /// <summary>
    /// Multiple concurrency lets calls run in parallel on the one service instance, and all of them
    /// read the static files list.
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class FilesService : IFilesService
    {
        /// <summary>
        /// 文件列表
        /// </summary>
        public static List<CusFileInfo> files = new List<CusFileInfo>();

        /// <summary>
        /// 使用流传输下载文件
        /// </summary>
        /// <param name="serverfile">服务器端文件名称</param>
        /// <param name="path">服务器端文件路径</param>
        /// <returns>文件流（以 HTTP 响应输出）</returns>
        public Stream DownloadFileStream(string serverfile, string path)
        {
            //定位到mappath指向的文件（路径+文件名称 进行匹配）
            var fileInfo = files.Where(t => t.MapPath == path + "/" + serverfile).GetEnumerator();

            // A lookup with no match throws here before any disk access, so info is non-null from
            // here on.
            var info = (CusFileInfo)null;
            if (fileInfo.MoveNext())
                info = fileInfo.Current;
            else
                throw new FaultException("非法请求。");

            // All the range arithmetic below uses the catalog's FileLength, not the size of the
            // file on disk.
            if (File.Exists(info.filepath))
            {
                var request = WebOperationContext.Current.IncomingRequest;
                var response = WebOperationContext.Current.OutgoingResponse;

                // These defaults stand for the whole file when there is no Range header or it
                // cannot be parsed.
                long offset = 0, count = info.FileLength;

                if (request.Headers.AllKeys.Contains("Range"))
                {//Range 头示例 Range: bytes=0-499 表示 0-499 的头500个字节
                    // Group 1 is the start and group 2 is the end, and either may be empty.
                    var match = Regex.Match(request.Headers["Range"], @"(?<=bytes\b*=)(\d*)-(\d*)");
                    if (match.Success)
                    {
                        // The status becomes 206 as soon as one range parses, and it goes back to
                        // 200 only when both sides are empty.
                        response.StatusCode = HttpStatusCode.PartialContent;//206响应码
                        var rangeFrom = match.Groups[1].Value;
                        var rangeTo = match.Groups[2].Value;
                        // Only a single range is applied; if the header yields a second match,
                        // offset and count keep their whole-file defaults.
                        if (!match.NextMatch().Success)
                        {
                            if (rangeFrom == "" && rangeTo != "")
                            {
                                // This is a suffix range: "-500" on a 1000-byte file gives offset
                                // 500 and count 500, the last 500 bytes; a longer suffix gives the
                                // whole file.
                                var end = Math.Min(long.Parse(rangeTo), info.FileLength);
                                offset = info.FileLength - end;
                                count = end;
                            }
                            else if (rangeFrom != "" && rangeTo == "")
                            {
                                // An open-ended range such as "500-" on a 1000-byte file gives
                                // offset 500 and count 500.
                                var from = long.Parse(rangeFrom);
                                offset = from;
                                count = count - from;
                            }
                            else if (rangeFrom != "" && rangeTo != "")
                            {
                                // The end is inclusive, so "0-499" gives count 500; an end past the
                                // file stops at its last byte.
                                var from = long.Parse(rangeFrom);
                                var end = Math.Min(long.Parse(rangeTo), info.FileLength - 1);
                                offset = from;
                                count = end - from + 1;

                            }
                            else
                            {
                                // A header of "bytes=-" with both sides empty falls back to a full
                                // 200 response.
                                response.StatusCode = HttpStatusCode.OK;//200响应码
                            }
                        }
                    }
                }

                // The Content-Range end is inclusive, so offset 0 and count 500 on a 1000-byte
                // file give "bytes 0-499/1000".
                if (response.StatusCode == HttpStatusCode.PartialContent)
                    response.Headers["Content-Range"] = "bytes " + offset + "-" + (offset + count - 1) + "/" + info.FileLength;

                response.ContentType = "application/force-download";
                // The declared body length is the range size, not the file size.
                response.ContentLength = count;

                Console.WriteLine("开始下载：" + serverfile + "(" + offset + "--" + count + ")");

                // FileShare.Read lets other readers open the same file while this stream is being
                // served.
                var reader = new CusStreamReader(new FileStream(info.filepath, FileMode.Open, FileAccess.Read, FileShare.Read), offset, count);
                reader.Reading += t =>
                    {
                        // Every Reading event pauses the raising thread for 300 ms before it logs
                        // the event's argument.
                        System.Threading.Thread.Sleep(300);
                        Console.WriteLine(t);
                    };
                // Returning a Stream lets WCF write it as the raw response body.
                return reader;
            }
            else
                throw new FaultException("没找到文件：" + serverfile);
        }

        /// <summary>
        /// 使用流传输下载文件
        /// </summary>
        /// <param name="serverfile">服务器端文件名称</param>
        /// <param name="path">服务器端文件路径</param>
        /// <returns>文件流（以 HTTP 响应输出）</returns>
        public Stream DownloadFileStream(string serverfile, string path,long offset = 0, long count = 0)
        {
            //定位到mappath指向的文件（路径+文件名称 进行匹配）
            var fileInfo = files.Where(t => t.MapPath == path + "/" + serverfile).GetEnumerator();

            var info = (CusFileInfo)null;
            if (fileInfo.MoveNext())
                info = fileInfo.Current;
            else
                throw new FaultException("非法请求。");

            // This check runs before count is defaulted, so a defaulted count is always at least
            // 1.
            if (offset >= info.FileLength)
                throw new FaultException("请求的断点超过了文件最大长度。");

            // A count of 0 means "to the end of the file": offset 200 on a 1000-byte file gives
            // count 800.
            if (count == 0)
                count = info.FileLength - offset;

            if (File.Exists(info.filepath))
            {
                // This overload sets no status or Content-Range header; the caller chooses the
                // bounds directly.
                var response = WebOperationContext.Current.OutgoingResponse;
                response.ContentType = "application/force-download";

                Console.WriteLine("开始下载：" + serverfile + "(" + offset + "--" + count + ")");

                var reader = new CusStreamReader(new FileStream(info.filepath, FileMode.Open, FileAccess.Read, FileShare.Read),offset, count);
                reader.Reading += t =>
                    {
                        System.Threading.Thread.Sleep(300);

                        Console.WriteLine(t);
                    };
                return reader;
              
            }
            else
                throw new FaultException("没找到文件：" + serverfile);
        }

        /// <summary>
        /// 获取文件列表
        /// </summary>
        /// <returns>文件列表</returns>
        public List<CusFileInfo> GetFiles()
        {
            // The shared list itself is returned, so changes made through it affect later lookups.
            return files;
        }
    }
}
