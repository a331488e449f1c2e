/*
 * Stores a template file both as bytes in TemplateFile07 and as JSON, with a hash, a Version that
 * starts at 1 and a nullable update time. Match is unmapped and starts false, so its value never
 * comes from the database.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class TemplateFileEntity : NotificationEntityBase
    {
        public int Id { get; set; }

        public byte[] TemplateFile07 { get; set; }

        /// <summary>
        /// 模板文件，以JSON格式保存
        /// </summary>
        public string TemplateJson { get; set; }

        /// <summary>
        /// 模板文件，的Hash值
        /// </summary>
        public byte[] Hash { get; set; }

        /// <summary>
        /// 模板版本
        /// </summary>
        public int Version { get; set; } = 1;

        /// <summary>
        /// 上次修改时间
        /// </summary>
        public DateTime? UpdateTime { get; set; }

        /// <summary>
        /// 如果服务器上的模板和数据库中的模板相同 
        /// 那么本属性等于True
        /// </summary>
        [NotMapped]
        public bool Match { get; set; } = false;
    }
}
