/*
 * Seeds a new database's lookup tables by staging fixed rows on an Entity Framework Core
 * DbContext: sequence counters, data types, function categories and their functions, top-level
 * categories, and specification rows. Each Initialize method builds entities with explicit key
 * values and calls Add or AddRange. None of them saves, so the rows stay in the Added state until
 * the caller calls SaveChanges. InitializeFunctionEntity takes its rows from the function list
 * methods (the protected virtual ones can be overridden by a derived initializer) and numbers them
 * in one continuous Id run. Values that link tables, such as Owner on function rows and SpecId on
 * summary rows, are plain integers that must match the Ids written by the other methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

namespace Renvevio.Migrations
{
    /// <summary>
    /// Represents database init operations that can be performed on database.
    /// </summary>
    public abstract partial class DatabaseInitOperations : IDatabaseInitializer
    {
        /// <summary>
        /// Seed for uniqueNumber table.
        /// </summary>
        private void InitializeSequenceEntity(Microsoft.EntityFrameworkCore.DbContext context)
        {
            // Read once so that every sequence row staged in this call has the same date, today's
            // local date at midnight, even if the loop runs past midnight.
            var today = DateTime.Today;
            // Walks the values of GeneratorIdentity in the order Enum.GetValues returns them and
            // unboxes each to int, so the loop variable is the numeric value of the member.
            foreach (int id in Enum.GetValues(typeof(GeneratorIdentity)))
            {
                // Only identities numbered 5 or higher get a counter row. For example, with
                // members valued 3, 5 and 6, rows are staged for 5 and 6 and none for 3. A new
                // enum member valued 5 or above therefore gets a row the next time a database is
                // seeded.
                if (id >= 5)
                {
                    // The enum value becomes the key. Seq starts at 100 and Version is set to
                    // int.MinValue, the lowest value an int can hold.
                    context.Add(new UniqueSequence
                    {
                        Id = id,
                        Seq = 100,
                        UpdateTime = today,
                        Version = int.MinValue
                    });
                }
            }
        }

        /// <summary>
        /// Seed for dataType table.
        /// </summary>
        private void InitializeDataTypeEntity(Microsoft.EntityFrameworkCore.DbContext context)
        {
            // Shared by all five rows so they get an identical CreateDate.
            var today = DateTime.Today; 
            // Creator written on every data type row. The category seeder also uses 0, while the
            // specification seeder uses 2.
            var adminId = 0;
            // Keys come from these constants instead of being generated, so each data type gets
            // the same Id in every freshly seeded database. The values 1 and 3 are not used.
            const int string_type = 2;
            const int number_type = 4;
            const int date_type = 5;
            const int image_type = 6;
            const int attachment_type = 7;
            // Each row pairs an Id with a BaseType and a size. Length and Scale are 150 and 0 for
            // string_type, 34 and 2 for number_type, 0 and 0 for date_type, and 4000 and 0 for
            // image_type and attachment_type. Default, Match and Comment start empty, and State
            // starts true.
            var dataTypes = new[]
            {
                new DataTypeEntity
                {
                    // The key is read from the named constant rather than written as a literal, so
                    // the constant declarations above are the single place where data type Ids are
                    // set.
                    Id= string_type, 
                    Name = "文本",
                    BaseType = 1,
                    Length = 150,
                    Scale=0,
                    Default=string.Empty,
                    Match=string.Empty,
                    Comment=string.Empty, 
                    State=true,
                    Creator=adminId,
                    CreateDate=today
                },
                new DataTypeEntity
                { 
                    Id= number_type,
                    Name = "数值",
                    BaseType = 3,
                    Length = 34,
                    Scale = 2,
                    Default=string.Empty,
                    Match=string.Empty,
                    Comment=string.Empty, 
                    State=true,
                    Creator=adminId,
                    CreateDate=today
                },
                new DataTypeEntity
                {
                    Id= date_type, 
                    Name = "日期",
                    BaseType = 4,
                    Length = 0,
                    Scale=0,
                    Default=string.Empty,
                    Match=string.Empty,
                    Comment=string.Empty, 
                    State=true,
                    Creator=adminId,
                    CreateDate=today
                },
                new DataTypeEntity
                {
                    Id= image_type, 
                    Name = "图片",
                    BaseType = 5,
                    Length = 4000,
                    Scale = 0,
                    Default=string.Empty,
                    Match=string.Empty,
                    Comment=string.Empty, 
                    State=true,
                    Creator=adminId,
                    CreateDate=today
                },
                new DataTypeEntity
                {
                    Id= attachment_type, 
                    Name = "附件",
                    BaseType = 6,
                    Length = 4000,
                    Scale=0,
                    Default=string.Empty,
                    Match=string.Empty,
                    Comment=string.Empty, 
                    State=true,
                    Creator=adminId,
                    CreateDate=today
                }
            };
            context.AddRange(dataTypes);
        }

        /// <summary>
        /// Seeds the ten function categories with Ids 1 to 10 in array order.
        /// InitializeFunctionEntity refers to these numbers through the Owner value it writes on
        /// each function.
        /// </summary>
        private void InitializeFunctionTypeEntity(Microsoft.EntityFrameworkCore.DbContext context)
        {
            // Post-increment inside each initializer hands out 1, 2, 3 and so on as the elements
            // are built top to bottom. Reordering these lines renumbers the categories, and the
            // Owner values hard-coded in InitializeFunctionEntity would then point at different
            // categories.
            int id = 1;
            // Type holds a one-letter code that does not follow Id order: the first row is A, the
            // fifth is B and the tenth is J. Categories 6 to 9 get no functions from
            // InitializeFunctionEntity, which only uses Owners 1 to 5 and 10.
            var items = new []
            {
                new FunctionTypeEntity { Id = id++,Type = "A" ,Name = "统计函数" },
                new FunctionTypeEntity { Id = id++,Type = "D" ,Name = "字符串函数" },
                new FunctionTypeEntity { Id = id++,Type = "S" ,Name = "数学函数" },
                new FunctionTypeEntity { Id = id++,Type = "K" ,Name = "类型转换函数" },
                new FunctionTypeEntity { Id = id++,Type = "B" ,Name = "日期时间函数" },
                new FunctionTypeEntity { Id = id++,Type = "E" ,Name = "算术运算符" },
                new FunctionTypeEntity { Id = id++,Type = "F" ,Name = "字符运算符" },
                new FunctionTypeEntity { Id = id++,Type = "G" ,Name = "关系运算符" },
                new FunctionTypeEntity { Id = id++,Type = "H" ,Name = "逻辑运算符" },
                new FunctionTypeEntity { Id = id++,Type = "J" ,Name = "系统变量" },
            };
            context.AddRange(items);
        }

        /// <summary>
        /// Builds every function row from the six list methods. Each row gets an Id that is unique
        /// across all groups, the Owner category, and a Seq that restarts at 1 in each group. All
        /// rows are then staged in one call.
        /// </summary>
        private void InitializeFunctionEntity(Microsoft.EntityFrameworkCore.DbContext context)
        {
            // Running Id carried from one group to the next. Each Aggregate call returns the next
            // unused value, which becomes the seed for the following group.
            var id = 1;
            // Starts empty and grows through Concat. Nothing is enumerated until AddRange walks
            // the combined sequence.
            var items = Enumerable.Empty<FunctionEntity>();
            
            // Seq numbers a function within its own group and is reset before each group, so the
            // first function of every group has Seq 1.
            var seq = 1;
            // The list methods shown build a new array on every call, so the objects stamped here
            // are fresh instances.
            var functions = AggregateFunctions();
            // Aggregate works as a loop here. It starts from the current id, stamps each function
            // in list order and returns one past the last Id used. With the six aggregate entries
            // shown, this gives Ids 1 to 6 and leaves id at 7. An empty list returns the seed
            // unchanged and uses up no Ids.
            id = functions.Aggregate(id, (id,f)=>{
                // The lambda parameter named id hides the outer variable, so id++ here advances
                // only Aggregate's accumulator, and the new value comes out only through the
                // return. By contrast, seq is captured, so seq++ advances the outer variable
                // directly.
                f.Id = id++;
                // Owner 1 equals the Id of the first row seeded by InitializeFunctionTypeEntity.
                f.Owner = 1;    
                f.Seq = seq++;     
                f.State = true;  
                return id;   
            });
            // Concat keeps the array it was given, so reassigning functions below does not change
            // what was already appended. Aggregate has already run eagerly, so these entities are
            // already stamped.
            items = items.Concat(functions);

            // Groups are numbered in call order, not Owner order. Date and time functions come
            // second, so with the lists shown they take Ids 7 to 23.
            seq = 1;
            functions = DateTimeFunctions();
            id = functions.Aggregate(id, (id,f)=>{
                f.Id = id++;
                // Owner 5 equals the Id of the fifth category row.
                f.Owner = 5;    
                f.Seq = seq++;  
                f.State = true;   
                return id;   
            });
            items = items.Concat(functions);
            seq = 1;
            // String functions take the next run: Ids 24 to 36 for the thirteen entries shown,
            // under Owner 2.
            functions = StringFunctions();
            id = functions.Aggregate(id, (id,f)=>{
                f.Id = id++;
                f.Owner = 2;  
                f.Seq = seq++;   
                f.State = true;  
                return id;   
            });
            items = items.Concat(functions);
            seq = 1;
            // Conversion functions follow with Ids 37 to 40, under Owner 4.
            functions = ConvertFunctions();
            id = functions.Aggregate(id, (id,f)=>{
                f.Id = id++;
                f.Owner = 4;     
                f.Seq = seq++;   
                f.State = true;  
                return id;   
            });
            items = items.Concat(functions);
            seq = 1;
            // Math functions come fifth: Ids 41 to 62 for the twenty-two entries shown, under
            // Owner 3.
            functions = MathFunctions();
            id = functions.Aggregate(id, (id,f)=>{
                f.Id = id++;
                f.Owner = 3;    
                f.Seq = seq++;  
                f.State = true;   
                return id;   
            });
            items = items.Concat(functions);
            seq = 1;
            // SystemVariable is private, so unlike the other lists it cannot be overridden. Its
            // thirteen entries take Ids 63 to 75 under Owner 10, the Id of the last category row.
            functions = SystemVariable();
            id = functions.Aggregate(id, (id,f)=>{
                f.Id = id++;
                f.Owner = 10; 
                f.Seq = seq++;  
                f.State = true;
                return id;   
            });
            items = items.Concat(functions);

            // AddRange enumerates the combined sequence once; with the lists shown it stages 75
            // rows. Because Ids come from one continuous run, an override that lengthens or
            // shortens an earlier list shifts the Ids of every later group.
            context.AddRange(items);
        }


        /// <summary>
        /// Only FunName and Note are set here, as in every list method. InitializeFunctionEntity
        /// fills in Id, Owner, Seq and State on the returned objects in place, so an override's
        /// entities are modified in the same way.
        /// </summary>
        protected virtual IReadOnlyList<FunctionEntity> AggregateFunctions() => new[] {
            new FunctionEntity() 
            {
                  // FunName holds the function's call pattern, with each parameter written as a
                  // bracketed placeholder inside the parentheses.
                  FunName = "合计([数字型字段名])",
                 Note = "函数返回数字型字段的合计值"
            },
            new FunctionEntity() 
            {
                  FunName = "均([数字型字段名])",
                 Note = "函数返回数字型字段的平均值"
            },
            new FunctionEntity() 
            {
                  FunName = "计数([字段名])",
                 Note = "函数返回字段的个数"
            },
            new FunctionEntity() 
            {
                  FunName = "计数排除重复([字段名])",
                 Note = "函数返回字段不重复的个数"
            },
            new FunctionEntity() 
            {
                  FunName = "最大值([字段名])",
                 Note = "函数返回字段的最大值"
            },
            new FunctionEntity() 
            {
                  FunName = "最小值([字段名])",
                 Note = "函数返回字段的最小值"
            }
        };


        /// <summary>
        /// Thirteen string entries. Their order here decides their Seq and Id within the string
        /// group.
        /// </summary>
        protected virtual IReadOnlyList<FunctionEntity> StringFunctions() => new[] {
            new FunctionEntity() 
            {
                FunName = "取子串([字符串],[起始位置],[截取长度])",
                 Note = "取一个字符串的子串,从起始位置开始"
            },
            new FunctionEntity() 
            {
                  FunName = "字符串长度([字符串])",
                 Note = "获取一个字符串的长度"
            },
            new FunctionEntity() 
            {
                  FunName = "转大写([字符串])",
                 Note = "将字符串转化为大写形式"
            },
            new FunctionEntity() 
            {
                  FunName = "转小写([字符串])",
                 Note = "将字符串转化为小写形式"
            },
            new FunctionEntity() 
            {
                  FunName = "去左边空格([字符串])",
                 Note = "去除字符串左边的所有空格"
            },
            new FunctionEntity() 
            {
                  FunName = "去右边空格([字符串])",
                 Note = "去除字符串右边的所有空格"
            },
            new FunctionEntity() 
            {
                FunName = "取文本左边([字符串],[长度])",
                 Note = "返回字符串中最左侧指定数目的字符"
            },
            new FunctionEntity() 
            {
                FunName = "取文本右边([字符串],[长度])",
                 Note = "返回字符串中最右侧指定数目的字符"
            },
            new FunctionEntity() 
            {
                FunName = "查找字符串([条件],[字符串],[起始位置(可忽略参数)])",
                 Note = "返回字符串中指定字符的开始位置"
            },
            new FunctionEntity() 
            {
                FunName = "替换字符串([字符串],[被替换字符串],[替换为字符串])",
                 Note = "替换字符串中被替换的内容"
            },
            new FunctionEntity() 
            {
                FunName = "重复字符串([字符串],[重复次数])",
                 Note = "返回字符串重复指定次数的结果"
            },
            new FunctionEntity() 
            {
                  FunName = "拼音码([字符串])",
                 Note = "获取指定字符串拼音码"
            },
            new FunctionEntity() 
            {
                  FunName = "字符串有交集([字符串1],[字符串2],[字符串2分词符],[字符串1分词符])",
                 Note = "拆分字符串2为字符串数组，逐个检查字符串1中是否包含带分词符号的子字符串，如果没有返回0；有交集返回1"
            },
        };

        /// <summary>
        /// Twenty-two math entries. 圆周率() is the only one with an empty parameter list.
        /// </summary>
        protected virtual IReadOnlyList<FunctionEntity> MathFunctions() => new []
        {
            new FunctionEntity() 
            {
                FunName = "四舍五入([字段名],[小数位数])",
                 Note = "此函数返回字段的四舍五入"
            },
            new FunctionEntity() 
            {
                  FunName = "绝对值([字段名])",
                 Note = "此函数返回字段的绝对值"
            },
            new FunctionEntity() 
            {
                  FunName = "反余弦([字段名])",
                 Note = "此函数返回字段的反余弦值"
            },
            new FunctionEntity() 
            {
                  FunName = "反正弦([字段名])",
                 Note = "此函数返回字段的反正弦值"
            },
            new FunctionEntity() 
            {
                  FunName = "反正切([字段名])",
                 Note = "此函数返回字段的反正切值"
            },
            new FunctionEntity() 
            {
                  FunName = "方位角([字段名1],[字段名2])",
                 Note = "此函数返回y/x点的角度"
            },
            new FunctionEntity() 
            {
                  FunName = "最小取整([字段名])",
                 Note = "此函数返回大于或等于字段的最小整数"
            },
            new FunctionEntity() 
            {
                  FunName = "余弦([字段名])",
                 Note = "此函数返回字段的余弦值"
            },
            new FunctionEntity() 
            {
                  FunName = "余切([字段名])",
                 Note = "此函数返回字段的余切值"
            },
            new FunctionEntity() 
            {
                FunName = "角度([字段名])",
                 Note = "此函数返回字段的角度值"
            },
            new FunctionEntity() 
            {
                FunName = "指数([字段名])",
                 Note = "此函数返回字段的指数值"
            },
            new FunctionEntity() 
            {
                FunName = "最大取整([字段名])",
                 Note = "此函数返回小于或等于字段的最大整数"
            },
            new FunctionEntity() 
            {
                  FunName = "自然对数([字段名])",
                 Note = "此函数返回字段的自然对数"
            },
            new FunctionEntity() 
            {
                  FunName = "常用对数([字段名])",
                 Note = "此函数返回字段的常用对数(即：以 10 为底的对数)"
            },
            new FunctionEntity() 
            {
                  FunName = "圆周率()",
                 Note = "此函数返回 PI 的常量值"
            },
            new FunctionEntity() 
            {
                  FunName = "幂([字段名],[幂值])",
                 Note = "此函数返回字段的指定幂的值"
            },
            new FunctionEntity() 
            {
                  FunName = "弧度([字段名])",
                 Note = "此函数返回字段的弧度值"
            },
            new FunctionEntity() 
            {
                  FunName = "符号([字段名])",
                 Note = "此函数返回字段的正号 (+1)、零 (0) 或负号 (-1)"
            },
            new FunctionEntity() 
            {
                  FunName = "正弦([字段名])",
                 Note = "此函数返回字段的正弦值"
            },
            new FunctionEntity() 
            {
                  FunName = "平方根([字段名])",
                 Note = "此函数返回字段的平方根值"
            },
            new FunctionEntity() 
            {
                  FunName = "平方([字段名])",
                 Note = "此函数返回字段的平方值"
            },
            new FunctionEntity() 
            {
                  FunName = "正切([字段名])",
                 Note = "此函数返回字段的正切值"
            }     
        };
        /// <summary>
        /// Seventeen date and time entries. 日期加减 and 日期间隔 take a quoted unit code as their first
        /// argument, and their Note texts list different sets of accepted codes.
        /// </summary>
        protected virtual IReadOnlyList<FunctionEntity> DateTimeFunctions() => new []
        {
            new FunctionEntity()
            {
              FunName = "年份([日期])",
                Note = "函数返回指定日期的年份值。例：年份值('2015-1-1')，年份值(产品销货单_主表.发货日期)"
            }, 
            new FunctionEntity()
            {
              FunName = "月份([日期])",
                Note = "函数返回制定日期的月份值。比如：月份值('2015-3-5')=3"
            },
            new FunctionEntity()
            {
              FunName = "日期([日期])",
                Note = "函数返回制定日期的日值。比如：日期('2015-3-5')=5"
            },
            new FunctionEntity()
            {
              FunName = "季度值([日期])",
                Note = "函数返回制定日期的季度值。比如：季度值('2015-3-5')=1"
            },
            new FunctionEntity()
            {
              FunName = "星期值([日期])",
                Note = "函数返回制定日期的星期值(从周一到周日对应：1,2,3,4,5,6,7)。比如：2015-3-5是星期四，那么星期值('2015-3-5')=4"
            },
             new FunctionEntity()
            {
              FunName = "日期加减('unit',1,[日期])",
                Note = "函数返回一个日期加上一段时间偏移量的结果。譬如 unit=d 表示 N的单位为日。 unit的设定值如下： yyyy Year年  Quarter 季 m Month 月 d Day 日 ww week 星期 hh Hour 时 n Minute 分 s Second 秒"
            }, 
            new FunctionEntity()
            {
              FunName = "日期间隔('unit',[开始日期],[结束日期])",
                Note = "函数返回两个日期的差值，以给定的unit作为基本时间计算单位 ,unit的设定值如下：yy 年 qq 季度 mm 月 dd 天 wk 周 hh 小时 n 分钟 ss 秒"
            },
            new FunctionEntity()
            {
              FunName = "月天数([日期])",
                Note = "函数返回日期中月份的总天数"
            },
            new FunctionEntity()
            {
              FunName = "星期一([日期])",
                Note = "函数返回日期所在星期的星期一"
            },
            new FunctionEntity()
            {
              FunName = "年月日([日期])",
                Note = "函数返回日期的年月日组合字符串20120501"
            },
            new FunctionEntity()
            {
              FunName = "年月([日期])",
                Note = "函数返回日期的年和月组合字符串例如:201205"
            },
            new FunctionEntity()
            {
              FunName = "月初([日期])",
                Note = "函数返回本月第一天"
            },
            new FunctionEntity()
            {
              FunName = "月末([日期])",
                Note = "函数返回本月最后一天"
            },
            new FunctionEntity()
            {
              FunName = "年初([日期])",
                Note = "函数返回本年第一天"
            },
            new FunctionEntity()
            {
              FunName = "年末([日期])",
                Note = "函数返回本年最后一天"
            },
            new FunctionEntity()
            {
              FunName = "季初([日期])",
                Note = "函数返回日期所在季度起始日期"
            },
            new FunctionEntity()
            {
              FunName = "季末([日期])",
                Note = "函数返回日期所在季度结束日期"
            }
        };
        /// <summary>
        /// Four conversion entries, the smallest group. Their Ids fall between the string group and
        /// the math group.
        /// </summary>
        protected virtual IReadOnlyList<FunctionEntity> ConvertFunctions() => new []
        {
            new FunctionEntity()
            {
              FunName = "数值转字符([数值] AS CHAR)",
                Note = "将数值类型转换成字符类型"
            }, 
            new FunctionEntity()
            {
              FunName = "日期转字符([日期],[格式])",
                Note = "将日期类型转换成字符类型"
            }, 
            new FunctionEntity()
            {
              FunName = "字符转日期型([字符串],[格式])",
                Note = "将字符类型转换成日期类型"
            }, 
            new FunctionEntity()
            {
              FunName = "空值转替换值([字符串] ,[替换字符串])",
                Note = "将字段中为NULL的记录替换为指定任何类型的值"
            }
        };
        /// <summary>
        /// Each entry is written as 系统变量 followed by a dot and the variable name, with no
        /// parentheses or parameters, unlike the other lists. Each Note repeats the part after the
        /// dot.
        /// </summary>
        private IReadOnlyList<FunctionEntity> SystemVariable() => new []
        {
            new FunctionEntity()
            {
              FunName = "系统变量.当前用户ID",
                Note = "当前用户ID"
            }, 
            new FunctionEntity()
            {
              FunName = "系统变量.当前用户姓名",
                Note = "当前用户姓名"
            }, 
            new FunctionEntity()
            {
              FunName = "系统变量.当前用户登录名",
                Note = "当前用户登录名"
            }, 
            new FunctionEntity()
            {
              FunName = "系统变量.当前用户角色",
                Note = "当前用户角色"
            }, 
            new FunctionEntity()
            {
              FunName = "系统变量.当前用户所在部门",
                Note = "当前用户所在部门"
            }, 
            new FunctionEntity()
            {
              FunName = "系统变量.当前用户部门编号",
                Note = "当前用户部门编号"
            }, 
            new FunctionEntity()
            {
              FunName = "系统变量.当前用户部门全称",
                Note = "当前用户部门全称"
            }, 
            new FunctionEntity()
            {
              FunName = "系统变量.当前用户兼职部门",
                Note = "当前用户兼职部门"
            }, 
            new FunctionEntity()
            {
              FunName = "系统变量.当前用户所在单位",
                Note = "当前用户所在单位"
            }, 
            new FunctionEntity()
            {
              FunName = "系统变量.当前用户单位编号",
                Note = "当前用户单位编号"
            }, 
            new FunctionEntity()
            {
              FunName = "系统变量.当前日期",
                Note = "当前日期"
            }, 
            new FunctionEntity()
            {
              FunName = "系统变量.当前日期时间",
                Note = "当前日期时间"
            }, 
            new FunctionEntity()
            {
              FunName = "系统变量.当前用户登陆IP",
                Note = "当前用户登陆IP"
            }
        };

        /// <summary>
        /// Seeds five top-level categories with fixed negative Ids. All of them have ParentId -1
        /// and Type 1.
        /// </summary>
        private void InitializeCatgoryEntity(Microsoft.EntityFrameworkCore.DbContext context)
        {
            // Written as CreateUser on every category row.
            var adminId = 0;
            // Seq starts at -5 and is post-incremented per row, giving -5, -4, -3, -2 and -1 in
            // array order. The Ids do not follow that order: -1004 gets -5 and -1000 gets -2.
            var ordinal = -5;
            // Captured once so all five rows share one CreateDate.
            var today =DateTime.Today;

            var items = new []
            {
                new CategoryEntity 
                {
                    // FullPath is the Id followed by a slash, for example "-1004/". The
                    // interpolation repeats the literal instead of reading Id, so changing one of
                    // them means changing the other to match.
                    Id = -1004,
                    ParentId = -1,
                    Seq = ordinal++,
                    Type = 1,
                    Name = "API数据",
                    FullPath = $"{-1004}/",
                    State = true,
                    CreateUser = adminId,
                    CreateDate = today
                },
                new CategoryEntity 
                {
                    Id = -1001,
                    ParentId = -1,
                    Seq = ordinal++,
                    Type = 1,
                    Name = "数据视图",
                    FullPath = $"{-1001}/",
                    State = true,
                    CreateUser = adminId,
                    CreateDate = today
                },
                new CategoryEntity 
                {
                    Id = -1002,
                    ParentId = -1,
                    Seq = ordinal++,
                    Type = 1,
                    Name = "外部数据",
                    FullPath = $"{-1002}/",
                    State = true,
                    CreateUser = adminId,
                    CreateDate = today
                },
                new CategoryEntity
                {
                    Id = -1000,
                    ParentId = -1,
                    Seq = ordinal++,
                    Type = 1,
                    Name = "公共数据",
                    FullPath = $"{-1000}/",
                    State = true,
                    CreateUser = adminId,
                    CreateDate = today
                },
                new CategoryEntity
                {
                    Id = -1003,
                    ParentId = -1,
                    Seq = ordinal++,
                    Type = 1,
                    Name = "系统数据",
                    FullPath = $"{-1003}/",
                    State = true,
                    CreateUser = adminId,
                    CreateDate = today
                }
            };
            
            context.AddRange(items);
        }

        /// <summary>
        /// Seeds three specification tables (date, score and progress bar rows) and a summary table
        /// that indexes them alongside a set of general entries. Every table uses explicit Ids.
        /// </summary>
        private void InitializeSpecificationEntity(Microsoft.EntityFrameworkCore.DbContext context)
        {
            // Creator for the date, score and bar rows. The summary rows get no creator or
            // creation date here.
            var defaultAdmin = 2;
            var today = DateTime.Today;

            // Type codes written both on the specification rows and on the summary rows that point
            // at them: 0 for general summary entries, 6 for date, 8 for bar and 9 for score.
            const int summaryType = 0;
            const int dateType = 6, barType = 8, scoreType = 9;
            // Date subtype codes run from 1 to 5 and equal the Ids of the date rows below.
            const int dateTypeYear = 1, dateTypeYearMonth = 2, dateTypeYearMonthDay = 3, dateTypeYearMonthDayTime = 4,dateTypeTime= 5;
            // Bar and score subtype codes start at 0, so each of those rows has an Id one greater
            // than its code. For example, barType3 is 2 and sits on Id 3.
            const int barType1 = 0, barType2 = 1, barType3 = 2;
            const int scoreType1 = 0, scoreType2 = 1, scoreType3 = 2, scoreType4 = 3, scoreType5 = 4;

            // Each specification array numbers its own Ids from 1, so Id 1 appears once in each of
            // the three tables.
            var dateItems = new []
            {
                new DataSpecDatetimeEntity
                {
                    // Id, DateType and Name correspond one to one, from Id 1 with dateTypeYear to
                    // Id 5 with dateTypeTime.
                    Id = 1, Type = dateType, DateType = dateTypeYear, 
                    CreateUser = defaultAdmin, CreateDate = today,
                    Name = "年" 
                },
                new DataSpecDatetimeEntity
                {
                    Id = 2, Type = dateType, DateType = dateTypeYearMonth,
                    CreateUser = defaultAdmin, CreateDate = today,
                    Name = "年月"
                },
                new DataSpecDatetimeEntity
                {
                    Id = 3, Type = dateType, DateType = dateTypeYearMonthDay,
                    CreateUser = defaultAdmin, CreateDate = today,
                    Name = "年月日"
                },
                new DataSpecDatetimeEntity
                {
                    Id = 4, Type = dateType, DateType = dateTypeYearMonthDayTime,
                    CreateUser = defaultAdmin, CreateDate = today,
                    Name = "年月日时间"
                },
                new DataSpecDatetimeEntity
                {
                    Id = 5, Type = dateType, DateType = dateTypeTime,
                    CreateUser = defaultAdmin, CreateDate = today,
                    Name = "时间"
                }
            };
            
            // Every score row has Type 9, and ScoreType runs 0 to 4 against Ids 1 to 5.
            var scoreItems = new []
            {
                new DataSpecScoreEntity
                {
                    Id = 1, Type = scoreType, ScoreType = scoreType1,
                    CreateUser = defaultAdmin, CreateDate = today,
                    Name = "星星"
                },
                new DataSpecScoreEntity
                {
                    Id = 2, Type = scoreType, ScoreType = scoreType2,
                    CreateUser = defaultAdmin, CreateDate = today,
                    Name = "笑脸"
                },
                new DataSpecScoreEntity
                {
                    Id = 3, Type = scoreType, ScoreType = scoreType3,
                    CreateUser = defaultAdmin, CreateDate = today,
                    Name = "爱心"
                },
                new DataSpecScoreEntity
                {
                    Id = 4, Type = scoreType, ScoreType = scoreType4,
                    CreateUser = defaultAdmin, CreateDate = today,
                    Name = "奖章"
                },
                new DataSpecScoreEntity
                {
                    Id = 5, Type = scoreType, ScoreType = scoreType5,
                    CreateUser = defaultAdmin, CreateDate = today,
                    Name = "赞"
                }
            };
            // Three bar rows follow the same pattern, with BarType 0 to 2 against Ids 1 to 3.
            var barItems = new []
            {
                new DataSpecProgressEntity
                {
                    Id = 1, Type = barType, BarType = barType1,
                    CreateUser = defaultAdmin, CreateDate = today,
                    Name = "细线"
                },
                new DataSpecProgressEntity
                {
                    Id = 2, Type = barType, BarType = barType2,
                    CreateUser = defaultAdmin, CreateDate = today,
                    Name = "实线"
                },
                new DataSpecProgressEntity
                {
                    Id = 3, Type = barType, BarType = barType3,
                    CreateUser = defaultAdmin, CreateDate = today,
                    Name = "环形"
                },
            };

            // Separate counter for the summary rows, giving them Ids 1 to 24 in array order.
            var id = 1;
            // Type and SpecId together identify what each summary row refers to. For date rows,
            // SpecId is the DateType constant, which equals the date row's Id. For bar and score
            // rows, SpecId is 1 to 3 and 1 to 5, the Ids of those rows rather than their BarType
            // or ScoreType codes. These thirteen rows leave Seq unset.
            var summaryItems = new []
            {
                new DataSpecSummaryEntity 
                {
                    // The first eleven rows use Type 0, with SpecId values that are not sequential
                    // and Seq values grouped as 1 to 2, 101 to 105 and 201 to 204. Inserting a row
                    // anywhere in this array shifts the Id of every row after it.
                    Id = id++,
                    Type = summaryType,
                    SpecId = 3,
                    Seq = 1,
                    Name = "当前日期"
                },
                new DataSpecSummaryEntity 
                {
                    Id = id++,
                    Type = summaryType,
                    SpecId = 4,
                    Seq = 2,
                    Name = "当前日期时间"
                },
                new DataSpecSummaryEntity 
                {
                    Id = id++,
                    Type = summaryType,
                    SpecId = 16,
                    Seq = 101,
                    Name = "用户ID"
                },
                new DataSpecSummaryEntity 
                {
                    Id = id++,
                    Type = summaryType,
                    SpecId = 1,
                    Seq = 102,
                    Name = "用户姓名"
                },
                new DataSpecSummaryEntity 
                {
                    Id = id++,
                    Type = summaryType,
                    SpecId = 2,
                    Seq = 103,
                    Name = "账户名称"
                },
                new DataSpecSummaryEntity 
                {
                    Id = id++,
                    Type = summaryType,
                    SpecId = 15,
                    Seq = 104,
                    Name = "用户角色"
                },
                new DataSpecSummaryEntity 
                {
                    Id = id++,
                    Type = summaryType,
                    SpecId = 20,
                    Seq = 105,
                    Name = "用户签名"
                },
                new DataSpecSummaryEntity 
                {
                    Id = id++,
                    Type = summaryType,
                    SpecId = 6,
                    Seq = 201,
                    Name = "部门ID"
                },
                new DataSpecSummaryEntity 
                {
                    Id = id++,
                    Type = summaryType,
                    SpecId = 21,
                    Seq = 202,
                    Name = "部门ID全称"
                },
                new DataSpecSummaryEntity 
                {
                    Id = id++,
                    Type = summaryType,
                    SpecId = 5,
                    Seq = 203,
                    Name = "部门名称"
                },
                new DataSpecSummaryEntity 
                {
                    Id = id++,
                    Type = summaryType,
                    SpecId = 22,
                    Seq = 204,
                    Name = "部门全称"
                },
                new DataSpecSummaryEntity 
                {
                    Id = id++,
                    Type = dateType,
                    SpecId = dateTypeYear,
                    Name = "年"
                },
                new DataSpecSummaryEntity 
                {
                    Id = id++,
                    Type = dateType,
                    SpecId = dateTypeYearMonth,
                    Name = "年月"
                },
                new DataSpecSummaryEntity 
                {
                    Id = id++,
                    Type = dateType,
                    SpecId = dateTypeYearMonthDay,
                    Name = "年月日"
                },
                new DataSpecSummaryEntity 
                {
                    Id = id++,
                    Type = dateType,
                    SpecId = dateTypeYearMonthDayTime,
                    Name = "年月日时间"
                },
                new DataSpecSummaryEntity 
                {
                    Id = id++,
                    Type = dateType,
                    SpecId = dateTypeTime,
                    Name = "时间"
                },
                new DataSpecSummaryEntity 
                {
                    Id = id++,
                    Type = barType,
                    SpecId = 1,
                    Name = "细线"
                },
                new DataSpecSummaryEntity 
                {
                    Id = id++,
                    Type = barType,
                    SpecId = 2,
                    Name = "实线"
                },
                new DataSpecSummaryEntity 
                {
                    Id = id++,
                    Type = barType,
                    SpecId = 3,
                    Name = "环形"
                },
                new DataSpecSummaryEntity 
                {
                    Id = id++,
                    Type = scoreType,
                    SpecId = 1,
                    Name = "星星"
                },
                new DataSpecSummaryEntity 
                {
                    Id = id++,
                    Type = scoreType,
                    SpecId = 2,
                    Name = "笑脸"
                },
                new DataSpecSummaryEntity 
                {
                    Id = id++,
                    Type = scoreType,
                    SpecId = 3,
                    Name = "爱心"
                },
                new DataSpecSummaryEntity 
                {
                    Id = id++,
                    Type = scoreType,
                    SpecId = 4,
                    Name = "奖章"
                },
                new DataSpecSummaryEntity 
                {
                    Id = id++,
                    Type = scoreType,
                    SpecId = 5,
                    Name = "赞"
                }
            };
            
            // Stages 37 rows in total: 5 date, 5 score, 3 bar and 24 summary.
            context.AddRange(dateItems);
            context.AddRange(scoreItems);
            context.AddRange(barItems);
            context.AddRange(summaryItems);
        }
    }
}
