/*
 * Static helpers for this AutoMapper profile that convert between the flat strings and integers a
 * record stores and the lists and values a resource uses. Most come in pairs that undo each other:
 * comma-joined ids and names against an IdNameUnitResource list, an integer's digits against a
 * digit list, and a mode-dependent schedule string against a time and weekday list. Other helpers
 * strip a few HTML tokens, turn a signed number into a sort direction and parse optional integers.
 */
using System;
using Renvevio.Resources;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using System.Text;
using System.Text.RegularExpressions;

namespace WebApplication.Configurations
{
    public partial class MappingProfile : Profile
    {
        /// <summary>
        /// Matches only the literal tokens &lt;p&gt;, &lt;/p&gt;, &amp;lt;, &amp;gt; and
        /// &amp;nbsp;, not HTML tags in general; Lazy builds the regex once, on first use, for all
        /// callers.
        /// </summary>
        private static readonly Lazy<Regex> HtmlRegex = new Lazy<Regex>(() => new Regex("<p>|</p>|&lt;|&gt;|&nbsp;"));
        /// <summary>
        /// Created once on first access: the first 10 of the 32 hex digits of a new GUID, so it
        /// stays the same for the life of the process.
        /// </summary>
        private static readonly Lazy<string> FakePassword = new Lazy<string>(() => Guid.NewGuid().ToString("N").Substring(0, 10));

        /// <summary>
        /// Ids and names pair up by position after splitting on commas, and brackets are trimmed
        /// from each name: "3,7" with "[A],[B]" gives {3,"A"} and {7,"B"}. Needs name to split into
        /// at least as many pieces as id, and each id piece must parse as an int.
        /// </summary>
        private static List<IdNameUnitResource> WorkFlowActivityToList(string id, string name)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                // A blank id gives null, not an empty list.
                return null;
            }
            var idAr = id.Split(",");
            var nameAr = name.Split(",");
            var list = new List<IdNameUnitResource>();
            var charsToTrim = new char[] { '[', ']' };
            for (int i = 0; i < idAr.Length; i++)
            {
                var item = new IdNameUnitResource()
                {
                    Id = int.Parse(idAr[i]),
                    Name = nameAr[i].Trim(charsToTrim)
                };
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Every item must have a non-null Id, because Value is read on each one.
        /// </summary>
        private static string WorkFlowActivityId(List<IdNameUnitResource> entity)
        {
            var list = new List<int>();
            foreach (var item in entity)
            {
                list.Add(item.Id.Value);
            }
            return string.Join(',', list);
        }

        /// <summary>
        /// Names are joined without brackets, so "[A],[B]" read by WorkFlowActivityToList comes
        /// back as "A,B".
        /// </summary>
        private static string WorkFlowActivityName(List<IdNameUnitResource> entity)
        {
            var list = new List<string>();
            foreach (var item in entity)
            {
                list.Add(item.Name);
            }
            return string.Join(',', list);
        }

        /// <summary>
        /// Each decimal digit becomes one list entry, so 132 gives [1,3,2], and 0 gives null.
        /// </summary>
        private static List<int> WorkFlowActivityOrgType(int type)
        {
            if (type == 0)
            {
                return null;
            }
            else
            {
                var list = type.ToString().ToCharArray().Select(t => Convert.ToInt32(t.ToString())).ToList();
                return list;
            }
        }

        /// <summary>
        /// Concatenates the digits back into one number, so [1,3,2] gives 132. A leading zero is
        /// lost: [0,2] gives 2, which splits back to [2].
        /// </summary>
        private static int WorkFlowActivityOrgType(List<int> type)
        {
            if (type.Any())
            {
                return Convert.ToInt32(string.Join("", type));
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// In mode 2 the schedule reads "time;flags", where flags holds seven comma-separated 0/1
        /// values. Modes 0 and 1 keep the bare time, and any other mode gives null.
        /// </summary>
        private static string LinkServerObjecCollectionTime(int mode, string schedule)
        {
            switch (mode)
            {
                case 0:
                    return schedule;
                case 1:
                    return schedule;
                case 2:
                    var pieces = schedule.Split(";");
                    return pieces[0];
                default:
                    return null;
            }
        }

        /// <summary>
        /// In mode 2 each flag set to "1" becomes its 1-based position: "08:00;1,0,1,0,0,0,0" gives
        /// ["1","3"]. All other modes give an empty list.
        /// </summary>
        private static List<string> LinkServerObjecCollectionWeek(int mode, string schedule)
        {
            var list = new List<string>(7);
            switch (mode)
            {
                case 0:
                    return list;
                case 1:
                    return list;
                case 2:
                    var pieces = schedule.Split(";");
                    list = pieces[1].Split(",").ToList();
                    var result = new List<string>();
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i] == "1")
                        {
                            result.Add((i + 1).ToString());
                        }
                    }
                    return result;
                default:
                    return list;
            }
        }

