using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
	[XmlType("BooleanComparisonExpression")]
	/// <summary>Represents a boolean comparison expression.</summary>
	public class BooleanComparisonExpression : BooleanExpression
	{
		/// <summary>
		/// When unset, or missing from loaded XML, this holds the enum's zero value.
		/// </summary>
		private BooleanComparisonType _comparisonType;

		private ScalarExpression _firstExpression;

		private ScalarExpression _secondExpression;

		/// <summary>Gets or sets the type of the comparison.</summary>
		/// <returns>The type of the comparison.</returns>
		[XmlElement("op")]
		public BooleanComparisonType ComparisonType
		{
			get
			{
				return _comparisonType;
			}
			set
			{
				_comparisonType = value;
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
			// A null visitor is ignored rather than causing an exception.
			if (visitor != null)
			{
				visitor.ExplicitVisit(this);
			}
		}

		/// <summary>Accepts the children.</summary>
		/// <param name="visitor">The visitor.</param>
		public override void AcceptChildren(SqlFragmentVisitor visitor)
		{
			// The left side is visited before the right. A null side is skipped, so partly built
			// comparisons can still be walked.
			FirstExpression?.Accept(visitor);
			SecondExpression?.Accept(visitor);
			base.AcceptChildren(visitor);
		}
	}
}
