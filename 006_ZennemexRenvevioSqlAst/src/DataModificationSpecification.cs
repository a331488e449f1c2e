using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// What UPDATE, DELETE and INSERT have in common: the table they change.
    /// </summary>
    [XmlType("DataModificationSpecification")]
    [XmlInclude(typeof(UpdateDeleteSpecificationBase))]
    public abstract class DataModificationSpecification : SqlFragment
    {
        private TableReference _target;

        [XmlElement("target")]
        public TableReference Target
        {
            get => _target;
            set => _target = value;
        }

        /// <summary>
        /// The target is visited first; subclasses visit their own parts after calling this.
        /// </summary>
        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            Target?.Accept(visitor);
            base.AcceptChildren(visitor);
        }
    }
}
