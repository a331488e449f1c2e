/*
 * Holds a template's persisted settings and audit fields, plus unmapped display names, child
 * sheets and an operation type. Several properties start away from their type defaults: Owner is
 * -1, and State, AddRow, AddMultiRow and DelRow are true. A new instance, including a
 * TemplateMobileEntity, therefore differs from an all-zero row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class TemplateEntity : NotificationEntityBase
    {
        public int Id { get; set; }

        /// <summary>
        /// Starts at -1, not 0, on every new instance.
        /// </summary>
        public int Owner { get; set; } = -1;

        public int Seq { get; set; }

        public int Type { get; set; }

        public string Name { get; set; }

        public bool State { get; set; } = true;

        public bool MobileState { get; set; }

        public int MobileIconId { get; set; }

        public bool IsDeleted { get; set; }

        public bool Zero { get; set; }

        public int Version { get; set; }


        public string LockFilter { get; set; }

        public string RawLockFilter { get; set; }


        public int? WorkMode { get; set; }

        public bool AddRow { get; set; } = true;

        public bool AddMultiRow { get; set; } = true;

        public bool DelRow { get; set; } = true;

        public int? AddMode { get; set; }

        public int? ViewMode { get; set; }

        public int? EditMode { get; set; }

        public int? DisplayMode { get; set; }


        public int CreateUser { get; set; }

        /// <summary>
        /// Nullable here, as is LastModDate, unlike the non-nullable CreateDate on
        /// QueryFormulaEntity.
        /// </summary>
        public DateTime? CreateDate { get; set; }

        /// <summary>
        /// Creator and Editor are unmapped text fields beside the persisted CreateUser and
        /// LastModUser integers.
        /// </summary>
        [NotMapped]
        public string Creator { get; set; }


        public int LastModUser { get; set; }

        public DateTime? LastModDate { get; set; }

        [NotMapped]
        public string Editor { get; set; }


        public bool Hide { get; set; }

        public bool AddColumn { get; set; }

        public bool AddMultiColumn { get; set; }

        public bool DelColumn { get; set; }

        public int ScrollBar { get; set; }

        public string PdfOption { get; set; }

        public int UploadMode { get; set; }

        public bool Compressable { get; set; }

        public int MobileDisplayMode { get; set; }

        public int MobileEntryMode { get; set; }

        public string MobileSubtitle { get; set; }

        public int MobileOpenMode { get; set; }

        public int EnterOption { get; set; }

        /// <summary>
        /// Unmapped, so Children stays null until assigned.
        /// </summary>
        [NotMapped]
        public IList<DataSheetEntity> Children { get; set; }

        [NotMapped]
        public int OperationType { get; set; }

        public int? StrategyId { get; set; }
    }
}
