/*
 * Supplies the SQL Server details for the shared database initialization in DatabaseInitOperations
 * by overriding its hooks. These cover where SQL script files are found, and catalogs of
 * aggregate, conversion, date-time, math and string function templates with Chinese display names
 * and notes. They also cover raw SQL that fills the helper tables tb_pub_date and tb_pub_ordinal.
 * The two fill methods only insert rows, so both tables must already exist when the builder runs
 * the SQL. Each catalog method builds a fresh array on every call and shares no state.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using System.Collections.Generic;
using System.IO;
using Renvevio.DomainModels;
using Renvevio.Migrations;

namespace Renvevio.SqlServer.Migrations
{
    /// <summary>
    /// Holds no fields; every result is either a literal array or a string built from the current
    /// working directory.
    /// </summary>
    public class SqlSeverInitOperations : DatabaseInitOperations
    {
        public SqlSeverInitOperations() { }

        /// <summary>
        /// Resolves from the parent of the current working directory, not the assembly location, so
        /// the result changes with where the process starts. For example, a working directory of
        /// /app/bin and file init.sql gives /app/scripts/sqlserver/init.sql.
        /// </summary>
        protected override string ScriptFile(string filename)
        {
            return Path.Combine(Path.GetDirectoryName(Directory.GetCurrentDirectory()), "scripts", "sqlserver", filename);
        }

        /// <summary>
        /// Each entry pairs a call template, with bracketed placeholders for the argument, with a
        /// description. All six take a single field.
        /// </summary>
        protected override IReadOnlyList<FunctionEntity> AggregateFunctions()
        {
            return new FunctionEntity[] {
                new FunctionEntity() { FunName = "合计([数字型字段名])", Note = "函数返回数值型字段的合计值" },
                new FunctionEntity() { FunName = "平均([数字型字段名])", Note = "函数返回数值型字段的平均值" },
                new FunctionEntity() { FunName = "计数([字段名])", Note = "函数返回字段的个数" },
                new FunctionEntity() { FunName = "计数排除重复([字段名])", Note = "函数返回字段不重复的个数" },
                new FunctionEntity() { FunName = "最大值([字段名])", Note = "函数返回字段的最大值" },
                new FunctionEntity() { FunName = "最小值([字段名])", Note = "函数返回字段的最小值" },
            };
        }

        /// <summary>
        /// The templates keep SQL Server-style fragments such as AS CHAR and datetime inside the
        /// display name, so they are passed through as literal text in the template.
        /// </summary>
        protected override IReadOnlyList<FunctionEntity> ConvertFunctions()
        {
            return new FunctionEntity[] {
                new FunctionEntity() { FunName = "数值转字符([数值] AS CHAR)", Note = "将数值类型转换成字符类型" },
                new FunctionEntity() { FunName = "日期转字符([日期],[格式])", Note = "将日期类型转换成字符类型" },
                new FunctionEntity() { FunName = "字符转日期型(datetime,[字符串],[格式])", Note = "将字符类型转换成日期类型" },
                new FunctionEntity() { FunName = "空值转替换值([字符串] ,[替换字符串])", Note = "将字段中为NULL的记录替换为指定任何类型的值" },
            };
        }

        /// <summary>
        /// Some templates, such as the quarter and weekday entries, are whole expressions or take a
        /// unit keyword, not just a bracketed argument. The unit codes listed in the notes differ
        /// between the add and difference entries.
        /// </summary>
        protected override IReadOnlyList<FunctionEntity> DateTimeFunctions()
        {
            return new FunctionEntity[] {
                new FunctionEntity() { FunName = "年份([日期])", Note = "函数返回指定日期的年份值。例：年份('2015-1-1')，年份(产品销货单_主表.发货日期)" },
                new FunctionEntity() { FunName = "月份([日期])", Note = "函数返回指定日期的月份值。比如：月份('2015-3-5')=3" },
                new FunctionEntity() { FunName = "日期([日期])", Note = "函数返回指定日期的日值。比如：日期('2015-3-5')=5" },
                new FunctionEntity() { FunName = "(季度值([日期])-1)/3+1", Note = "函数返回指定日期的季度值。比如：(季度值('2015-3-5')-1)/3+1 = 3" },
                new FunctionEntity() { FunName = "星期值(weekday,[日期])", Note = "函数返回指定日期的星期值(从周一到周日对应：1,2,3,4,5,6,7)。比如：2015-3-5是星期四，那么星期值(weekday,'2015-3-5')=4" },
                new FunctionEntity() { FunName = "日期加减(unit,1,[日期])", Note = "函数返回一个日期加上一段时间偏移量的结果。例如 unit=d 表示 N的单位为日。 unit的设定值如下： yyyy Year年  Quarter 季 m Month 月 d Day 日 ww week 星期 hh Hour 时 n Minute 分 s Second 秒" },
                new FunctionEntity() { FunName = "日期间隔(unit,[开始日期],[结束日期])", Note = "函数返回两个日期的差值，以给定的unit作为基本时间计算单位 ,unit的设定值如下：yy 年 qq 季度 mm 月 dd 天 wk 周 hh 小时 n 分钟 ss 秒" },
                new FunctionEntity() { FunName = "月天数([日期])", Note = "函数返回日期中月份的总天数" },
                new FunctionEntity() { FunName = "星期一([日期])", Note = "函数返回日期所在星期的星期一" },
                new FunctionEntity() { FunName = "年月日([日期])", Note = "函数返回日期的年月日字符串20120501" },
                new FunctionEntity() { FunName = "年月([日期])", Note = "函数返回日期的年和月组合字符串例如:201205" },
                new FunctionEntity() { FunName = "月初([日期])", Note = "函数返回本月第一天" },
                new FunctionEntity() { FunName = "月末([日期])", Note = "函数返回本月最后一天" },
                new FunctionEntity() { FunName = "年初([日期])", Note = "函数返回本年第一天" },
                new FunctionEntity() { FunName = "年末([日期])", Note = "函数返回本年最后一天" },
                new FunctionEntity() { FunName = "季初([日期])", Note = "函数返回日期所在季度起始日期" },
                new FunctionEntity() { FunName = "季末([日期])", Note = "函数返回日期所在季度结束日期" },
            };
        }

        /// <summary>
        /// Two-argument entries such as the rounding, angle and power templates take their second
        /// placeholder as a separate bracketed argument after a comma.
        /// </summary>
        protected override IReadOnlyList<FunctionEntity> MathFunctions()
        {
            return new FunctionEntity[] {
                new FunctionEntity() { FunName = "四舍五入([字段名],[小数位数])", Note = "此函数返回字段的四舍五入" },
                new FunctionEntity() { FunName = "绝对值([字段名])", Note = "此函数返回字段的绝对值" },
                new FunctionEntity() { FunName = "反余弦([字段名])", Note = "此函数返回字段的反余弦值" },
                new FunctionEntity() { FunName = "反正弦([字段名])", Note = "此函数返回字段的反正弦值" },
                new FunctionEntity() { FunName = "反正切([字段名])", Note = "此函数返回字段的反正切值" },
                new FunctionEntity() { FunName = "方位角([字段名1],[字段名2])", Note = "此函数返回y/x点的角度" },
                new FunctionEntity() { FunName = "最小取整([字段名])", Note = "此函数返回大于或等于字段的最小整数" },
                new FunctionEntity() { FunName = "余弦([字段名])", Note = "此函数返回字段的余弦值" },
                new FunctionEntity() { FunName = "余切([字段名])", Note = "此函数返回字段的余切值" },
                new FunctionEntity() { FunName = "角度([字段名])", Note = "此函数返回字段的角度值" },
                new FunctionEntity() { FunName = "指数([字段名])", Note = "此函数返回字段的指数值" },
                new FunctionEntity() { FunName = "最大取整([字段名])", Note = "此函数返回小于或等于字段的最大整数" },
                new FunctionEntity() { FunName = "自然对数([字段名])", Note = "此函数返回字段的自然对数" },
                new FunctionEntity() { FunName = "常用对数([字段名])", Note = "此函数返回字段的常用对数(即：以 10 为底的对数)" },
                new FunctionEntity() { FunName = "圆周率()", Note = "此函数返回 PI 的常量值" },
                new FunctionEntity() { FunName = "幂([字段名],[幂值])", Note = "此函数返回字段的指定幂的值" },
                new FunctionEntity() { FunName = "弧度([字段名])", Note = "此函数返回字段的弧度值" },
                new FunctionEntity() { FunName = "符号([字段名])", Note = "此函数返回字段的正号 (+1)、零 (0) 或负号 (-1)" },
                new FunctionEntity() { FunName = "正弦([字段名])", Note = "此函数返回字段的正弦值" },
                new FunctionEntity() { FunName = "平方根([字段名])", Note = "此函数返回字段的平方根值" },
                new FunctionEntity() { FunName = "平方([字段名])", Note = "此函数返回字段的平方值" },
                new FunctionEntity() { FunName = "正切([字段名])", Note = "此函数返回字段的正切值" },
            };
        }

        /// <summary>
        /// The search entry marks its third argument as optional in the template text itself. The
        /// intersection entry documents its 0 or 1 result only in its note.
        /// </summary>
        protected override IReadOnlyList<FunctionEntity> StringFunctions()
        {
            return new FunctionEntity[] {
                new FunctionEntity() { FunName = "取子串([字符串],[起始位置],[截取长度])", Note = "取一个字符串的子串,从起始位置开始" },
                new FunctionEntity() { FunName = "字符串长度([字符串])", Note = "获取一个字符串的长度" },
                new FunctionEntity() { FunName = "转大写([字符串])", Note = "将字符串转化为大写形式" },
                new FunctionEntity() { FunName = "转小写([字符串])", Note = "将字符串转化为小写形式" },
                new FunctionEntity() { FunName = "去左边空格([字符串])", Note = "去除字符串左边的所有空格" },
                new FunctionEntity() { FunName = "去右边空格([字符串])", Note = "去除字符串右边的所有空格" },
                new FunctionEntity() { FunName = "取文本左边([字符串],[长度])", Note = "返回字符串中最左侧指定数目的字符" },
                new FunctionEntity() { FunName = "取文本右边([字符串],[长度])", Note = "返回字符串中最右侧指定数目的字符" },
                new FunctionEntity() { FunName = "查找字符([条件],[字符串],[起始位置(可忽略参数)])", Note = "返回字符串中指定字符的开始位置" },
                new FunctionEntity() { FunName = "替换字符串([字符串],[被替换字符串],[替换为字符串])", Note = "替换字符串中被替换的内容" },
                new FunctionEntity() { FunName = "重复字符串([字符串],[重复次数])", Note = "返回字符串重复指定次数的结果" },
                new FunctionEntity() { FunName = "拼音码([字符串])", Note = "获取指定字符串拼音码" },
                new FunctionEntity() { FunName = "字符串有交集([字符串1],[字符串2],[字符串2分词符],[字符串1分词符])", Note = "拆分字符串2为字符串数组，逐个检查字符串1中是否包含带分词符号的子字符串，如果没有返回0；有交集返回1" },
            };
        }

        /// <summary>
        /// Fills tb_pub_date with one row per consecutive day starting at 2010-01-01, inside the
        /// migration's transaction because suppressTransaction is false.
        /// </summary>
        protected override void InitializeTablePubDate(MigrationBuilder builder)
        {
            // master.dbo.spt_values rows of type 'p' are SQL Server's built-in run of integers
            // from 0 to 2047. That is why each batch stops at 2000 and the date range is split
            // into four inserts. The first batch adds offsets 0 to 2000, which is 2001 days. Each
            // later batch reads the newest date and adds number+1, so it continues on the next day
            // without repeating the last one. The total is 2001 + 2001 + 2001 + 1667 = 7670
            // consecutive days. Rerunning this on a filled table appends duplicates of the first
            // 2001 days.
            builder.Sql(@"DECLARE @p0 DATE = '2010-01-01';
INSERT INTO tb_pub_date
SELECT DATEADD(DAY, number, @p0) AS id FROM master.dbo.spt_values WHERE type='p' AND number BETWEEN 0 AND 2000 ORDER BY number;

SELECT TOP(1) @p0 = id FROM dbo.tb_pub_date ORDER BY id DESC;
INSERT INTO tb_pub_date
SELECT DATEADD(DAY, number+1, @p0) AS id FROM master.dbo.spt_values WHERE type='p' AND number BETWEEN 0 AND 2000 ORDER BY number;

SELECT TOP(1) @p0 = id FROM dbo.tb_pub_date ORDER BY id DESC;
INSERT INTO tb_pub_date
SELECT DATEADD(DAY, number+1, @p0) AS id FROM master.dbo.spt_values WHERE type='p' AND number BETWEEN 0 AND 2000 ORDER BY number;

SELECT TOP(1) @p0 = id FROM dbo.tb_pub_date ORDER BY id DESC;
INSERT INTO tb_pub_date
SELECT DATEADD(DAY, number+1, @p0) AS id FROM master.dbo.spt_values WHERE type='p' AND number BETWEEN 0 AND 1666 ORDER BY number;", suppressTransaction: false);
        }

        /// <summary>
        /// Fills tb_pub_ordinal with the integers 1 to 2000 as a counting table. Zero is left out
        /// by the BETWEEN lower bound.
        /// </summary>
        protected override void InitializeTablePubOrdinal(MigrationBuilder builder)
        {
            // Uses the same spt_values number source as the date table, so the upper bound must
            // stay at or below 2047 unless another row source is joined in.
            builder.Sql(@"INSERT INTO tb_pub_ordinal
SELECT number AS id FROM master.dbo.spt_values WHERE type = 'p' AND number BETWEEN 1 AND 2000 ORDER BY number;", suppressTransaction: false);
        }
    }
}
