using System;
using Renvevio.DomainModels;
using WebApplication.Extensions;
using Xunit;

namespace Renvevio.Tests.Web
{
    public class TypeExtensionsTests
    {
        [Theory]
        [InlineData(typeof(string), DataFieldType.Text)]
        [InlineData(typeof(long), DataFieldType.Integer)]
        [InlineData(typeof(int?), DataFieldType.Integer)]
        [InlineData(typeof(decimal), DataFieldType.Numeric)]
        [InlineData(typeof(double), DataFieldType.Numeric)]
        [InlineData(typeof(DateTime), DataFieldType.Datetime)]
        [InlineData(typeof(bool), DataFieldType.Boolean)]
        [InlineData(typeof(byte[]), DataFieldType.Unknown)]
        public void ColumnTypesGiveTheirBaseType(Type type, DataFieldType expected)
        {
            Assert.Equal(expected, type.ToBaseType());
        }
    }
}
