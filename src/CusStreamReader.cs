using System;
using System.IO;

namespace FilesService.Demo
{
    /// <summary>
    /// 从断点 offset 起只读出 count 个字节的流
    /// </summary>
    public class CusStreamReader : Stream
    {
        private readonly Stream stream;
        private readonly long count;
        private long sent;

        /// <summary>
        /// 每次读取时触发，参数为下载进度
        /// </summary>
        public event Action<string> Reading;

        /// <summary>
        /// 从 stream 的 offset 处起读出 count 个字节
        /// </summary>
        public CusStreamReader(Stream stream, long offset, long count)
        {
            this.stream = stream;
            this.count = count;
            stream.Seek(offset, SeekOrigin.Begin);
        }

        /// <summary>
        /// 读取数据，读满 count 个字节后返回 0 并关闭文件流（Mono 的 WCF 不关闭返回的流）
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = stream.Read(buffer, offset, (int)Math.Min(count, this.count - sent));
            sent += read;
            if (read == 0)
                stream.Dispose();
            Reading?.Invoke("已下载：" + sent + "/" + this.count);
            return read;
        }

        /// <summary>
        /// 关闭时同时关闭文件流
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                stream.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// 可读
        /// </summary>
        public override bool CanRead => true;

        /// <summary>
        /// 不可定位
        /// </summary>
        public override bool CanSeek => false;

        /// <summary>
        /// 不可写
        /// </summary>
        public override bool CanWrite => false;

        /// <summary>
        /// 不支持
        /// </summary>
        public override long Length => throw new NotSupportedException();

        /// <summary>
        /// 不支持
        /// </summary>
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// 只读流，无需刷新
        /// </summary>
        public override void Flush()
        {
        }

        /// <summary>
        /// 不支持
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        /// <summary>
        /// 不支持
        /// </summary>
        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>
        /// 不支持
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
