/*
 * Stores a file attachment: owner, object type, name, extension, size, raw bytes, path and
 * creation time, each assigned through SetWithNotify. Files holds the whole content as one byte
 * array, so a loaded entity keeps the full file in memory. Size is a separate int that is set on
 * its own, not derived from Files.
 */
using System;

namespace Renvevio.DomainModels
{
    public class LargeFileEntity : NotificationEntityBase
    {
        #region 数据库字段
        private int _id;
        private int _owner;
        private int _type;
        private string _name;
        private string _fileType;
        /// <summary>
        /// An int, so the largest size it can record is 2,147,483,647; nothing keeps it equal to
        /// Files.Length.
        /// </summary>
        private int _size;
        /// <summary>
        /// The array is stored and returned as is, so a caller that changes its contents changes
        /// this entity's data without going through SetWithNotify.
        /// </summary>
        private byte[] _files;
        private string _path;

        public int Id
        {
            get { return _id; }
            set { SetWithNotify(value, ref _id); }
        }

        public int Owner
        {
            get { return _owner; }
            set { SetWithNotify(value, ref _owner); }
        }

        //对象类型
        public int Type
        {
            get { return _type; }
            set { SetWithNotify(value, ref _type); }
        }

        //附件名称
        public string Name
        {
            get { return _name; }
            set { SetWithNotify(value, ref _name); }
        }

        //文件类型扩展名
        public string FileType
        {
            get { return _fileType; }
            set { SetWithNotify(value, ref _fileType); }
        }

        //附件长度
        public int Size
        {
            get { return _size; }
            set { SetWithNotify(value, ref _size); }
        }

        //附件数据
        public byte[] Files
        {
            get { return _files; }
            set { SetWithNotify(value, ref _files); }
        }

        //文件路径
        public string Path
        {
            // Path is the one field SmallFileEntity lacks; that class also uses auto-properties
            // without notification.
            get { return _path; }
            set { SetWithNotify(value, ref _path); }
        }

        //写入时间
        private DateTime? _createDate;
        /// <summary>
        /// Nullable, so an entity built in code has no creation time until one is set.
        /// </summary>
        public DateTime? CreateDate
        {
            get { return _createDate; }
            set { SetWithNotify(value, ref _createDate); }
        }
        #endregion
    }
}
