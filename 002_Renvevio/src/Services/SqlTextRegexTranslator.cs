/*
 * Finds four kinds of token in formula text with regular expressions, each built on first use
 * through a Lazy: bracketed table-field references, Chinese function names directly followed by an
 * opening parenthesis, Chinese logical keywords, and system variables prefixed with 系统变量. The
 * Analyse methods return raw matches, and the Get...Info methods then turn one match into a table
 * and field pair, a function type number, or a runtime value with its type mapping. Which
 * alternative matched is read from the name of the first successful named group, so the group
 * names carry meaning: fN holds the SqlFunctionType number, sNN the variable key, and keyword
 * group names the SQL text. AnalyseKeyword alone rewrites text, in place in the caller's
 * StringBuilder.
 */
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

    /// <summary>
    /// Only wraps the factory methods, so no pattern is built until its Value is first read.
    /// </summary>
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
      // Matches are taken from input but applied to builder, so builder must hold the same text at
      // the same positions. Replacing from the last match backwards keeps the indices of earlier
      // matches valid when a replacement changes the length.
      var matched = _chineseKeywordRegex.Value.Matches(input)
          .OrderByDescending(e => e.Index);
      foreach (var match in matched)
      {
        // Skip(1) drops group 0, the whole match, so the first successful group is the keyword's
        // own group, whose name is the SQL keyword.
        var matchedKeyword = match.Groups.Values.Skip(1).Where(e => e.Success).Select(e => e.Name).FirstOrDefault();
        if (!string.IsNullOrEmpty(matchedKeyword))
        {
          // Group names cannot hold spaces, so they use underscores, which become spaces here; for
          // example 有值 matches IS_NOT_NULL and is replaced by "IS NOT NULL". The start index and
          // count limit the replacement to this match's span.
          builder.Replace(match.Value, matchedKeyword.Replace('_', ' '), match.Index, match.Value.Length);
        }
      }
    }

    public IEnumerable<Match> AnalyseSystemVariable(string input)
    {
      return AnalyseWithRegex(input, _systemVariableRegex.Value);
    }
    /// <summary>
    /// Null, empty or whitespace input yields an empty sequence rather than null, so callers can
    /// enumerate the result without checks.
    /// </summary>
    private IEnumerable<Match> AnalyseWithRegex(string input, Regex regex)
    {
      if (!string.IsNullOrWhiteSpace(input))
      {
        var matches = regex.Matches(input);
        return matches;
      }
      return Enumerable.Empty<Match>();
    }

    /// <summary>
    /// Only matches from the table-field regex have tn and fn groups; for any other match this
    /// returns two empty strings. For example "this.[Orders].[Amount]" gives ("Orders", "Amount").
    /// </summary>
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
      // The group name is "f" followed by the numeric SqlFunctionType, and AsSpan(1) parses the
      // digits after the f; a match in group f7 returns (7, the matched name). The name excludes
      // the parenthesis, because the pattern only looks ahead for it.
      var matchedValue = match.Groups.Values.Skip(1).Where(e => e.Success).Select(e => e.Name).FirstOrDefault();
      if (matchedValue.StartsWith('f') && int.TryParse(matchedValue.AsSpan(1), out var type))
      {
        return (type, match.Value);
      }
      return (0, string.Empty);
    }

    public (object value, RelationalTypeMapping mapping) GetSystemVariableInfo(Match match, IUserContextAccessor accessor, RelationalTypeMapping intMapping, RelationalTypeMapping dateMapping, RelationalTypeMapping stringMapping)
    {
      // The same key, such as s11, selects both the type mapping and the value, so the two
      // switches below must agree on keys.
      var matchValue = match.Groups.Values.Skip(1).Where(e => e.Success).Select(e => e.Name).FirstOrDefault();
      if (!string.IsNullOrEmpty(matchValue))
      {
        var mapping = GetSysVariableTypeMapping(matchValue, intMapping, dateMapping, stringMapping);
        return (GetSysVariableValue(matchValue, accessor), mapping);
      }
      // (null, null) is returned when no named group succeeded.
      return (null, null);
    }

    /// <summary>
    /// The Chinese names of the formula functions; the function mappings give them as aliases.
    /// </summary>
    public static readonly IReadOnlyDictionary<SqlFunctionType, string> ChineseFunctionNames = new Dictionary<SqlFunctionType, string>
            {
                // 统计函数
                { SqlFunctionType.Isnull, "空值转替换值" },
                { SqlFunctionType.Avg, "平均"},
                { SqlFunctionType.Count , "计数"},
                { SqlFunctionType.CnCountDistinct , "计数排重"},
                { SqlFunctionType.Max , "最大值"},
                { SqlFunctionType.Min , "最小值"},
                { SqlFunctionType.Sum , "合计"},
                // 字符串函数
                {SqlFunctionType.Substring , "取子串"},
                { SqlFunctionType.Len , "字符串长度"},
                { SqlFunctionType.Upper , "转大写"},
                { SqlFunctionType.Lower , "转小写"},
                { SqlFunctionType.Ltrim , "去除左边空格"},
                { SqlFunctionType.Rtrim , "去除右边空格"},
                { SqlFunctionType.Left , "取文本左边"},
                { SqlFunctionType.Right , "取文本右边"},
                { SqlFunctionType.Charindex , "查找字符串"},
                { SqlFunctionType.Replace , "替换字符串"},
                { SqlFunctionType.Replicate , "重复字符串"},
                // 数学函数
                { SqlFunctionType.Abs , "绝对值"},
                { SqlFunctionType.Acos , "反余弦"},
                { SqlFunctionType.Asin , "反正弦"},
                { SqlFunctionType.Atan , "反正切"},
                { SqlFunctionType.Atan2 , "方位角"},
                { SqlFunctionType.Ceiling , "最小取整"},
                { SqlFunctionType.Cos , "余弦"},
                { SqlFunctionType.Cot , "余切"},
                { SqlFunctionType.Degrees , "角度"},
                { SqlFunctionType.Exp , "指数"},
                { SqlFunctionType.Floor , "最大取整"},
                { SqlFunctionType.Log , "自然对数"},
                { SqlFunctionType.Log10 , "常用对数"},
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
                { SqlFunctionType.PinyinCode , "拼音码"},
                { SqlFunctionType.DateOffset , "日期加减"},
                { SqlFunctionType.DateDiffer , "日期间隔"},
                { SqlFunctionType.QuarterValue , "季度值"},
                { SqlFunctionType.WeekValue , "星期值"},
                { SqlFunctionType.WeekMonday , "星期一"},
                { SqlFunctionType.MonthBegin , "月初"},
                { SqlFunctionType.MonthDays , "月天数"},
                { SqlFunctionType.MonthEnd , "月末"},
                { SqlFunctionType.QuarterBegin , "季初"},
                { SqlFunctionType.QuarterEnd , "季末"},
                { SqlFunctionType.YearBegin , "年初"},
                { SqlFunctionType.YearEnd , "年末"},
                { SqlFunctionType.YearMonthDay , "年月日"},
                { SqlFunctionType.YearMonth , "年月"},
                // 类型转换函数
                { SqlFunctionType.NumToString , "数值转字符"},
                { SqlFunctionType.DateToString , "日期转字符"},
                { SqlFunctionType.StringToDate , "字符转日期"},
            };

    private Regex CreateChineseFunctionNameRegex()
    {
      // The lookahead requires "(" after optional whitespace without consuming it, and this also
      // settles names that are prefixes of others. For "计数排重(", the alternative 计数 matches first,
      // but the lookahead then sees 排, so the engine backtracks to 计数排重. The same holds for 日期
      // against 日期加减.
      var regStr = "(?:" + string.Join('|', ChineseFunctionNames
          .Select(e => string.Format("(?<f{0}>{1})", (int)e.Key, e.Value))) + @")(?=\s*\()";
      return new Regex(regStr);

    }

    private Regex CreateSystemVariableRegex()
    {
      // Longer names are tried first, because this alternation has no lookahead to reject a short
      // prefix. Without the sort, "系统变量.当前日期时间" could match as s11 (当前日期) and leave 时间 behind.
      // IgnoreCase only affects Latin letters such as IP.
      return new Regex(string.Join('|', _lazyVariable.Value
          .OrderByDescending(p => p.Value.Length)
          .Select(p => "(?<" + p.Key + ">" + @"系统变量\." + p.Value + ")")), RegexOptions.IgnoreCase);
    }

    private Regex CreateChineseKeywordNameRegex()
    {
      // Each key is both the group name and the SQL text that AnalyseKeyword writes back.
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
      // The optional this. or 本报表. prefix is part of the match but not a named group. tn and fn
      // take any characters except ']', so a name cannot contain a closing bracket.
      return new Regex(@"(this\.|本报表\.)?\[(?<tn>[^\]]+)\]\.\[(?<fn>[^\]]+)\]", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Keys s00 to s12 become the group names of the system-variable regex and must match the cases
    /// in the two switches below.
    /// </summary>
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
      // s00 uses intMapping and the two date variables use dateMapping; every other key, including
      // unknown ones, falls back to stringMapping.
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
      // Values are read at call time, not when the regex is built. s11 is today's local date at
      // midnight and s12 is the current local date and time, and an unknown key gives null.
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
