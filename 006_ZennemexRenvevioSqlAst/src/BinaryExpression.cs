using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
	[XmlType("BinaryExpression")]
	/// <summary>Represents a binary expression.</summary>
	public class BinaryExpression : ScalarExpression
	{
		/// <summary>
		/// When unset, or when loaded from XML without an "op" element, this holds the enum's zero
		/// value.
		/// </summary>
		private BinaryExpressionType _binaryExpressionType;

		private ScalarExpression _firstExpression;

		private ScalarExpression _secondExpression;

		/// <summary>Gets or sets the type of the binary expression.</summary>
		/// <returns>The type of the binary expression.</returns>
		[XmlElement("op")]
		public BinaryExpressionType BinaryExpressionType
		{
			get
			{
				return _binaryExpressionType;
			}
			set
			{
				_binaryExpressionType = value;
			}
		}

		/// <summary>Gets or sets the first expression.</summary>
		/// <returns>The first expression.</returns>
		[XmlElement("first")]
		public ScalarExpression FirstExpression
		{
			get
			{
				return _firstExpression;
			}
			set
			{
				_firstExpression = value;
			}
		}

		/// <summary>Gets or sets the second expression.</summary>
		/// <returns>The second expression.</returns>
		[XmlElement("second")]
		public ScalarExpression SecondExpression
		{
			get
			{
				return _secondExpression;
			}
			set
			{
				_secondExpression = value;
			}
		}

		/// <summary>Accepts the specified visitor.</summary>
		/// <param name="visitor">The visitor.</param>
		public override void Accept(SqlFragmentVisitor visitor)
		{
			// A null visitor is a no-op, not an error.
			if (visitor != null)
			{
				visitor.ExplicitVisit(this);
			}
		}

		/// <summary>Accepts the children.</summary>
		/// <param name="visitor">The visitor.</param>
		public override void AcceptChildren(SqlFragmentVisitor visitor)
		{
			// The first operand is always visited before the second, so visitors see operands in
			// source order. A null operand is skipped silently.
			FirstExpression?.Accept(visitor);
			SecondExpression?.Accept(visitor);
			base.AcceptChildren(visitor);
		}
	}
}
