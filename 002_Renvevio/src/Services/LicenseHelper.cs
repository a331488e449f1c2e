/*
 * Loads a license once at construction and answers feature and database questions from the parsed
 * entries. The constructor takes the license string from the highest-priority provider that has
 * one. RegisterLicense splits it into an identifier and a Base64 payload whose first 128 bytes are
 * an RSA signature over text rebuilt from the serialized tables that follow. Only when that
 * signature verifies are the tables turned into license objects, at most one per kind; otherwise
 * the list stays empty. The query methods read that list, treating an absent license as zero
 * concurrency, null info or a refused connection.
 */
namespace Renvevio.Services
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Security.Cryptography;
    using System.Text;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using Renvevio.DomainModels;
    using Renvevio.DomainModels.Core;
    using Renvevio.Interfaces;

    internal sealed class LicenseHelper : ILicenseHelper
    {
        /// <summary>
        /// Key blob imported by ValidateData for signature checks; it is used only to verify.
        /// </summary>
        private const string PublicKeyCsp = "BgIAAACkAABSU0ExAAQAAAEAAQA5Z/0A/BO3Ld9zOmfkd3jQg4Bk1qljCNpSIFcXH1adrEsSoG8R+lespN9Yr97BKZT9M1cy8n6NwXfGSqhtcH4UEZOIsLyEh7bXbjjIj+yFwIJDeZP4scGGwc0eLrQlFeprWef8XOoUOPFiRaCq/f3hUwIWamQxrzZzt2Cx2qFWyg==";

        private readonly ILogger _logger;
        /// <summary>
        /// Filled once by the constructor and never changed, holding at most one license of each
        /// kind.
        /// </summary>
        private readonly IReadOnlyList<AbstractLicense> _licenses;

        public LicenseHelper(ILogger<ILicenseHelper> logger, IServiceScopeFactory scopeFactory)
        {
            _logger = logger;
            using var scope = scopeFactory.CreateScope();
            // Providers are tried from highest Priority down; First throws when none returns a
            // non-empty license, so construction fails rather than leaving the list empty.
            string license = scope.ServiceProvider.GetServices<ILicenseProvider>().OrderByDescending(e => e.Priority).Where(e => !string.IsNullOrEmpty(e.License)).Select(e => e.License).First();
            _licenses = RegisterLicense(license);
        }

        private static List<AbstractLicense> RegisterLicense(string license)
        {
            var licenses = new List<AbstractLicense>();

            if (!string.IsNullOrEmpty(license))
            {
                // The license must be exactly "<guid>&<base64>"; any other shape, including a
                // non-GUID first part, yields an empty list, and the GUID is not used further.
                var inputs = license.Trim().Split('&');
                if (inputs.Length == 2 && Guid.TryParse(inputs[0], out Guid _))
                {
                    byte[] data = null;
                    List<Hashtable> objs = null;
                    try
                    {
                        data = Convert.FromBase64String(inputs[1]);
                        // Bytes 0 to 127 of the payload are the signature and the rest is the
                        // serialized table list; a payload under 128 bytes makes this constructor
                        // throw, which the catch turns into an empty list.
                        using var ms = new MemoryStream(data, 128, data.Length - 128);
                        var bf = new BinaryFormatter();
                        objs = (List<Hashtable>)bf.Deserialize(ms);
                    }
                    catch
                    {
                        // Any Base64, deserialization or cast failure ends here with no licenses.
                        return licenses;
                    }

                    var hashTable = objs.FirstOrDefault(e => object.Equals("Basic", e["0"]));
                    // The signed text uses only table values, never keys: each value becomes a
                    // string (null as empty) and values are sorted so Hashtable enumeration order
                    // does not matter.
                    Func<Hashtable, IEnumerable<string>> expander = t => from e in t.Values.Cast<object>() select (e?.ToString() ?? "") into e orderby e select e;
                    // When the Basic table names a StringComparison, sorting uses it instead of
                    // the default culture-aware order; the order must match the one used when the
                    // signature was made, or verification fails.
                    if (BasicLicense.TryGetComparison(hashTable, out StringComparison comparisonType))
                    {
                        var comparer = StringComparer.FromComparison(comparisonType);
                        expander = t => t.Values.Cast<object>().Select(e => e?.ToString() ?? "").OrderBy(e => e, comparer);
                    }

                    Func<Hashtable, string> map = t => t == null ? string.Empty : string.Join(':', expander(t));

                    // For tables {"0":"Basic","1":"5"} and {"0":"App","1":"3"}, each maps to its
                    // sorted values joined by ':', giving "5:Basic" and "3:App", concatenated as
                    // "5:Basic3:App"; a null table adds nothing.
                    string source = string.Join(string.Empty, from e in objs select map(e));

                    byte[] sourceData = Encoding.UTF8.GetBytes(source);
                    byte[] signatureData = SubArray(data, 0, 128);

                    if (ValidateData(sourceData, signatureData))
                    {
                        // Marks which kinds were already taken, at the indexes listed below; only
                        // six of the sixteen bits are used.
                        var found = new System.Collections.BitArray(16);

                        // basic
                        // app
                        // sqlServer
                        // mysql
                        // postgreSql
                        // oracle

                        // [0] Basic
                        // [1] App
                        // [2] SqlServer
                        // [3] MySql
                        // [4] PostgreSql
                        // [5] Oracle

                        foreach (var item in objs)
                        {
                            if (item == null)
                                continue;

                            switch (item["0"] as string)
                            {
                                case "Basic":
                                    // Inside the switch, continue moves to the next table, so for
                                    // duplicate kinds the first table wins.
                                    if (found[0]) continue;
                                    licenses.Add(new BasicLicense(item));
                                    found[0] = true;
                                    break;
                                case "App":
                                    if (found[1]) continue;
                                    licenses.Add(new AppLicense(item));
                                    found[1] = true;
                                    break;
                                case "SqlServer":
                                    if (found[2]) continue;
                                    licenses.Add(new SqlServerLicense(item));
                                    found[2] = true;
                                    break;
                                case "MySql":
                                    if (found[3]) continue;
                                    licenses.Add(new MySqlLicense(item));
                                    found[3] = true;
                                    break;
                                case "PostgreSql":
                                    if (found[4]) continue;
                                    licenses.Add(new PostgreSqlLicense(item));
                                    found[4] = true;
                                    break;
                                case "Oracle":
                                    if (found[5]) continue;
                                    licenses.Add(new OracleLicense(item));
                                    found[5] = true;
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }
            }

            return licenses;
        }

        private static bool ValidateData(byte[] data, byte[] signature)
        {
            using var csp = new RSACryptoServiceProvider();
            using var sha = new SHA1CryptoServiceProvider();
            csp.ImportCspBlob(Convert.FromBase64String(PublicKeyCsp));
            // VerifyData hashes the text with SHA-1 and checks the signature against that hash,
            // returning false on mismatch rather than throwing.
            return csp.VerifyData(data, sha, signature);
        }

        private static T[] SubArray<T>(T[] data, int index, int length)
        {
            var result = new T[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }

        public int GetAccountConcurrent(int endpoint)
        {
            int result;
            BasicLicense basic = null;
            // Endpoint 1 reads the Basic concurrency; 4, 8, 16 and 32 read the App concurrency; 2
            // yields -1; any other value yields 0, as does a missing license.
            if (endpoint == 0b00000001)
            {
                basic = _licenses.OfType<BasicLicense>().FirstOrDefault();
                result = basic?.Concurrent ?? 0;
            }
            else if (endpoint == 0b00000100 ||
                     endpoint == 0b00001000 ||
                     endpoint == 0b00010000 ||
                     endpoint == 0b00100000)
            {
                var app = _licenses.OfType<AppLicense>().FirstOrDefault();
                result = app?.Concurrent ?? 0;
            }
            else if (endpoint == 0b00000010)
            {
                result = -1;
            }
            else
            {
                result = 0;
            }

            // basic is set only on the endpoint 1 branch, so only that result is zeroed by an
            // invalid Basic license, e.g. Concurrent 10 with Valid() false returns 0.
            if (basic?.Valid() == false)
            {
                result = 0;
            }

            return result;
        }

        public object LicenseInfo(int type)
        {
            var basic = _licenses.OfType<BasicLicense>().FirstOrDefault();
            // Without a Basic license there is no info at all, even if an App license exists.
            if (basic == null)
                return null;

            var app = _licenses.OfType<AppLicense>().FirstOrDefault();
            var obj = Newtonsoft.Json.Linq.JObject.FromObject(basic);
            // Type 0 adds the App concurrency as "appconcurrent", type 2 adds it as "concurrent",
            // and other types return the Basic fields alone.
            switch (type)
            {
                case 0b00000000:
                    obj["appconcurrent"] = app?.Concurrent ?? 0;
                    break;
                case 0b00000010:
                    obj[nameof(AppLicense.Concurrent).ToLowerInvariant()] = app?.Concurrent ?? 0;
                    break;
            }
            return obj;
        }

        public bool IsEnableOem()
        {
            var basic = _licenses.OfType<BasicLicense>().FirstOrDefault();
            return basic != null && basic.IsOem;
        }

        private DatabaseLicense GetDatabaseLicense(DatabaseProviderType type)
        {
            DatabaseLicense result = null;
            // Providers not listed here give null, so ValidateConnection refuses them and
            // ValidateLicense returns false.
            switch (type)
            {
                case DatabaseProviderType.SqlServer:
                    result = _licenses.OfType<SqlServerLicense>().FirstOrDefault();
                    break;
                case DatabaseProviderType.Oracle:
                    result = _licenses.OfType<OracleLicense>().FirstOrDefault();
                    break;
                case DatabaseProviderType.MySql:
                    result = _licenses.OfType<MySqlLicense>().FirstOrDefault();
                    break;
                case DatabaseProviderType.PostgreSql:
                    result = _licenses.OfType<PostgreSqlLicense>().FirstOrDefault();
                    break;
            }

            return result;
        }

        public (bool result, string connection) ValidateConnection(DbConnection dbConnection, DatabaseProviderType type)
        {
            DatabaseLicense license = GetDatabaseLicense(type);
            if (license == null)
            {
                return (false, string.Empty);
            }
            // With a matching license, that license decides whether the connection is accepted.
            return license.Accept(dbConnection, _logger);
        }

        public bool ValidateLicense(DatabaseProviderType type)
        {
            return GetDatabaseLicense(type) != null;
        }
    }
}
