namespace Zennemex.Renvevio.Sql
{
    /// <summary>
    /// Explicit values group the functions in blocks of a thousand: 1..9 are aggregates, 1000s date
    /// and time, 2000s numeric, 3000s string, 4000s conversion, and 5000 upward the custom
    /// functions. For example, Round is 2017, and 2017 / 1000 = 2, the numeric block. New members
    /// should stay inside their block.
    /// </summary>
    public enum SqlFunctionType
    {
        // Aggregate functions
        Avg = 1,                //平均值
        Count  = 2,             //计数
        Max = 3,                //最大值
        Min = 4,                //最小值
        Stdev = 5,              //样本标准差
        Stdevp = 6,             //总体标准差
        Sum = 7,                //和
        Var = 8,                //样本方差
        Varp = 9,               //总体方差
        // T-SQL aggregate and window functions the expression corrector treats as aggregates;
        // values inferred, appended inside the aggregate block.
        Binding_Check = 10,
        Grouping = 11,
        Grouping_ID = 12,
        Binary_Checksum = 13,
        Checksum_Agg = 14,
        First_Value = 15,
        Last_Value = 16,
        //Date and time functions
        Dateadd = 1000,         //在指定日期加上一段时间的基础上，返回新的datetime值
        Datediff = 1001,        //返回两个指定日期之间跨越的日期、时间边界数。
        Datepart = 1002,        //返回一个数字，表示日期的单独部分。
        Day = 1003,             //返回一个代表月份中某天的整数。
        Getdate = 1004,         //返回当前的时间和日期
        Getutcdate = 1005,      //返回表示当前UTC时间(通用协调时间或格林威治标准时间)的datetime值
        Isdate = 1006,          //确定所输入的表达式是否是一个有效的日期。
        Month = 1007,           //返回一个代表月份的整数
        Sysdatetime = 1008,     //和GETDATE()基本相同
        Sysdatetimeoffset = 1009,   //返回包含时区偏移量的datetimeoffset值
        Sysutcdatetime = 1010,  //返回datetime2(7)值的格式为yyyy-mm-dd hh:mm:ss.fffffff。 年份以四位数表示。 月、日、小时、分钟、秒和小数秒以两位数表示。
        Switchoffset = 1011,    //返回日期及时间值，排在输入时区偏移量内已修改的时间及日期。
        Todatetimeoffset = 1012,    //接受表达式并返回一个datetimeoffset实例，该实例设置为指定数值的时区偏移量
        Year = 1013,            //返回表示指定日期的年份的整数。
        // Numeric Functions
        Abs = 2000,             //返回给定数字表达式的正数形式
        Acos = 2001,            //返回角度(以弧度为单位)，给定一定范围内的余弦值
        Asin = 2002,            //返回角度(以弧度为单位)，给定一定范围内的正弦值
        Atan = 2003,            //返回弧度数，指定范围内的正切
        Atan2 = 2004,           //返回以弧度为单位的角度，给定范围内的正切
        Ceiling = 2005,         //返回大于或等于指定数字表达式的最小整数
        Cos = 2006,             //返回指定角度的余弦
        Cot = 2007,             //返回指定角度的余切
        Degrees = 2008,         //返回以弧度指定的角的相应角度
        Exp = 2009,             //返回指定浮点表达式的指数。
        Floor = 2010,           //返回小于或等于指定数字表达式的最大整数
        Log = 2011,             //返回给定数字表达式和基数的对数
        Log10 = 2012,           //返回指定浮点表达式的以10为底的对数
        Pi = 2013,              //返回圆周率PI信息。 返回值以float类型为主。
        Power = 2014,           //返回指定值的幂
        Radians = 2015,         //返回指定数字表达式的角度(以度为单位)弧度
        Rand = 2016,            //返回[0,1]之间的随机值
        Round = 2017,           //返回指定数字表达式，设置为指定的长度或精度
        Sign = 2018,            //返回指定值的符号(+1、0或-1)
        Sin = 2019,             //返回指定弧度指定范围内的正弦
        Sqrt = 2020,            //返回指定浮点值的平方根
        Square = 2021,          //返回指定值的平方
        Tan = 2022,             //返回指定弧度的正切
        // String Functions
        Ascii = 3000,           //返回字符表达式最左端字符的ASCII代码
        Char = 3001,            //根据ASCII码返回对应的字符
        Charindex = 3002,       //返回字符或者字符串在另一个字符串中的起始位置
        Concat = 3003,          //将多个值(字符串)连接为一个结果(字符串),如果值为null，则会被视为空字符串处理
        /// <summary>
        /// Has no comment; it is the separator-taking form of Concat.
        /// </summary>
        ConcatWs = 3004,
        Difference = 3005,      //返回两个字符表达式的SOUNDEX之间的差异值。返回0~4的整值，0表示相似性很弱或者没有相似性,4表示非常相似，甚至有可能相同
        Format = 3006,          //返回值的格式化表达式
        Left = 3007,            //返回字符串从左侧开始指定数量的字符
        Len = 3008,             //返回指定字符表达式的字符数，其中不包含尾随空格。
        Lower = 3009,           //返回小写表达式
        Ltrim = 3010,           //返回删除了前导空格的字符表达式
        Nchar = 3011,           //按照Unicode字符集标准返回具有指定整数代码的Unicode 字符。
        Patindex = 3012,        //返回指定表达式中某模式第一次出现的起始位置，在所有的文本和字符数据类型中均有效。找不到模式则返回 0。
        Quotename = 3013,       //返回带有分隔符的Unicode字符串，这些分隔符的添加是为了使输入字符串成为有效的SQL Server分隔标识符
        Replace = 3014,         //将给定截断中的任何出现的指定字符串替换为另一个指定字符串
        Replicate = 3015,       //按照指定的次数重复一个字符串表达式
        Reverse = 3016,         //反转
        Right = 3017,           //返回字符串从右侧开始指定数量的字符
        Rtrim = 3018,           //返回删除了后缀空格的字符表达式
        Soundex = 3019,         //返回四个字符的SOUNDEX代码
        Space = 3020,           //返回由指定的空格数组成的字符串
        Str = 3021,             //返回由数字数据转换来的字符数据
        Stuff = 3022,           //删除指定长度的字符并在指定的起始点插入另一组字符
        Substring = 3023,       //返回字符串表达式部分
        Trim = 3024,            //删除去掉前导空格和尾部空格(所有空格)
        Unicode = 3025,         //按照 Unicode 标准的定义，返回输入表达式的第一个字符的整数值
        Upper = 3026,           //返回大写表达式
        // Convert Functions
        Cast = 4000,            //将表达式从一种类型转换为另一种类型，包括datetime类型
        Convert = 4001,         //格式化结果转换为其他类型
        Isnull = 4002,          //替代值value1的null值
        Isnumeric = 4003,       //确定表达式是否为有效的数值类型
        Newid = 4004,           //创建唯一值
        Nullif = 4005,          //value1、value2如果相等返回null
        Boolif = 4006,          //如果布尔为真，返回value1，否则value2
        // Custom Build In Functions
        CnIsull = 5000,         //替代值判空
        CnAvg = 5001,           //平均值
        CnCount = 5002,         //计数
        CnCountDistinct = 5003, //去重计数
        CnMax = 5004,           //最大值
        CnMin = 5005,           //最小值
        CnSum = 5006,           //求和
        CnSubstring = 5007,     //截取子串
        CnLen = 5008,           //字符串长度
        CnUpper = 5009,         //字符大写
        CnLower = 5010,         //字符小写
        CnLtrim = 5011,         //去左空格
        CnRtrim = 5012,         //去右空格
        CnLeft = 5013,          //截取左部
        CnRight = 5014,         //截取右部
        CnCharindex = 5015,     //字符索引
        CnReplace = 5016,       //替换
        CnReplicate = 5017,     //复制
        CnAbs = 5018,           //绝对值
        CnAcos = 5019,          //Acos
        CnAsin = 5020,          //Asin
        CnAtan = 5021,          //Atan
        CnAtan2 = 5022,          //Atan2
        CnCeiling = 5023,         //取上界
        CnCos = 5024,            //Cos
        CnCot = 5025,            //Cot
        CnDegrees = 5026,        //角度
        CnExp = 5027,            //Exp
        CnFloor = 5028,          //取下界
        CnLog = 5029,            //Log
        CnLog10 = 5030,           //Log10
        CnPi = 5031,             //Pi
        CnPower = 5032,          //幂
        CnRadians = 5033,        //弧度
        CnRand = 5034,           //随机
        CnRound = 5035,          //四舍五入
        CnSign = 5036,           //符号
        CnSin = 5037,          //Sin
        CnSqrt = 5038,          //平方根
        CnSquare = 5039,        //平方
        CnTan = 5040,           //Tan
        CnYear = 5041,          //Year
        CnMonth = 5042,         //Month
        CnDay = 5043,           //Day
        CnMaxDate = 5044,       //MaxDate
        CnMinDate = 5045,       //MinDate

        /// <summary>
        /// A further custom block for date and pinyin helpers, kept separate from the 5000 range.
        /// </summary>
        PinyinCode = 6000,      //拼音编码
        DateOffset = 6001,      //日期偏移
        DateDiffer = 6002,      //相隔天数
        QuarterValue = 6003,    //季值
        WeekValue = 6004,       //周值
        WeekMonday = 6005,      //周一/周日
        MonthBegin = 6006,      //月首
        MonthDays = 6007,       //月天数
        MonthEnd = 6008,        //月末
        QuarterBegin = 6009,    //季首
        QuarterEnd = 6010,      //季末
        YearBegin = 6011,       //年首
        YearEnd = 6012,         //年末
        YearMonthDay = 6013,    //年月日
        YearMonth = 6014,       //年月
        Quarter = 6015,         //季度
        Weekday = 6016,         //周日期

        /// <summary>
        /// Conversion helpers between numbers, strings and dates get a block of their own starting
        /// at 7000.
        /// </summary>
        NumToString = 7000,      //数字转字符串
        DateToString = 7001,     //日期转字符串
        StringToDate  = 7002,    //字符串转日期
    }
}
