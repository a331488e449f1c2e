/*
 * Select element that assigns an expression to a variable, with an assignment kind stored next to
 * them, serialized as var, expr and kind.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("SelectSetVariable")]
    public class SelectSetVariable : SelectElement
    {
        private VariableReference _variable;

        private ScalarExpression _expression;

        /// <summary>
        /// Serialized but not visited, since only the variable and the expression are passed to the
        /// visitor.
        /// </summary>
        private AssignmentKind _assignmentKind;

        [XmlElement("var")]
        public VariableReference Variable
        {
            get
            {
                return _variable;
            }
            set
            {
                _variable = value;
            }
        }

        [XmlElement("expr")]
        public ScalarExpression Expression
        {
            get
            {
                return _expression;
            }
            set
            {
                _expression = value;
            }
        }

        [XmlElement("kind")]
        public AssignmentKind AssignmentKind
        {
            get
            {
                return _assignmentKind;
            }
            set
            {
                _assignmentKind = value;
            }
        }

        public override void Accept(SqlFragmentVisitor visitor)
        {
            visitor?.ExplicitVisit(this);
        }

        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            // The variable is visited before the expression, each skipped when null, and then the
            // base children.
            Variable?.Accept(visitor);
            Expression?.Accept(visitor);
            base.AcceptChildren(visitor);
        }
    }
}
