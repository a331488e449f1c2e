using System.Xml.Serialization;

namespace Zennemex.Renvevio.Sql.Ast
{
	/// <summary>
	/// The XML names on these properties are the saved form of the node. Renaming one stops XML
	/// written under the old name from loading back into that property.
	/// </summary>
	[XmlType("AssignmentSetClause")]
	/// <summary>Represents a set clause as an assignment.</summary>
	public class AssignmentSetClause : SetClause
	{
		private VariableReference _variable;

		private ColumnReferenceExpression _column;

		private ScalarExpression _newValue;

		private AssignmentKind _assignmentKind;

		/// <summary>Gets or sets the variable.</summary>
		/// <returns>The variable.</returns>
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

		/// <summary>Gets or sets the column.</summary>
		/// <returns>The column.</returns>
		[XmlElement("column")]
		public ColumnReferenceExpression Column
		{
			get
			{
				return _column;
			}
			set
			{
				_column = value;
			}
		}

		/// <summary>Gets or sets an expression that represents the new value of the column.</summary>
		/// <returns>An expression that represents the new value of the column.</returns>
		[XmlElement("newValue")]
		public ScalarExpression NewValue
		{
			get
			{
				return _newValue;
			}
			set
			{
				_newValue = value;
			}
		}

		/// <summary>Gets or sets the assignment kind.</summary>
		/// <returns>The assignment kind.</returns>
		[XmlElement("op")]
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

		/// <summary>Accepts the specified visitor.</summary>
		/// <param name="visitor">The visitor.</param>
		public override void Accept(SqlFragmentVisitor visitor)
		{
			// A null visitor is ignored rather than rejected, so Accept never throws for it.
			if (visitor != null)
			{
				visitor.ExplicitVisit(this);
			}
		}

		/// <summary>Accepts the children.</summary>
		/// <param name="visitor">The visitor.</param>
		public override void AcceptChildren(SqlFragmentVisitor visitor)
		{
			// Children are visited as variable, then column, then new value, and unset ones are
			// skipped. AssignmentKind is a plain value and is never visited.
			Variable?.Accept(visitor);
			Column?.Accept(visitor);
			NewValue?.Accept(visitor);
			base.AcceptChildren(visitor);
		}
	}
}
