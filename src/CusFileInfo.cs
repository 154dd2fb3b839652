using System.Runtime.Serialization;

namespace FilesContract.Demo
{
    /// <summary>
    /// 文件信息
    /// </summary>
    [DataContract]
    public class CusFileInfo
    {
        /// <summary>
        /// 映射路径（路径+文件名称）
        /// </summary>
        [DataMember]
        public string MapPath { get; set; }

        /// <summary>
        /// 文件长度
        /// </summary>
        [DataMember]
        public long FileLength { get; set; }

        /// <summary>
        /// 服务器端文件完整路径（不发给客户端）
        /// </summary>
        public string filepath { get; set; }
    }
}
