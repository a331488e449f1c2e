/*
 * Abstract base for conditions that evaluate to true or false; XmlSerializer reads and writes the
 * listed subclasses through members of this type.
 */
using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
	/// <summary>
	/// A new boolean node class needs its own XmlInclude here, or members typed as
	/// BooleanExpression cannot serialize it.
	/// </summary>
	[XmlType("BooleanExpression")]
	[XmlInclude(typeof(InPredicate))]
	[XmlInclude(typeof(LikePredicate))]
	[XmlInclude(typeof(BooleanNotExpression))]
	[XmlInclude(typeof(BooleanIsNullExpression))]
	[XmlInclude(typeof(BooleanBinaryExpression))]
	[XmlInclude(typeof(BooleanTernaryExpression))]
	[XmlInclude(typeof(BooleanParenthesisExpression))]
	[XmlInclude(typeof(BooleanComparisonExpression))]
	[XmlInclude(typeof(ExistsPredicate))]
	/// <summary>Represents an expression that evaluates to true or false.</summary>
	public abstract class BooleanExpression : SqlFragment
	{
		/// <summary>Accepts the children.</summary>
		/// <param name="visitor">The visitor.</param>
		public override void AcceptChildren(SqlFragmentVisitor visitor)
		{
			// Subclasses shown here visit their own operands first and then call this, so
			// base-class children are visited last.
			base.AcceptChildren(visitor);
		}
	}
}
