/*
 * Describes a category node with parent id, type, order, name, state, stored full path and creator
 * data, each assigned through SetWithNotify; the unmapped Children collection lets code build a
 * tree in memory that Entity Framework neither loads nor saves.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class CategoryEntity : NotificationEntityBase
    {
        private int _id;
        private int _parentId;
        private int _type;
        private int _seq;
        private string _name;
        private bool _state;
        private string _fullPath;
        private int _createUser;
        private DateTime _createDate;

        public int Id
        {
            get => _id;
            set => SetWithNotify(value, ref _id);
        }

        /// <summary>
        /// ParentId is a non-nullable int, so a top-level category must carry some integer value
        /// here rather than null.
        /// </summary>
        public int ParentId
        {
            get => _parentId;
            set => SetWithNotify(value, ref _parentId);
        }

        public int Type
        {
            get => _type;
            set => SetWithNotify(value, ref _type);
        }

        public int Seq
        {
            get => _seq;
            set => SetWithNotify(value, ref _seq);
        }


        public string Name
        {
            get => _name;
            set => SetWithNotify(value, ref _name);
        }

        public bool State
        {
            get => _state;
            set => SetWithNotify(value, ref _state);
        }

        /// <summary>
        /// FullPath is stored beside Name and ParentId; nothing in this class recomputes it when
        /// either of them changes.
        /// </summary>
        public string FullPath
        {
            get => _fullPath;
            set => SetWithNotify(value, ref _fullPath);
        }

        public int CreateUser
        {
            get => _createUser;
            set => SetWithNotify(value, ref _createUser);
        }

        public DateTime CreateDate
        {
            get => _createDate;
            set => SetWithNotify(value, ref _createDate);
        }

        #region 非持久化
        /// <summary>
        /// Null until code fills it; it does not call SetWithNotify, so filling or replacing it
        /// raises nothing from this entity.
        /// </summary>
        [NotMapped]
        public ICollection<CategoryEntity> Children { get; set; }
        #endregion
    }
}