        /// <summary>
        /// Builds the reverse of the two readers above: time "08:00" with week ["1","3"] gives
        /// "08:00;1,0,1,0,0,0,0".
        /// </summary>
        private static string LinkServerObjecCollectionSchedule(int mode, string time, List<string> week)
        {
            switch (mode)
            {
                case 0:
                    return time;
                case 1:
                    return time;
                case 2:
                    var list = new List<string>()
                    {
                        "0",
                        "0",
                        "0",
                        "0",
                        "0",
                        "0",
                        "0"
                    };
                    foreach (var item in week)
                    {
                        // Each week entry must be a number from 1 to 7 to index the seven flags.
                        list[Convert.ToInt32(item) - 1] = "1";
                    }
                    var result = string.Join(",", list);
                    return time + ";" + result;
                default:
                    return null;
            }
        }

        private static string RemoveHtmlTag(string s)
        {
            // Null, empty or whitespace input is returned as it is.
            if (string.IsNullOrWhiteSpace(s))
            {
                return s;
            }
            MatchCollection matches = HtmlRegex.Value.Matches(s);
            if (matches.Count <= 0)
            {
                return s;
            }
            var result = new StringBuilder(s);
            // Matches are applied from last to first so that each edit leaves the indexes of the
            // earlier matches unchanged. For example, "&lt;b&gt;" becomes "<b>", and "<p>x</p>"
            // becomes "x".
            for (int i = matches.Count - 1; i >= 0; i--)
            {
                Capture match = matches[i].Captures.FirstOrDefault();
                if (match != null && match.Value != null && match.Length >= 1)
                {
                    switch (match.Value)
                    {
                        case "&nbsp;":
                            // Replacing only within the match's own range leaves other copies of
                            // the token for their own iteration.
                            result.Replace(match.Value, " ", match.Index, match.Length);
                            break;
                        case "&gt;":
                            result.Replace(match.Value, ">", match.Index, match.Length);
                            break;
                        case "&lt;":
                            result.Replace(match.Value, "<", match.Index, match.Length);
                            break;
                        default:
                            // Only <p> and </p> reach here, and they are dropped.
                            result.Remove(match.Index, match.Length);
                            break;
                    }
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// The sign picks the direction: 5 gives "asc", -1 gives "desc", and null or 0 gives null,
        /// meaning no order.
        /// </summary>
        private static string OrderbyConverter(int? s)
        {
            if (s is null || s == 0)
            {
                return null;
            }
            else if (s > 0)
            {
                return "asc";
            }
            else
            {
                return "desc";

            }
        }
        /// <summary>
        /// Null, non-numeric or out-of-range text gives null, while "42" gives 42.
        /// </summary>
        private static int? StringToNumber(string s)
        {
            int num;
            if(s is null || !int.TryParse(s, out num))
            {
                return null;
            }
            return num;
        }
    }
}
