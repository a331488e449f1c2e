/*
 * AST node for a function call: an optional call target, the function name, an owned list of
 * argument expressions, a numeric function id and an optional UniqueRowFilter. AcceptChildren
 * visits the base children, then the call target, the name, and each argument in order.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
    [XmlType("FunctionCall")]

    public class FunctionCall : PrimaryExpression
    {
        /// <summary>
        /// Readonly and never null; the Parameters setter copies into it, and null leaves it empty.
        /// </summary>
        private readonly List<ScalarExpression> _parameters = new List<ScalarExpression>();

        private int _functionId;

        private Identifier _functionName;

        private UniqueRowFilter _uniqueRowFilter;

        private CallTarget _callTarget;

        [XmlElement("id")]
        public int FunctionId
        {
            get => _functionId;
            set => _functionId = value;
        }

        [XmlElement("call")]
        public CallTarget CallTarget
        {
            get => _callTarget;
            set => _callTarget = value;
        }

        [XmlElement("name")]
        public Identifier FunctionName
        {
            set => _functionName = value;
            get => _functionName;
        }

        [XmlArray("p")]
        public List<ScalarExpression> Parameters
        {
            set
            {
                _parameters.Clear();

                if (value != null)
                {
                    _parameters.AddRange(value);
                }
            }
            get => _parameters;
        }

        [XmlElement("u")]
        public UniqueRowFilter UniqueRowFilter
        {
            get => _uniqueRowFilter;
            set => _uniqueRowFilter = value;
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
            // Reads the fields directly; the properties are plain wrappers over them, so the
            // result is the same.
            _callTarget?.Accept(visitor);
            _functionName?.Accept(visitor);
            // Arguments are visited in list order; the count is read once and elements are called
            // without a null check.
            for (int c = 0, f = Parameters.Count; c < f; c++)
            {
                Parameters[c].Accept(visitor);
            }
        }
    }
}
