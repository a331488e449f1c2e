/*
 * Stores a file record like LargeFileEntity but without a path or change notification, keeping the
 * content as one byte array.
 */
using System;

namespace Renvevio.DomainModels
{
    public class SmallFileEntity : NotificationEntityBase
    {
        #region 数据库字段

        public int Id { get; set; }

        public int Owner { get; set; }

        public int Type { get; set; }

        public string Name { get; set; }

        public string FileType { get; set; }

        public int Size { get; set; }

        public byte[] Files { get; set; }

        public DateTime? CreateDate { get; set; }

        #endregion
    }
}
