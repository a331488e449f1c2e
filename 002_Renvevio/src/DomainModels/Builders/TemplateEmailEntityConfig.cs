/*
 * Maps the email template entity onto the tb_sys_template_email table for Entity Framework Core.
 * Each persisted property is bound to a named column, a DbType and, for string and binary columns,
 * a length, through the HasColumn extension and the type mapping held by the class. Id is the
 * primary key, and the database never generates its value.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using Renvevio.Infrastructure;

namespace Renvevio.DomainModels.Builders
{
    /// <summary>
    /// TemplateEmailEntity类的映射配置
    /// 表：tb_sys_template_email
    /// </summary>
    public class TemplateEmailEntityConfig : IEntityTypeConfiguration<TemplateEmailEntity>
    {
        /// <summary>
        /// Type mapping passed into every HasColumn call. It is protected so that a subclass
        /// overriding Configure can reuse it for added or changed columns.
        /// </summary>
        protected readonly IDbTypeMapping _mapping;

        /// <summary>
        /// The mapping is stored as given and is first used when Configure runs, so it must be set
        /// before the model is built.
        /// </summary>
        public TemplateEmailEntityConfig(IDbTypeMapping mapping)
        {
            _mapping = mapping;
        }
        /// <summary>
        /// Virtual so that a derived configuration can replace or extend the mappings. Columns
        /// marked IsRequired become non-nullable in the model, while the rest keep EF Core's
        /// default nullability for their property type.
        /// </summary>
        public virtual void Configure(EntityTypeBuilder<TemplateEmailEntity> entityType)
        {
            #region 库表:tb_sys_template_email;Entity:TemplateEmailEntity

            // Property
            entityType.Property(e => e.Id).HasColumn(_mapping, "id", System.Data.DbType.Int32).IsRequired();
            // 对应自定义模板ID
            entityType.Property(e => e.Owner).HasColumn(_mapping, "owner_id", System.Data.DbType.Int32).IsRequired();
            // Name has no IsRequired call, so its nullability follows the property's type, unlike
            // the Int32 and Boolean columns around it. The 64 passed here is the length argument.
            entityType.Property(e => e.Name).HasColumn(_mapping, "email_name", System.Data.DbType.String, 64);
            // 显示排序字段
            entityType.Property(e => e.Seq).HasColumn(_mapping, "seq", System.Data.DbType.Int32).IsRequired();
            // 邮件是否启用
            entityType.Property(e => e.State).HasColumn(_mapping, "is_active", System.Data.DbType.Boolean).IsRequired();
            // 记录创建人
            entityType.Property(e => e.CreateUser).HasColumn(_mapping, "create_user", System.Data.DbType.Int32).IsRequired();
            // 记录创建日期
            entityType.Property(e => e.CreateDate).HasColumn(_mapping, "create_date", System.Data.DbType.DateTime);
            // 触发机制：工作新建时触发，数据新增时触发，数据被更新时触發，每小时触发一次，每天触发一次，每周触发一次
            entityType.Property(e => e.ApplyTime).HasColumn(_mapping, "apply_time", System.Data.DbType.Int32).IsRequired();
            // 是否可编辑
            entityType.Property(e => e.Edit).HasColumn(_mapping, "is_edit", System.Data.DbType.Boolean).IsRequired();
            // 编辑选项：可编辑的字段，可跳过的环节，可转交的环节
            entityType.Property(e => e.EditOption).HasColumn(_mapping, "edit_option", System.Data.DbType.Int32).IsRequired();
            // 是否附带工作报告
            entityType.Property(e => e.AddReport).HasColumn(_mapping, "is_add_report", System.Data.DbType.Boolean).IsRequired();
            // 发送邮件格式：Html/TXT
            entityType.Property(e => e.FileType).HasColumn(_mapping, "file_type", System.Data.DbType.Int32).IsRequired();
            // 使用模板内容，模板区域唯一邮件模板编码
            entityType.Property(e => e.ContentArea).HasColumn(_mapping, "content_area", System.Data.DbType.String, 64);
            // 过滤条件
            entityType.Property(e => e.Filter).HasColumn(_mapping, "filter", System.Data.DbType.String, 4000);
            // Filter, RawFilter and AstFilter form a group of a text column, a raw text column and
            // a binary column. The same pattern repeats below for subject and body, with binary
            // lengths of 8000 against string lengths of 4000.
            entityType.Property(e => e.RawFilter).HasColumn(_mapping, "raw_filter", System.Data.DbType.String, 4000);
            entityType.Property(e => e.AstFilter).HasColumn(_mapping, "ast_filter", System.Data.DbType.Binary, 8000);
            // RECIPIENT：收件 ** sType变量
            entityType.Property(e => e.Address).HasColumn(_mapping, "address", System.Data.DbType.String, 4000);
            // COPYTO：抄送 ** sType变量
            entityType.Property(e => e.Copy).HasColumn(_mapping, "copy", System.Data.DbType.String, 4000);
            // Subject group: text, raw text and binary columns under the same length rule as the
            // filter group.
            entityType.Property(e => e.Subject).HasColumn(_mapping, "subject", System.Data.DbType.String, 4000);
            entityType.Property(e => e.RawSubject).HasColumn(_mapping, "raw_subject", System.Data.DbType.String, 4000);
            entityType.Property(e => e.AstSubject).HasColumn(_mapping, "ast_subject", System.Data.DbType.Binary, 8000);
            // Body group, stored in the same three-column form as subject and filter.
            entityType.Property(e => e.Body).HasColumn(_mapping, "body", System.Data.DbType.String, 4000);
            entityType.Property(e => e.RawBody).HasColumn(_mapping, "raw_body", System.Data.DbType.String, 4000);
            entityType.Property(e => e.AstBody).HasColumn(_mapping, "ast_body", System.Data.DbType.Binary, 8000);
            // AstQuery is a binary column with no text or raw counterpart in this mapping.
            entityType.Property(e => e.AstQuery).HasColumn(_mapping, "ast_query", System.Data.DbType.Binary, 8000);
            // ReferenceFields is given a length of 1000, shorter than the 4000 used by the other
            // free-text columns.
            entityType.Property(e => e.ReferenceFields).HasColumn(_mapping, "ref_field", System.Data.DbType.String, 1000);
            entityType.Property(e => e.InputParam).HasColumn(_mapping, "input_param", System.Data.DbType.String, 4000);
            // 工作发送时，需要判断流程的当前环节是否匹配，匹配才发送邮件
            entityType.Property(e => e.ActivityIdList).HasColumn(_mapping, "activity_id", System.Data.DbType.String, 4000);
            // 是操作前邮件(1)，还是操作后邮件(2)
            entityType.Property(e => e.WorkFlowTiming).HasColumn(_mapping, "workflow_timing", System.Data.DbType.Int32);

            // Keys
            entityType.HasKey(e => e.Id);
            // Because the database never generates Id, an entity added with Id 0 is inserted with
            // 0. The application must assign a unique value before saving, or the insert fails on
            // a duplicate key.
            entityType.Property(e => e.Id).ValueGeneratedNever();

            /* 映射表和实体类在名称上不一致,必须设置表name为：tb_sys_template_email */
            entityType.ToTable("tb_sys_template_email");

            #endregion
        }
    }
}
