namespace Renvevio.Resources
{
    /// <summary>
    /// A task as submitted for publishing: the filled form data, the rendered image and the
    /// attachments kept or dropped. A null ImgPath or originFiles leaves the stored files alone.
    /// </summary>
    public class TranslateTaskResource
    {
        public string DataFields { get; set; }
        public string ImgPath { get; set; }
        public int ComId { get; set; }
        public int Creator { get; set; }
        public OriginFile[] originFiles { get; set; }

        /// <summary>
        /// An attachment already stored for the task; hasDelete marks one the user removed.
        /// </summary>
        public class OriginFile
        {
            public string fileKey { get; set; }
            public string fileName { get; set; }
            public bool hasDelete { get; set; }
        }
    }
}
