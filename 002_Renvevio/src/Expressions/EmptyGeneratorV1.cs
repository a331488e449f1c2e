/*
 * Token generator whose Generate writes nothing, so using it leaves the command builder unchanged.
 */
using Zennemex.Renvevio.Sql.Ast;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;

namespace Renvevio.Expressions
{
  internal class EmptyGeneratorV1 : TokenGeneratorBase
  {
    public EmptyGeneratorV1() : base(false)
    {
    }

    public override void Generate(IRelationalCommandBuilder builder)
    {
    }
  }
}
