namespace Zennemex.Renvevio.Sql.Ast
{
    /// <summary>
    /// A fragment represents a SetColumnFunctionCallClause in T-SQL.
    /// </summary>
    public class FunctionCallSetClause : SetClause
    {
        /// <summary>
        /// No XML attributes here, so it serializes under its class and property names.
        /// </summary>
        private FunctionCall _mutatorFunction;

        /// <summary>
        /// Gets the mutator function.
        /// </summary>
        /// <value>
        /// The mutator function.
        /// </value>
        public FunctionCall MutatorFunction
        {
            get => _mutatorFunction;
            set => _mutatorFunction = value;
        }

        public override void Accept(SqlFragmentVisitor visitor)
        {
        }

        /// <summary>
        /// Visits the mutator call before the base walk. A null mutator is skipped.
        /// </summary>
        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            MutatorFunction?.Accept(visitor);
            base.AcceptChildren(visitor);
        }
    }
}
