/*
 * A modification command whose entity state is given directly by the caller. The base receives the
 * supplied column modifications with a null schema and sensitive logging disabled.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Update;

namespace Renvevio.DomainModels
{
    public class DbModificationCommand : ModificationCommand
    {
        public DbModificationCommand(
           [NotNull] string name,
           EntityState state,
           [NotNull] IReadOnlyList<ColumnModification> columnModifications)
            : base(name, null, columnModifications, false)
        {
            EntityState = state;
        }

        /// <summary>
        /// The updated <see cref="EntityState" /> for the entity.
        /// </summary>
        public override EntityState EntityState { get; }
    }
}
