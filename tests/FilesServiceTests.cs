/*
 * Runs the service end to end over HTTP. The Server fixture builds a temporary folder, starts the
 * service through Program.Start on a free loopback port, and is shared by every test in
 * FilesServiceTests. The tests check the file list, Range handling, offset and count downloads,
 * and refused requests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.ServiceModel.Web;
using Xunit;

namespace FilesService.Demo.Tests
{
    /// <summary>
    /// 用 Program.Start 在临时文件夹和空闲端口上启动服务
    /// </summary>
    public class Server : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Byte values vary with position, so a body cut from the wrong offset usually fails the
        /// byte comparison.
        /// </summary>
        public readonly byte[] Data = Enumerable.Range(0, 1000).Select(i => (byte)(i % 251)).ToArray();
        public readonly string Base;
        private readonly WebServiceHost host;

        public Server()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "docs"));
            File.WriteAllBytes(Path.Combine(Folder, "docs", "a.bin"), Data);
            File.WriteAllText(Path.Combine(Folder, "b.txt"), "hello");
            File.WriteAllText(Path.Combine(Folder, "gone.txt"), "x");
            // Binding port 0 lets the system pick a free port; the listener stops at once so the
            // service can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Base = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            listener.Stop();
            host = Program.Start(Folder, Base);
            // The file is deleted only after Start, so gone.txt stays registered but is missing on
            // disk.
            File.Delete(Path.Combine(Folder, "gone.txt"));
        }

        /// <summary>
        /// Range is added without validation so malformed values such as bytes=- still reach the
        /// server.
        /// </summary>
        public (HttpStatusCode status, byte[] body, string contentRange) Get(string url, string range = null)
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(HttpMethod.Get, Base + url);
                if (range != null)
                    request.Headers.TryAddWithoutValidation("Range", range);
                var response = client.SendAsync(request).Result;
                return (response.StatusCode, response.Content.ReadAsByteArrayAsync().Result, response.Content.Headers.ContentRange?.ToString());
            }
        }

        public void Dispose()
        {
            host.Close();
            Directory.Delete(Folder, true);
        }
    }

    public class FilesServiceTests : IClassFixture<Server>
    {
        private readonly Server server;

        public FilesServiceTests(Server server)
        {
            this.server = server;
        }

        [Fact]
        public void GetFilesListsEachFileWithMapPathAndLength()
        {
            var body = System.Text.Encoding.UTF8.GetString(server.Get("GetFiles").body);
            // Members appear in alphabetical order, FileLength before MapPath; filepath is absent
            // because it has no DataMember.
            Assert.Contains("<FileLength>1000</FileLength><MapPath>/docs/a.bin</MapPath>", body);
            Assert.Contains("<FileLength>5</FileLength><MapPath>/b.txt</MapPath>", body);
        }

        /// <summary>
        /// bytes=-100 means the last 100 bytes, 900 to 999. bytes=-2000 and bytes=900-1999 are
        /// clamped to the file end. bytes=- names no bytes and gives the whole file with 200.
        /// </summary>
        [Theory]
        [InlineData(null, HttpStatusCode.OK, 0, 1000)]
        [InlineData("bytes=100-199", HttpStatusCode.PartialContent, 100, 100)]
        [InlineData("bytes=900-", HttpStatusCode.PartialContent, 900, 100)]
        [InlineData("bytes=-100", HttpStatusCode.PartialContent, 900, 100)]
        [InlineData("bytes=-", HttpStatusCode.OK, 0, 1000)]
        [InlineData("bytes=-2000", HttpStatusCode.PartialContent, 0, 1000)]
        [InlineData("bytes=900-1999", HttpStatusCode.PartialContent, 900, 100)]
        public void DownloadFileStreamSendsTheRangeAsked(string range, HttpStatusCode status, int from, int count)
        {
            var (code, body, contentRange) = server.Get("DownloadFileStream?serverfile=a.bin&path=/docs", range);
            Assert.Equal(status, code);
            // For 100-199 the header must be bytes 100-199/1000; a 200 response must have no
            // Content-Range.
            Assert.Equal(code == HttpStatusCode.PartialContent ? "bytes " + from + "-" + (from + count - 1) + "/" + server.Data.Length : null, contentRange);
            Assert.Equal(server.Data.Skip(from).Take(count), body);
        }

        /// <summary>
        /// Count 0 reads to the end, so offset 400 gives the last 600 bytes.
        /// </summary>
        [Theory]
        [InlineData(400, 0, 600)]
        [InlineData(100, 50, 50)]
        public void DownloadFileStreamOffsetSendsCountBytesFromOffset(int offset, int count, int expected)
        {
            var (code, body, _) = server.Get("DownloadFileStreamOffset?serverfile=a.bin&path=/docs&offset=" + offset + "&count=" + count);
            Assert.Equal(HttpStatusCode.OK, code);
            Assert.Equal(server.Data.Skip(offset).Take(expected), body);
        }

        /// <summary>
        /// The cases are a name not registered under /docs, a registered file deleted from disk,
        /// and an offset equal to the file length.
        /// </summary>
        [Theory]
        [InlineData("DownloadFileStream?serverfile=x.bin&path=/docs", "非法请求。")]
        [InlineData("DownloadFileStream?serverfile=gone.txt", "没找到文件：gone.txt")]
        [InlineData("DownloadFileStreamOffset?serverfile=a.bin&path=/docs&offset=1000", "请求的断点超过了文件最大长度。")]
        public void RefusedRequestsAnswerAFault(string url, string message)
        {
            var (code, body, _) = server.Get(url);
            Assert.NotEqual(HttpStatusCode.OK, code);
            Assert.Contains(message, System.Text.Encoding.UTF8.GetString(body));
        }
    }
}
