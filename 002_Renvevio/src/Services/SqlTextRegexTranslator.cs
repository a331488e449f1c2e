using Zennemex.Renvevio.Sql;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Renvevio.Interfaces;

namespace Renvevio.Services
{
  public class SqlTextRegexTranslator : ISqlTextTranslator
  {
    private Lazy<Regex> _systemVariableRegex;

    private Lazy<Regex> _tableFieldRegex;

    private Lazy<Regex> _chineseFunctionRegex;

    private Lazy<Regex> _chineseKeywordRegex;

    public SqlTextRegexTranslator()
    {
      _tableFieldRegex = new Lazy<Regex>(CreateTableFieldNameRegex);
      _chineseFunctionRegex = new Lazy<Regex>(CreateChineseFunctionNameRegex);
      _chineseKeywordRegex = new Lazy<Regex>(CreateChineseKeywordNameRegex);
      _systemVariableRegex = new Lazy<Regex>(CreateSystemVariableRegex);
    }

    public IEnumerable<Match> AnalyseDataField(string input)
    {
      return AnalyseWithRegex(input, _tableFieldRegex.Value);
    }

    public IEnumerable<Match> AnalyseFunction(string input)
    {
      return AnalyseWithRegex(input, _chineseFunctionRegex.Value);
    }

    public void AnalyseKeyword(string input, StringBuilder builder)
    {
      if (string.IsNullOrWhiteSpace(input))
      {
        return;
      }
      var matched = _chineseKeywordRegex.Value.Matches(input)
          .OrderByDescending(e => e.Index);
      foreach (var match in matched)
      {
        var matchedKeyword = match.Groups.Values.Skip(1).Where(e => e.Success).Select(e => e.Name).FirstOrDefault();
        if (!string.IsNullOrEmpty(matchedKeyword))
        {
          builder.Replace(match.Value, matchedKeyword.Replace('_', ' '), match.Index, match.Value.Length);
        }
      }
    }

    public IEnumerable<Match> AnalyseSystemVariable(string input)
    {
      return AnalyseWithRegex(input, _systemVariableRegex.Value);
    }
    private IEnumerable<Match> AnalyseWithRegex(string input, Regex regex)
    {
      if (!string.IsNullOrWhiteSpace(input))
      {
        var matches = regex.Matches(input);
        return matches;
      }
      return Enumerable.Empty<Match>();
    }

    public (string tableName, string fieldName) GetDataFieldMatchInfo(Match match)
    {
      if (
          match.Groups.TryGetValue("tn", out var tn) &&
          tn.Success &&
          match.Groups.TryGetValue("fn", out var fn) &&
          fn.Success)
      {
        return (tn.Value, fn.Value);
      }
      return (string.Empty, string.Empty);
    }

    public (int functionType, string functionName) GetFunctionMatchInfo(Match match)
    {
      var matchedValue = match.Groups.Values.Skip(1).Where(e => e.Success).Select(e => e.Name).FirstOrDefault();
      if (matchedValue.StartsWith('f') && int.TryParse(matchedValue.AsSpan(1), out var type))
      {
        return (type, match.Value);
      }
      return (0, string.Empty);
    }

    public (object value, RelationalTypeMapping mapping) GetSystemVariableInfo(Match match, IUserContextAccessor accessor, RelationalTypeMapping intMapping, RelationalTypeMapping dateMapping, RelationalTypeMapping stringMapping)
    {
      var matchValue = match.Groups.Values.Skip(1).Where(e => e.Success).Select(e => e.Name).FirstOrDefault();
      if (!string.IsNullOrEmpty(matchValue))
      {
        var mapping = GetSysVariableTypeMapping(matchValue, intMapping, dateMapping, stringMapping);
        return (GetSysVariableValue(matchValue, accessor), mapping);
      }
      return (null, null);
    }

