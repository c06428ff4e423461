namespace Zenvitor.VideoEditor.Model.ThirdPartUpload
{
    /// <summary>
    /// 快手接口模型类
    /// </summary>
    public class KuaiShouUploadModel
    {
        /// <summary>
        /// 视频文件MD5
        /// </summary>
        public string file { get; set; }
        /// <summary>
        /// 视频封面的MD5, 如果为空快手自动生成，体验版默认没有
        /// </summary>
        public string cover { get; set; }
        /// <summary>
        /// 视频简介
        /// </summary>
        public string caption { get; set; }

        /// <summary>
        /// Get-only, so every serialized request carries this fixed value.
        /// </summary>
        public string stereo_type { get; } = "NOT_SPHERICAL_VIDEO";
    }
}
