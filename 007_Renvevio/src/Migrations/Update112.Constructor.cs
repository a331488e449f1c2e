namespace Renvevio.Migrations
{
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Renvevio.SqlServer;

    /// <summary>
    /// SqlServer 更新
    /// </summary>
    public partial class Update112 : Migration
    {
        /// <summary>
        /// 数据库构造
        /// </summary>
        public Update112()
        {
        }
    }
}
