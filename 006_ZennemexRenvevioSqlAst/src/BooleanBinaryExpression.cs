using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
	[XmlType("BooleanBinaryExpression")]
	/// <summary>Represents a boolean binary expression.</summary>
	public class BooleanBinaryExpression : BooleanExpression
	{
		/// <summary>
		/// The And/Or operator is stored only here. BinaryExpressionType is computed from this
		/// value and is not written to XML, so changing the operator means changing TokenId.
		/// </summary>
		private int _tokenId;

		private BooleanExpression _firstExpression;

		private BooleanExpression _secondExpression;

		/// <summary>Gets or sets the new token identifier for the boolean operator to use.</summary>
		/// <returns>The new token identifier.</returns>
		[XmlElement("id")]
		public int TokenId
		{
			get
			{
				return _tokenId;
			}
			set
			{
				_tokenId = value;
			}
		}

		/// <summary>Gets or sets the first expression.</summary>
		/// <returns>The first expression.</returns>
		[XmlElement("first")]
		public BooleanExpression FirstExpression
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
		public BooleanExpression SecondExpression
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

		/// <summary>Gets or sets the type of the binary expression, either And or Or.</summary>
		/// <returns>The type of the binary expression.</returns>
		[XmlIgnore]
		public BooleanBinaryExpressionType BinaryExpressionType
		{
			get
			{
				// Only the ids 7 and 5002 give And. Every other value gives Or, including 0, the
				// default on a new node.
				if (_tokenId != 7 && _tokenId != 5002)
				{
					return BooleanBinaryExpressionType.Or;
				}
				return BooleanBinaryExpressionType.And;
			}
		}

		/// <summary>Accepts the specified visitor.</summary>
		/// <param name="visitor">The visitor.</param>
		public override void Accept(SqlFragmentVisitor visitor)
		{
			if (visitor != null)
			{
				visitor.ExplicitVisit(this);
			}
		}

		/// <summary>Accepts the children.</summary>
		/// <param name="visitor">The visitor.</param>
		public override void AcceptChildren(SqlFragmentVisitor visitor)
		{
			// The first operand is visited before the second, and null operands are skipped.
			FirstExpression?.Accept(visitor);
			SecondExpression?.Accept(visitor);
			base.AcceptChildren(visitor);
		}
	}
}
