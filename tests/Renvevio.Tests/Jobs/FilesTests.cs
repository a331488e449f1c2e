/*
 * Drives the program's file, document, log and login-monitor routes through the shared
 * SolutionHost. Each answer is checked both by its HTTP result and by rows read straight from the
 * database with SQL. Uploads go through Upload with deterministic bytes from Bytes, and data-URL
 * answers are decoded by DataUrl, so a stored file can be compared byte for byte with what was
 * sent. All tests of the collection share one host and database, so each test matches only the
 * ids, names or tokens it made itself, never whole lists.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Renvevio.Tests.Web;
using Xunit;

namespace Renvevio.Tests.Jobs
{
    /// <summary>
    /// Small files (kept in the database), large files (kept under the blob folder), documents,
    /// the system log and the monitor of logged-in users.
    /// </summary>
    [Collection(nameof(SolutionHost))]
    public class FilesTests
    {
        /// <summary>
        /// The host shared by every test of the collection; its database keeps what earlier tests
        /// wrote, so counts and lists here may hold rows from other tests.
        /// </summary>
        private readonly SolutionHost _host;

        public FilesTests(SolutionHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Builds a multipart body with one part named "file" that carries the given file name and
        /// content type, the shape the upload routes read.
        /// </summary>
        private static MultipartFormDataContent Upload(string name, byte[] bytes, string type)
        {
            var file = new ByteArrayContent(bytes);
            file.Headers.ContentType = new MediaTypeHeaderValue(type);
            return new MultipartFormDataContent { { file, "file", name } };
        }

        /// <summary>
        /// Byte i is (i * 31 + seed) % 251, so values stay in 0..250 and repeat every 251 bytes;
        /// for seed 1 the bytes start 1, 32, 63, and another seed gives other content of the same
        /// length.
        /// </summary>
        private static byte[] Bytes(int length, int seed) => Enumerable.Range(0, length).Select(i => (byte)((i * 31 + seed) % 251)).ToArray();

        /// <summary>
        /// The answer must start with the "data: type; base64," prefix, so a wrong content type
        /// fails here; everything after the first comma is then base64-decoded.
        /// </summary>
        private static byte[] DataUrl(JToken answer, string type)
        {
            var text = answer.Value<string>();
            Assert.StartsWith($"data: {type}; base64,", text);
            return Convert.FromBase64String(text.Substring(text.IndexOf(',') + 1));
        }

        [Fact]
        public async Task SmallFilesAreStoredInTheDatabaseAndReadBack()
        {
            var note = Bytes(3000, 1);
            // The first of two files of the same type; the second is only used to check that the
            // list returns both ids.
            var created = await _host.CallAsync(HttpMethod.Post, "api/v1/smallfiles?type=7", Upload("files-note.txt", note, "text/plain"), expect: 201);
            var other = await _host.CallAsync(HttpMethod.Post, "api/v1/smallfiles?type=7", Upload("files-logo.png", Bytes(500, 2), "image/png"), expect: 201);
            // 1048577 is one more than 1024 * 1024, so this file is one byte over the limit and
            // must be refused with 400.
            await _host.CallAsync(HttpMethod.Post, "api/v1/smallfiles?type=7", Upload("files-big.bin", Bytes(1048577, 3), "application/octet-stream"), expect: 400);
            // A form that has a text field but no "file" part is refused too.
            await _host.CallAsync(HttpMethod.Post, "api/v1/smallfiles?type=7", new MultipartFormDataContent { { new StringContent("x"), "field" } }, expect: 400);
            var id = created.Value<int>("id");
            // The stored name starts with the base of the uploaded name and an underscore, so it
            // is not the name as sent.
            Assert.StartsWith("files-note_", created.Value<string>("name"));
            // Reading the column itself shows that the bytes live in the database row.
            Assert.Equal(note, (byte[])_host.Scalar("SELECT file_content FROM tb_sys_smallfile WHERE id = @p0", id));

            var list = await _host.CallAsync(HttpMethod.Get, "api/v1/smallfiles?type=7", designer: false);
            // Other tests add small files of the same type, so only the two ids made here are
            // kept, and both sides are sorted so order does not matter.
            Assert.Equal(new[] { id, other.Value<int>("id") }.OrderBy(e => e), list.Select(e => e.Value<int>("id")).Where(e => e == id || e == other.Value<int>("id")).OrderBy(e => e));
            Assert.Equal(3000, (await _host.CallAsync(HttpMethod.Get, $"api/v1/smallfiles/{id}", designer: false)).Value<int>("size"));
            Assert.Equal(note, DataUrl(await _host.CallAsync(HttpMethod.Get, $"api/v1/smallfiles/{id}/file", designer: false), "text/plain"));
            // The same id asked for under another type answers 404, so reads depend on the type as
            // well as the id.
            await _host.CallAsync(HttpMethod.Get, $"api/v1/smallfiles/{id}/file?type=8", designer: false, expect: 404);

            var changed = Bytes(1200, 4);
            // PUT replaces the content under the same id; the 1200 new bytes are then read back
            // from the row.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/smallfiles/{id}", Upload("files-note2.txt", changed, "text/plain"), expect: 204);
            Assert.Equal(changed, (byte[])_host.Scalar("SELECT file_content FROM tb_sys_smallfile WHERE id = @p0", id));
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/smallfiles/{id}", expect: 204);
            Assert.Equal(0L, _host.Scalar("SELECT count(*) FROM tb_sys_smallfile WHERE id = @p0", id));
            // Deleting the same id a second time answers 404.
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/smallfiles/{id}", expect: 404);
        }

        [Fact]
        public async Task LargeFileIsUploadedInPartsAndReadBack()
        {
            // A file over the small files' 1M limit, posted whole.
            var large = Bytes(3 * 1024 * 1024 + 17, 5);
            // Posted whole, as one multipart upload, to the large-file route; 3 MiB plus 17 bytes
            // is over the small files' limit.
            var created = await _host.CallAsync(HttpMethod.Post, "api/v1/fileobjects", Upload("files-large.bin", large, "application/octet-stream"), designer: false, expect: 201);
            var id = created.Value<int>("id");
            // Convert.ToInt32 accepts whichever numeric type the driver returns for the size
            // column.
            Assert.Equal(large.Length, Convert.ToInt32(_host.Scalar("SELECT file_size FROM tb_sys_largefile WHERE id = @p0", id)));
            Assert.Equal(large, DataUrl(await _host.CallAsync(HttpMethod.Get, $"api/v1/fileobjects/{id}/content", designer: false), "application/octet-stream"));

            // In parts: empty records first, then each part put into its record.
            var parts = await _host.CallAsync(HttpMethod.Post, "api/v1/fileobjects/identifier?n=2", designer: false);
            // Asking for zero records is a bad request.
            await _host.CallAsync(HttpMethod.Post, "api/v1/fileobjects/identifier?n=0", designer: false, expect: 400);
            var part1 = Bytes(700 * 1024, 6);
            var part2 = Bytes(900 * 1024, 7);
            int p1 = parts[0].Value<int>(), p2 = parts[1].Value<int>();
            await _host.CallAsync(HttpMethod.Put, $"api/v1/fileobjects/{p1}", Upload("files-part.001", part1, "application/octet-stream"), designer: false, expect: 201);
            await _host.CallAsync(HttpMethod.Put, $"api/v1/fileobjects/{p2}", Upload("files-part.002", part2, "application/octet-stream"), designer: false, expect: 201);
            // A record that already holds content refuses a second PUT of the same part.
            await _host.CallAsync(HttpMethod.Put, $"api/v1/fileobjects/{p2}", Upload("files-part.002", part2, "application/octet-stream"), designer: false, expect: 400);
            Assert.Equal("files-part.001", (await _host.CallAsync(HttpMethod.Get, $"api/v1/fileobjects/{p1}", designer: false)).Value<string>("name"));

            // The route carries p1 while the body lists both ids; the answer is one zip holding
            // the parts.
            var zip = await _host.SendAsync(HttpMethod.Post, $"api/v1/fileobjects/{p1}/zipcontent", new[] { p1, p2 }, designer: false);
            Assert.Equal(HttpStatusCode.OK, zip.StatusCode);
            using (var archive = new ZipArchive(await zip.Content.ReadAsStreamAsync()))
            {
                using var joined = new MemoryStream();
                // Entries are joined in order of their names, so the bytes must come out as part 1
                // followed by part 2.
                foreach (var entry in archive.Entries.OrderBy(e => e.Name))
                {
                    using var stream = entry.Open();
                    await stream.CopyToAsync(joined);
                }
                // 700 KiB followed by 900 KiB must come back as the exact concatenation.
                Assert.Equal(part1.Concat(part2), joined.ToArray());
            }

            await _host.CallAsync(HttpMethod.Delete, $"api/v1/fileobjects/{p2}", expect: 204);
            Assert.Equal(0L, _host.Scalar("SELECT count(*) FROM tb_sys_largefile WHERE id = @p0", p2));
            // Once the record is gone, a second delete answers 409 here, while a read of it
            // answers 404 on the next line.
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/fileobjects/{p2}", expect: 409);
            await _host.CallAsync(HttpMethod.Get, $"api/v1/fileobjects/{p2}", designer: false, expect: 404);
        }

        [Fact]
        public async Task LargeImageIsReadBackAsItsThumbnail()
        {
            // A fixed seed gives the same random noise on every run, and noise compresses poorly,
            // so the PNG stays large.
            var random = new Random(9);
            using var bitmap = new SkiaSharp.SKBitmap(120, 90);
            for (var x = 0; x < 120; x++)
            {
                for (var y = 0; y < 90; y++)
                {
                    bitmap.SetPixel(x, y, new SkiaSharp.SKColor((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256)));
                }
            }
            var png = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray();
            // Checks the test's premise that the encoded picture is over 7 KiB.
            Assert.True(png.Length > 7 * 1024);
            var id = (await _host.CallAsync(HttpMethod.Post, "api/v1/fileobjects", Upload("files-photo.png", png, "image/png"), designer: false, expect: 201)).Value<int>("id");

            // The 48x48 preview is written a second after the upload; until then the original is read.
            SkiaSharp.SKBitmap read = null;
            // Polls at most 30 times, 200 ms apart (about 6 seconds), and stops as soon as a
            // decoded image is 48 pixels wide; until then the answer may be the 120x90 original.
            for (var i = 0; i < 30 && read?.Width != 48; i++)
            {
                await Task.Delay(200);
                var bytes = DataUrl(await _host.CallAsync(HttpMethod.Get, $"api/v1/fileobjects/{id}/content?size=48", designer: false), "image/png");
                // A preview still being written does not decode yet.
                using var codec = SkiaSharp.SKCodec.Create(new MemoryStream(bytes));
                read = codec == null ? null : SkiaSharp.SKBitmap.Decode(codec);
            }
            Assert.Equal((48, 48), (read.Width, read.Height));
            // Without the size parameter the content is still the uploaded PNG, byte for byte.
            Assert.Equal(png, DataUrl(await _host.CallAsync(HttpMethod.Get, $"api/v1/fileobjects/{id}/content", designer: false), "image/png"));
        }

        [Fact]
        public async Task DocumentIsServedToAnEndUserWithEditPermission()
        {
            var doc = Bytes(20000, 8);
            var created = await _host.CallAsync(HttpMethod.Post, "api/v1/fileobjects", Upload("files-doc.docx", doc, "application/vnd.openxmlformats-officedocument.wordprocessingml.document"), designer: false, expect: 201);
            var id = created.Value<int>("id");
            // The administrator's permission (2) may edit the records of template 990100.
            _host.Scalar("INSERT INTO tb_sys_template_permission (id, owner_id, permission_id, dept_id, modify_type, delete_type, view_type, view_filter_id) VALUES (990100, 990100, 2, 0, 1, 0, 1, 0)");
            // The same document read through a template without that permission answers 409.
            Assert.Equal(HttpStatusCode.Conflict, (await _host.SendAsync(HttpMethod.Get, $"api/v1/documents/{id}?templateId=990101", designer: false)).StatusCode);
            var response = await _host.SendAsync(HttpMethod.Get, $"api/v1/documents/{id}?templateId=990100", designer: false);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The document route returns the raw bytes rather than a data URL, and the
            // Content-Disposition header carries the uploaded file name.
            Assert.Equal(doc, await response.Content.ReadAsByteArrayAsync());
            Assert.Equal("files-doc.docx", response.Content.Headers.ContentDisposition.FileName);

            // This call leaves out both designer: false and templateId and is answered 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await _host.SendAsync(HttpMethod.Get, $"api/v1/documents/{id}")).StatusCode);
            // A non-numeric id is answered 400; the unknown numeric id on the next line is
            // answered 404.
            Assert.Equal(HttpStatusCode.BadRequest, (await _host.SendAsync(HttpMethod.Get, "api/v1/documents/x1", designer: false)).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await _host.SendAsync(HttpMethod.Get, "api/v1/documents/987654?templateId=990100", designer: false)).StatusCode);
        }

        [Fact]
        public async Task LogsAreListedAndARangeIsDeleted()
        {
            // Creating the cron job writes the log row that the filter below finds; the job is
            // made disabled, with no triggers and no nodes.
            await _host.CallAsync(HttpMethod.Post, "api/v1/cronjobs", new { name = "Files logged job", state = false, type = 1, triggers = new object[0], nodes = new object[0] }, expect: 201);
            Assert.NotEmpty(await _host.CallAsync(HttpMethod.Get, "api/v1/logs", designer: false));
            // The filter text matches only this job's name, so exactly one row must come back.
            var found = Assert.Single(await _host.CallAsync(HttpMethod.Get, "api/v1/logs?filters=Files%20logged", designer: false));
            Assert.Equal("Files logged job", found.Value<string>("objectName"));
            Assert.Equal(_host.AdminId, found.Value<int>("userId"));
            // The structure route lists seven entries.
            Assert.Equal(7, (await _host.CallAsync(HttpMethod.Get, "api/v1/logs/structure", designer: false)).Count());

            foreach (var day in new[] { "2001-03-04", "2001-05-06" })
            {
                // Two rows dated in 2001, inside the range deleted below, each with a fresh GUID
                // as its id.
                _host.Scalar("INSERT INTO tb_sys_log (id, log_who, log_when, log_what, ref_type, ref_id) VALUES (@p0, @p1, @p2, 'files old', 0, 0)", Guid.NewGuid().ToString(), _host.AdminId, DateTime.Parse(day));
            }
            // The range runs from 2001-01-01 to 2001-12-31; the job's row, logged during this run,
            // lies outside it.
            await _host.CallAsync(HttpMethod.Delete, "api/v1/logs", new { fromDate = "2001-01-01T00:00:00Z", toDate = "2001-12-31T00:00:00Z" });
            // The two old rows go; the job's row stays.
            Assert.Equal(0L, _host.Scalar("SELECT count(*) FROM tb_sys_log WHERE log_what = 'files old'"));
            Assert.Equal(1L, _host.Scalar("SELECT count(*) FROM tb_sys_log WHERE ref_name = 'Files logged job'"));
            // The same delete made without the designer session answers 401.
            await _host.CallAsync(HttpMethod.Delete, "api/v1/logs", new { fromDate = "2001-01-01T00:00:00Z" }, designer: false, expect: 401);

            var runtime = await _host.SendAsync(HttpMethod.Get, "api/v1/logs/runtime");
            Assert.EndsWith("zip-compressed", runtime.Content.Headers.ContentType.MediaType);
            // Opening the body as a ZipArchive reads its central directory, so the test fails if
            // the body is not a zip.
            using var archive = new ZipArchive(await runtime.Content.ReadAsStreamAsync());
        }

        [Fact]
        public async Task MonitorListsLoginsAndKicksOneOut()
        {
            var token = Guid.NewGuid().ToString();
            // A login row written directly: end point 4, a fixed address, created now and expiring
            // in one hour.
            _host.Scalar("INSERT INTO tb_sys_identity_user_token (id, user_id, end_point, login_provider, name, value, remote_ip, create_date, expire_date) VALUES (@p0, @p1, 4, 'local', 'access_token', '', '127.0.0.9', now(), now() + interval '1 hour')", token, _host.AdminId);
            var users = await _host.CallAsync(HttpMethod.Get, "api/v1/monitors/users?pageSize=100&refresh=true", designer: false);
            var mine = Assert.Single(users, e => e.Value<string>("id") == token);
            Assert.Equal(_host.AdminId, mine.Value<int>("userId"));
            Assert.Equal(4, mine.Value<int>("endPoint"));
            Assert.Equal("127.0.0.9", mine.Value<string>("remoteIp"));
            // Joins the answer's loginName and userName with ':' exactly as the SQL does, so both
            // sides compare as one string.
            Assert.Equal(_host.Scalar("SELECT login_name || ':' || user_name FROM tb_sys_user WHERE id = @p0", _host.AdminId), mine.Value<string>("loginName") + ":" + mine.Value<string>("userName"));

            // Two logins of two new users, the first before the second by every sort key, each key read ascending and descending.
            var stamp = Guid.NewGuid().ToString("N").Substring(0, 6);
            var first = Guid.NewGuid().ToString();
            var second = Guid.NewGuid().ToString();
            // For n = 1 and 2 the token gets end point n + 3, address 127.0.0.n, creation now + n
            // minutes and expiry now + n hours, so the first login sorts before the second under
            // every key below.
            foreach (var (id, n) in new[] { (first, 1), (second, 2) })
            {
                var user = await _host.CallAsync(HttpMethod.Post, "api/v1/users", new { name = $"mon{n} {stamp}", loginName = $"mon{n}_{stamp}", deptId = -1 }, expect: 201);
                _host.Scalar("INSERT INTO tb_sys_identity_user_token (id, user_id, end_point, login_provider, name, value, remote_ip, create_date, expire_date) VALUES (@p0, @p1, @p2, 'local', 'access_token', '', @p3, now() + @p2 * interval '1 minute', now() + @p2 * interval '1 hour')",
                    id, user.Value<int>("id"), n + 3, "127.0.0." + n);
            }
            foreach (var key in new[] { "userId", "userName", "createDate", "remoteIp", "endPoint", "expired" })
            {
                var ascending = (await _host.CallAsync(HttpMethod.Get, $"api/v1/monitors/users?pageSize=100&refresh=true&sort={key}", designer: false)).Select(e => e.Value<string>("id")).ToList();
                var descending = (await _host.CallAsync(HttpMethod.Get, $"api/v1/monitors/users?pageSize=100&refresh=true&sort={key} desc", designer: false)).Select(e => e.Value<string>("id")).ToList();
                // Only the relative positions of the two ids are checked, so other logins in the
                // list do not matter.
                Assert.True(ascending.IndexOf(first) < ascending.IndexOf(second), key);
                Assert.True(descending.IndexOf(first) > descending.IndexOf(second), key);
            }
            // A second sort key orders the logins the first key ties.
            var (early, late) = (Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
            foreach (var (id, n) in new[] { (early, 1), (late, 2) })
                _host.Scalar("INSERT INTO tb_sys_identity_user_token (id, user_id, end_point, login_provider, name, value, remote_ip, create_date, expire_date) VALUES (@p0, @p1, 7, 'local', 'access_token', '', '127.0.0.7', now() + @p2 * interval '1 minute', now() + interval '1 hour')", id, _host.AdminId, n);
            // With endPoint tied, the earlier login must come first under createDate ascending and
            // the later one first under createDate desc.
            foreach (var (sort, before) in new[] { ("endPoint,createDate", early), ("endPoint,createDate desc", late) })
                Assert.Equal(before, (await _host.CallAsync(HttpMethod.Get, $"api/v1/monitors/users?pageSize=100&refresh=true&sort={sort}", designer: false)).Select(e => e.Value<string>("id")).First(e => e == early || e == late));

            // An existing login of the admin with end point 2, the one the designer client uses.
            var designer = (string)_host.Scalar("SELECT id FROM tb_sys_identity_user_token WHERE user_id = @p0 AND end_point = 2 LIMIT 1", _host.AdminId);
            // Kicking out that login answers 409 and leaves its row in place, as the last line
            // checks.
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/monitors/users?list={designer}", designer: false, expect: 409);
            // list takes the token ids to remove; the row written at the start goes.
            await _host.CallAsync(HttpMethod.Delete, $"api/v1/monitors/users?list={token}", designer: false);
            Assert.Equal(0L, _host.Scalar("SELECT count(*) FROM tb_sys_identity_user_token WHERE id = @p0", token));
            Assert.Equal(1L, _host.Scalar("SELECT count(*) FROM tb_sys_identity_user_token WHERE id = @p0", designer));
        }
    }
}
