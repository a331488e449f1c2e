/*
 * Abstract fragment base whose child walk only forwards to SqlFragment.
 */
namespace Zennemex.Renvevio.Sql.Ast
{
    public abstract class InsertSource : SqlFragment
    {
        public override void AcceptChildren(SqlFragmentVisitor visitor)
        {
            base.AcceptChildren(visitor);
        }
    }
}
