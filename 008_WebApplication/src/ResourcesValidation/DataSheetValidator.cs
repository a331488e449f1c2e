/*
 * Validates a data sheet resource with FluentValidation. The name must be non-empty, at most 24
 * characters and pass the bracket-character check, and the field list must be non-null with no
 * repeated names among non-deleted fields. Each field is then checked by DataFieldValidator.
 * CheckRange is not registered as a rule: it checks the fields' absolute cell ranges against the
 * sheet's table range and header layout, which depends on ExtType. It returns (false, message) at
 * the first problem, or (true, "").
 */
using FluentValidation;
using System.Collections.Generic;
using System.Linq;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class DataSheetValidator : BaseValidator<DataSheetResource>
    {
        public DataSheetValidator()
        {

            RuleFor(o => o.Name).NotEmpty().WithName("数据表名").WithMessage("{PropertyName}不能为空");
            RuleFor(o => o.Name).MaximumLength(24).WithName("数据表名").WithMessage("{PropertyName}最多{MaxLength}个字符");
            // The When guard runs the bracket check only on a name with visible content, so a
            // blank name reports only the NotEmpty message.
            RuleFor(o => o.Name).Must(ValidationInternal.NoInvalidCharSymbol).When(o => !string.IsNullOrWhiteSpace(o.Name)).WithName("数据表名")
                .WithMessage("{PropertyName}不能含有()[]{}等字符");

            RuleFor(o => o.Children).NotNull().WithMessage("数据表字段内容不可为null");

            // NoDuplicateName accepts null, so a null list is reported only by the NotNull rule
            // above.
            RuleFor(o => o.Children).Must(NoDuplicateName).WithMessage("数据表中存在同名的字段(不含删除项)");

            RuleForEach(o => o.Children).SetValidator(new DataFieldValidator());
        }

        /// <summary>
        /// 不得存在同名字段
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public bool NoDuplicateName(IList<DataFieldResource> list)
        {
            // A null list counts as valid here; the NotNull rule reports it separately.
            if (list == null)
            {
                return true;
            }
            var set = new HashSet<string>();
            // Deleted rows are ignored. HashSet.Add returns false on a repeated name, so All stops
            // at the first repeat. Names are compared ordinally and case-sensitively.
            return list
                .Where(e => e.RowState != Renvevio.DomainModels.RowState.Deleted)
                .All(e => set.Add(e.Name));
        }

        /// <summary>
        /// 检查单元格范围
        /// </summary>
        /// <param name="resource"></param>
        /// <returns></returns>
        public System.Tuple<bool, string> CheckRange(DataSheetResource resource)
        {
            // Matches an absolute range with uppercase column letters, e.g. "$A$1:$C$10".
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"^\$[A-Z]{1,}\$\d{1,}\:\$[A-Z]{1,}\$\d{1,}$");
            HashSet<string> hashSet = new HashSet<string>();

            // Only non-deleted fields with a non-blank FieldRange are checked; fields without a
            // range are skipped entirely.
            List<DataFieldResource> fieldList = resource.Children.Where(e => e.RowState != Renvevio.DomainModels.RowState.Deleted && !string.IsNullOrWhiteSpace(e.FieldRange)).ToList();
            HashSet<string> oppSet = new HashSet<string>();
            string oppStr = string.Empty;
            string[] rangeArray = new string[0];
            string startLine = string.Empty;
            string endLine = string.Empty;

            // Master sheets skip every bounds and layout check below; their fields get only the
            // format and repeat checks.
            if (resource.Type != (int)Renvevio.DomainModels.DataSheetType.Master)
            {
                if (string.IsNullOrEmpty(resource.TableRange) || !regex.IsMatch(resource.TableRange))
                {
                    return new System.Tuple<bool, string>(false, resource.Name + "单元格区域定义为空或格式不正确");
                }
                // "$A$1:$C$10" becomes "$A$1$C$10" and then ["A","1","C","10"], so indices 0/2
                // hold the start and end column letters and 1/3 hold the start and end rows.
                rangeArray = resource.TableRange.ToUpper().Replace(":", "").Split('$', System.StringSplitOptions.RemoveEmptyEntries);
                // Turns column letters into a digit string of ASCII codes, e.g. "A" -> "65" and
                // "AB" -> "6566". The null seed disappears when concatenated, and the result is
                // later compared with Convert.ToInt32.
                startLine = System.Text.Encoding.ASCII.GetBytes(rangeArray[0]).Aggregate((string)null, (string e, byte t) =>
                {
                    return e + System.Convert.ToString(t);
                });
                endLine = System.Text.Encoding.ASCII.GetBytes(rangeArray[2]).Aggregate((string)null, (string e, byte t) =>
                {
                    return e + System.Convert.ToString(t);
                });
            }
            foreach (var item in fieldList)
            {
                string str = item.FieldRange;
                if (!regex.IsMatch(str))
                {
                    return new System.Tuple<bool, string>(false, str + "单元格格式不正确");
                }
                // Repeats are detected on the exact range text.
                if (!hashSet.Add(str))
                {
                    return new System.Tuple<bool, string>(false, str + "单元格不能重复定义");
                }
                string[] infoArray = str.Replace(":", "").Split('$', System.StringSplitOptions.RemoveEmptyEntries);
                if (resource.Type != (int)Renvevio.DomainModels.DataSheetType.Master)
                {
                    string itemStartLine = System.Text.Encoding.ASCII.GetBytes(infoArray[0]).Aggregate((string)null, (string e, byte t) =>
                    {
                        return e + System.Convert.ToString(t);
                    });
                    string itemEndLine = System.Text.Encoding.ASCII.GetBytes(infoArray[2]).Aggregate((string)null, (string e, byte t) =>
                    {
                        return e + System.Convert.ToString(t);
                    });
                    // For ColumnTop, each field must span one column, use a column no other field
                    // uses, and share the same row span as the first field.
                    if (resource.ExtType == (int)Renvevio.DomainModels.SheetExtType.ColumnTop)
                    {
                        if (infoArray[0] != infoArray[2])
                        {
                            return new System.Tuple<bool, string>(false, str + "不为列");
                        }
                        if (!oppSet.Add(infoArray[0]))
                        {
                            return new System.Tuple<bool, string>(false, str + "列头不在相同行");
                        }
                        if (string.IsNullOrWhiteSpace(oppStr))
                        {
                            // The first field fixes the reference row span, e.g. "2-8", that every
                            // later field must equal.
                            oppStr = infoArray[1] + "-" + infoArray[3];
                        }
                        else if (infoArray[1] + "-" + infoArray[3] != oppStr)
                        {
                            return new System.Tuple<bool, string>(false, str + "头尾不齐平");
                        }
                    }
                    // For RowLeft, each field must span one row, use a row no other field uses,
                    // and share the column span fixed by the first field.
                    if (resource.ExtType == (int)Renvevio.DomainModels.SheetExtType.RowLeft)
                    {
                        if (infoArray[1] != infoArray[3])
                        {
                            return new System.Tuple<bool, string>(false, str + "不为行");
                        }
                        if (!oppSet.Add(infoArray[1]))
                        {
                            return new System.Tuple<bool, string>(false, str + "行头不在相同列");
                        }
                        if (string.IsNullOrWhiteSpace(oppStr))
                        {
                            oppStr = infoArray[0] + "-" + infoArray[2];
                        }
                        else if (infoArray[0] + "-" + infoArray[2] != oppStr)
                        {
                            return new System.Tuple<bool, string>(false, str + "头尾不齐平");
                        }
                    }
                    // For Detail, the data area is the first field in fieldList whose ExtType is
                    // Detail; it is looked up again for every field.
                    if (resource.ExtType == (int)Renvevio.DomainModels.SheetExtType.Detail)
                    {
                        var extType = item.ExtType;
                        string tableStrs = fieldList.Where(e => e.ExtType == (int)Renvevio.DomainModels.SheetExtType.Detail).Select(e => e.FieldRange).FirstOrDefault();
                        if (tableStrs == null)
                        {
                            return new System.Tuple<bool, string>(false, "数据区域未定义");
                        }
                        string[] tableInfos = tableStrs.Replace(":", "").Split('$', System.StringSplitOptions.RemoveEmptyEntries);
                        string tableStartLine = System.Text.Encoding.ASCII.GetBytes(tableInfos[0]).Aggregate((string)null, (string e, byte t) =>
                        {
                            return e + System.Convert.ToString(t);
                        });
                        if (extType == (int)Renvevio.DomainModels.SheetExtType.ColumnTop)
                        {

                            if (infoArray[1] != infoArray[3])
                            {
                                return new System.Tuple<bool, string>(false, str + "不为行");
                            }
                            // A top title field must be a single row lying strictly above the data
                            // area's first row.
                            if (System.Convert.ToInt32(infoArray[1]) >= System.Convert.ToInt32(tableInfos[1]))
                            {
                                return new System.Tuple<bool, string>(false, "上方标题栏" + str + "定义区域错误");
                            }
                        }
                        if (extType == (int)Renvevio.DomainModels.SheetExtType.RowLeft)
                        {
                            if (infoArray[0] != infoArray[2])
                            {
                                return new System.Tuple<bool, string>(false, str + "不为列");
                            }
                            // A left title field must be a single column whose letter code is
                            // below the data area's starting column code.
                            if (System.Convert.ToInt32(itemStartLine) >= System.Convert.ToInt32(tableStartLine))
                            {
                                return new System.Tuple<bool, string>(false, "左方标题栏" + str + "定义区域错误");
                            }
                        }
                        // Only the Detail field goes on to the bounds check below; title fields
                        // stop here.
                        if (extType != (int)Renvevio.DomainModels.SheetExtType.Detail)
                        {
                            continue;
                        }
                    }
                    // Compares column codes with the table range, e.g. a field at "68" ("D") fails
                    // if the table ends at "67" ("C").
                    if (System.Convert.ToInt32(itemStartLine) < System.Convert.ToInt32(startLine) || System.Convert.ToInt32(itemEndLine) > System.Convert.ToInt32(endLine))
                    {
                        return new System.Tuple<bool, string>(false, str + "行不在明细表定义区域");
                    }
                    // Compares row numbers with the table range's start and end rows.
                    if (System.Convert.ToInt32(infoArray[1]) < System.Convert.ToInt32(rangeArray[1]) || System.Convert.ToInt32(infoArray[3]) > System.Convert.ToInt32(rangeArray[3]))
                    {
                        return new System.Tuple<bool, string>(false, str + "列不在明细表定义区域");
                    }
                }
            }
            // Reached only when every field passed; the message is empty.
            return new System.Tuple<bool, string>(true, "");
        }
    }
}
