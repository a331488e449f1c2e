/*
 * Describes one parameter of a stored procedure: its declared type and length, both kept as
 * strings, its position, and the expression that feeds it.
 */
namespace Renvevio.DomainModels
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    public class StoredProcedureParamEntity : NotificationEntityBase
    {
        public int Id { get; set; }

        public int Owner { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }

        public string Length { get; set; }

        public int Seq { get; set; }

        public string Expression { get; set; }

        public string RawExpression { get; set; }

        // Read from the database's procedure catalogue for the designer; not stored.
        [NotMapped]
        public bool IsInput { get; set; }

        /// <summary>
        /// Like IsInput, this flag is not persisted. A parameter can carry both flags at once,
        /// because nothing here ties them together.
        /// </summary>
        [NotMapped]
        public bool IsOutput { get; set; }

        [NotMapped]
        public string PageTypeKey { get; set; }
    }
}
