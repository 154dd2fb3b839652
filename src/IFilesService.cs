using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace FilesContract.Demo
{
    /// <summary>
    /// 文件下载服务契约
    /// </summary>
    [ServiceContract]
    public interface IFilesService
    {
        /// <summary>
        /// 使用流传输下载文件（可带 Range 头断点续传）
        /// </summary>
        [OperationContract]
        [WebGet]
        Stream DownloadFileStream(string serverfile, string path);

        /// <summary>
        /// 从断点 offset 起下载 count 个字节（count 为 0 时下载到文件末尾）
        /// </summary>
        [OperationContract(Name = "DownloadFileStreamOffset")]
        [WebGet]
        Stream DownloadFileStream(string serverfile, string path, long offset, long count);

        /// <summary>
        /// 获取文件列表
        /// </summary>
        [OperationContract]
        [WebGet]
        List<CusFileInfo> GetFiles();
    }
}
