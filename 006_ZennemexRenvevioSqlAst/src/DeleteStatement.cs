/*
 * Top-level DELETE statement wrapping one DeleteSpecification; AcceptChildren visits the base
 * class's children first and the specification last.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("DeleteStatement")]
    public class DeleteStatement : DataModificationStatement
    {
        private DeleteSpecification _deleteSpecification;

        [XmlElement("spec")]
        public DeleteSpecification DeleteSpecification
        {
            get => _deleteSpecification;
            set => _deleteSpecification = value;
        }

        public override void Accept(SqlFragmentVisitor visitor)
        {
            if (visitor != null)
            {
                visitor.ExplicitVisit(this);
            }
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            base.AcceptChildren(visitor);
            // Skipped when null, so a statement without a specification can still be walked.
            DeleteSpecification?.Accept(visitor);
        }
    }
}
