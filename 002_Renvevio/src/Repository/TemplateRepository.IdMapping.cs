/*
 * Translates integer ids through lookup maps, both in comma-separated id strings and in
 * dictionaries that key id lists by a sheet id. A third helper copies a field's basic settings
 * onto another field.
 */
#pragma warning disable CS0618, CS1591
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Data;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Renvevio;
using Renvevio.Request;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Metadata;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using Microsoft.Data.SqlClient;

namespace Renvevio.Repository
{
    /// <summary>
    ///     Template Repository.
    /// </summary>
    public partial class TemplateRepository : RepositoryBase, ITemplateRepository
    {
        private static string ConvertMappingIdString(string s, IReadOnlyDictionary<int, int> mapping, bool wrapzero = true, bool exclude = false)
        {
            // Blank input returns an empty string without any zero wrapping.
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            // Unparseable entries become 0. With exclude set, ids missing from the map are
            // dropped; ids that are kept but unmapped pass through unchanged.
            var list = s.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(e => int.TryParse(e.AsSpan(), out var i) ? i : 0)
                .Where(e => !exclude || mapping.ContainsKey(e))
                .Select(e => mapping.TryGetValue(e, out var i2) ? i2 : e);
            // With wrapzero, zeros are removed and the list is framed by zeros. For example, "3,5"
            // with map {3:7} gives "0,7,5,0", or "0,7,0" when exclude is set.
            return string.Join(',', wrapzero ? list.Where(e => e != 0).Prepend(0).Append(0) : list);
        }
        private static Dictionary<int, List<int>> ConvertMappingIdObject(Dictionary<int, List<int>> dictionary, IReadOnlyDictionary<int, int> sheetmap, IReadOnlyDictionary<int, int> fieldmap)
        {
            var ret = new Dictionary<int, List<int>>();
            foreach (var pair in dictionary)
            {
                // Sheets missing from sheetmap are dropped. If two keys map to the same sheet, the
                // later one overwrites the earlier.
                if (!sheetmap.TryGetValue(pair.Key, out var sheet)) continue;
                // Field ids missing from fieldmap are silently removed from the list.
                ret[sheet] = pair.Value.Where(e => fieldmap.ContainsKey(e)).Select(e => fieldmap[e]).ToList();
            }
            return ret;
        }
        internal static void CloneTemplateFieldCore(DataFieldEntity dest, DataFieldEntity src)
        {
            dest.Id = src.Id;
            dest.Owner = src.Owner;
            dest.Hide = src.Hide;
            // Query is set for every field whose Hide is not true.
            dest.Query = src.Hide != true;
        }
    }
}
#pragma warning restore CS0618, CS1591