    private Regex CreateChineseFunctionNameRegex()
    {
      var dictFunction = new Dictionary<SqlFunctionType, string>
            {
                // 统计函数
                { SqlFunctionType.IsNull, "空值转替换值" },
                { SqlFunctionType.Avg, "平均"},
                { SqlFunctionType.Count , "计数"},
                { SqlFunctionType.CountDistinct , "计数排重"},
                { SqlFunctionType.Max , "最大值"},
                { SqlFunctionType.Min , "最小值"},
                { SqlFunctionType.Sum , "合计"},
                // 字符串函数
                {SqlFunctionType.SubString , "取子串"},
                { SqlFunctionType.StrLen , "字符串长度"},
                { SqlFunctionType.ToUpper , "转大写"},
                { SqlFunctionType.ToLower , "转小写"},
                { SqlFunctionType.Ltrim , "去除左边空格"},
                { SqlFunctionType.Rtrim , "去除右边空格"},
                { SqlFunctionType.Left , "取文本左边"},
                { SqlFunctionType.Right , "取文本右边"},
                { SqlFunctionType.StrIndex , "查找字符串"},
                { SqlFunctionType.Replace , "替换字符串"},
                { SqlFunctionType.StrDup , "重复字符串"},
                // 数学函数
                { SqlFunctionType.Abs , "绝对值"},
                { SqlFunctionType.ArcCos , "反余弦"},
                { SqlFunctionType.ArcSin , "反正弦"},
                { SqlFunctionType.ArcTan , "反正切"},
                { SqlFunctionType.ArcTan2 , "方位角"},
                { SqlFunctionType.Ceil , "最小取整"},
                { SqlFunctionType.Cos , "余弦"},
                { SqlFunctionType.Cot , "余切"},
                { SqlFunctionType.Degrees , "角度"},
                { SqlFunctionType.Exp , "指数"},
                { SqlFunctionType.Floor , "最大取整"},
                { SqlFunctionType.Ln , "自然对数"},
                { SqlFunctionType.Log , "常用对数"},
                { SqlFunctionType.Pi , "圆周率"},
                { SqlFunctionType.Power , "幂"},
                { SqlFunctionType.Radians , "弧度"},
                { SqlFunctionType.Rand , "随机数"},
                { SqlFunctionType.Round , "四舍五入"},
                { SqlFunctionType.Sign , "符号"},
                { SqlFunctionType.Sin , "正弦"},
                { SqlFunctionType.Sqrt , "平方根"},
                { SqlFunctionType.Square , "平方"},
                { SqlFunctionType.Tan , "正切"},

                { SqlFunctionType.Year, "年份" },
                { SqlFunctionType.Month, "月份" },
                { SqlFunctionType.Day, "日期" },

                // 日期时间函数
                { SqlFunctionType.StrPinYin , "拼音码"},
                { SqlFunctionType.DateAdd , "日期加减"},
                { SqlFunctionType.DateDiff , "日期间隔"},
                { SqlFunctionType.DateQuarter , "季度值"},
                { SqlFunctionType.DateWeek , "星期值"},
                { SqlFunctionType.StartOfWeek , "星期一"},
                { SqlFunctionType.StartOfMonth , "月初"},
                { SqlFunctionType.MonthDay , "月天数"},
                { SqlFunctionType.EndOfMonth , "月末"},
                { SqlFunctionType.StartOfQuarter , "季初"},
                { SqlFunctionType.EndOfQuarter , "季末"},
                { SqlFunctionType.StartOfYear , "年初"},
                { SqlFunctionType.EndOfYear , "年末"},
                { SqlFunctionType.FromYYMD , "年月日"},
                { SqlFunctionType.FromYM , "年月"},
                // 类型转换函数
                { SqlFunctionType.NumToChar , "数值转字符"},
                { SqlFunctionType.DateToChar , "日期转字符"},
                { SqlFunctionType.CharToDate , "字符转日期"},
            };

      var regStr = string.Join('|', dictFunction
          .Select(e => string.Format("(?<f{0}>{1})", (int)e.Key, e.Value))) + @"\s*\(";
      return new Regex(regStr);

    }

    private Regex CreateSystemVariableRegex()
    {
      return new Regex(string.Join('|', _lazyVariable.Value
          .Select(p => "(?<" + p.Key + ">" + @"系统变量\." + p.Value + ")")), RegexOptions.IgnoreCase);
    }

    private Regex CreateChineseKeywordNameRegex()
    {
      var keywordsDict = new Dictionary<string, string>
          {
                { "AND","并且"},
                { "OR","或者"},
                { "BETWEEN","介于"},
                { "LIKE","形如" },
                { "NOT","不满足"},
                { "IS_NOT_NULL","有值"},
                { "IS_NULL","无值" },
                { "IN","属于此集合"},
                { "NOT_IN","不属于集合"},
            };
      return new Regex(string.Join('|', keywordsDict.Select(e => string.Format("(?<{0}>{1})", e.Key ,e.Value))));
    }

    private Regex CreateTableFieldNameRegex()
    {
      return new Regex(@"(this\.)|(本报表\.)?\[(?<tn>[^\]]+)\]\.\[(?<fn>[^\]]+)\]", RegexOptions.IgnoreCase);
    }

    private Lazy<IReadOnlyDictionary<string, string>> _lazyVariable => new Lazy<IReadOnlyDictionary<string, string>>(() =>
    {
      return new Dictionary<string, string> {
                     { "s00" ,"当前用户ID"},
                     { "s01" , "当前用户姓名"},
                     { "s02" , "当前用户登录名"},
                     { "s03" , "当前用户角色"},
                     { "s04" , "当前用户所在部门"},
                     { "s05" , "当前用户部门编号"},
                     { "s06" , "当前用户兼职部门"},
                     { "s07" , "当前用户所在单位"},
                     { "s08" , "当前用户单位编号"},

                     { "s09" , "当前用户登陆IP"},
                      {"s10" , "当前用户部门全称"},
                     { "s11" , "当前日期" },
                     { "s12" , "当前日期时间"},
                };
    });

    private RelationalTypeMapping GetSysVariableTypeMapping(string name, RelationalTypeMapping intMapping, RelationalTypeMapping dateMapping, RelationalTypeMapping stringMapping)
    {
      return name switch
      {
        "s00" => intMapping,
        "s11" => dateMapping,
        "s12" => dateMapping,
        _ => stringMapping,
      };
    }

    private object GetSysVariableValue(string name, IUserContextAccessor accessor)
    {
      return name switch
      {
        "s00" => accessor.UserContext.Id,
        "s01" => accessor.UserContext.Name,
        "s02" => accessor.UserContext.LoginName,
        "s03" => accessor.UserContext.Roles,
        "s04" => accessor.UserContext.DeptName,
        "s05" => accessor.UserContext.DeptCode,
        "s06" => accessor.UserContext.PartTimeDeptName,
        "s07" => accessor.UserContext.UnitName,
        "s08" => accessor.UserContext.UnitCode,
        "s09" => accessor.UserContext.Ip,
        "s10" => accessor.UserContext.DeptFullName,
        "s11" => DateTime.Today,
        "s12" => DateTime.Now,
        _ => (object)null,
      };
    }
  }
}
