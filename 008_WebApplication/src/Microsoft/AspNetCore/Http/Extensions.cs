/*
 * Extension methods that read identity claims from the request's user, write a paging summary into
 * a response header, and give controllers shared JSON settings, a 500 result helper and a PNG
 * captcha renderer. The claim readers look claims up by type string, and the principal-based ones
 * return an empty string or zero when the principal is not a ClaimsPrincipal. The JSON settings
 * are built on first use and then kept in a static that every later caller shares.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SkiaSharp;
using WebApplication.Extensions;
using Renvevio;
using Renvevio.DomainModels;

namespace Microsoft.AspNetCore.Http
{
    public static class HttpContextExtensions
    {
        /// <summary>
        /// For example, p_sid "ABC", client_id "designer" and sub "42" give "abc/2/42". A client_id
        /// outside the four listed cases leaves account_type at 0, the same as console. Only the
        /// sid part is lower-cased.
        /// </summary>
        public static string GetProfileIndex(this HttpContext httpCcontext)
        {
            var user = httpCcontext.User;
            // 取 sub 为 userid，sid 为 p_sid
            // clientid 映对账户类型 1:web 2:designer 4:app 0:console
            // 输出格式：sid/account_type/userid
            var user_id = user.FindFirst(e => e.Type == "sub")?.Value;
            var sid = user.FindFirst(e => e.Type == "p_sid")?.Value;
            var client_id = user.FindFirst(e => e.Type == "client_id").Value;
            var account_type = 0;
            switch (client_id)
            {
                case "web":
                    account_type = 1;
                    break;
                case "designer":
                    account_type = 2;
                    break;
                case "app":
                    account_type = 4;
                    break;
                case "console":
                    account_type = 0;
                    break;
                default:
                    break;
            }
            return $"{sid!.ToLower()}/{account_type}/{user_id}";
        }

        /// <summary>
        /// True only when a scope claim equals "designer" exactly. This reads scope, not client_id
        /// as GetProfileIndex does.
        /// </summary>
        public static bool IsDesigner(this HttpContext httpContext)
        {
            return httpContext.User.HasClaim(e =>
                e.Type == "scope" && e.Value == "designer");
        }

        /// <summary>
        /// Returns the first client_id claim's value, or an empty string when the principal is not
        /// claims-based or has no such claim.
        /// </summary>
        public static string GetClientId(this IPrincipal principal)
        {
            if (principal is ClaimsPrincipal claimsPrincipal)
            {
                return claimsPrincipal.Claims.FirstOrDefault(e => e.Type == "client_id")?.Value ?? string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Parses the sub claim as a positive integer. A missing, non-numeric ("abc"), zero or
        /// negative ("-3") value all return 0, so 0 covers every failure case.
        /// </summary>
        public static int GetUserId(this IPrincipal principal)
        {
            if (principal is ClaimsPrincipal claimsPrincipal)
            {
                var value = claimsPrincipal.Claims.FirstOrDefault(e => e.Type == "sub")?.Value ?? string.Empty;
                if (!int.TryParse(value, out var userId) || userId <= 0)
                {
                    return 0;
                }

                return userId;
            }

            return 0;
        }
    }

    public static class HeaderDictionaryExtensions
    {
        private const string PagingHeader = "X-Pagination";
        /// <summary>
        /// Writes compact single-line JSON such as
        /// {"Total":53,"PageCount":6,"PageIndex":1,"PageSize":10} into the X-Pagination response
        /// header.
        /// </summary>
        public static void AddXPagination<T>(this IHeaderDictionary header, Renvevio.DomainModels.PagingResult<T> pagingResult) where T : class
        {
            var objPaginationHeader = new
            {
                Total = pagingResult.Total,
                PageCount = pagingResult.PageCount,
                PageIndex = pagingResult.Paging.PageIndex,
                PageSize = pagingResult.Paging.PageSize
            };
            header.Add(PagingHeader, JsonConvert.SerializeObject(objPaginationHeader, new JsonSerializerSettings
            {
                Formatting = Formatting.None
            }));
        }
    }
}

namespace Microsoft.AspNetCore.Mvc
{
    public static class ControllerExtensions
    {
        /// <summary>
        /// Returns the same settings instance on every call after the first, so a change a caller
        /// makes to it affects later callers. Dates use the custom minute-precision format,
        /// reference loops are skipped instead of throwing, and DataTable and DataSet get their own
        /// converters.
        /// </summary>
        public static Newtonsoft.Json.JsonSerializerSettings JsonSetting(this ControllerBase controller)
        {
            if (CustomJsonSerializerSetting.DefaultSetting == null)
            {
                CustomJsonSerializerSetting.DefaultSetting = new Newtonsoft.Json.JsonSerializerSettings()
                {
                    ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore,
                    Formatting = Newtonsoft.Json.Formatting.None,
                    DateFormatHandling = DateFormatHandling.IsoDateFormat,
                    DateFormatString = "yyyy-MM-dd HH:mm"
                };
                CustomJsonSerializerSetting.DefaultSetting.Converters.Add(new DataTableConverter());
                CustomJsonSerializerSetting.DefaultSetting.Converters.Add(new DataSetConverter());
            }

            return CustomJsonSerializerSetting.DefaultSetting;
        }

        public static ObjectResult ServerError(this ControllerBase controller, object value)
        {
            return controller.StatusCode(StatusCodes.Status500InternalServerError, value);
        }

        //创建验证码图片
        public static byte[] CreateCaptchaImage(this ControllerBase controller, string captchaText)
        {
            // Draws the text on an 80x30 white bitmap with one character per equal-width slot,
            // each in a random colour. It then draws five random lines and returns the PNG bytes.
            byte[] result = null;
            using (var bitmap = new SKBitmap(80, 30))
            {
                // This is integer division: 4 characters give 80 / 4 = 20 px slots, and 6 give 13
                // px.
                int charWidth = bitmap.Width / captchaText.Length;
                using (SKCanvas canvas = new SKCanvas(bitmap))
                {
                    canvas.DrawColor(SKColors.White);
                    float charStartX, charEndY;
                    using (SKPaint paint = new SKPaint())
                    {
                        paint.TextSize = 18;
                        paint.IsAntialias = true;
                        SKRect rect = new SKRect();
                        paint.MeasureText(captchaText, ref rect);
                        // This is a fixed left offset added to every slot. If the whole text
                        // measures 60 px wide over 4 characters, the offset is (80 - 60) / 4 / 2 =
                        // 2.5 px.
                        charStartX = (bitmap.Width - rect.Size.Width) / captchaText.Length / 2;
                        // Baseline that centres the measured text vertically: a text height of 14
                        // gives 30 - (30 - 14) / 2 = 22.
                        charEndY = bitmap.Height - (bitmap.Height - rect.Size.Height) / 2;
                        Random random = new Random();
                        for (var i = 0; i < captchaText.Length; i++)
                        {
                            paint.Color = new SKColor((byte) random.Next(0, 255), (byte) random.Next(0, 255),
                                (byte) random.Next(0, 255));
                            canvas.DrawText(captchaText.Substring(i, 1), charStartX + charWidth * i, charEndY, paint);
                        }

                        // Each noise line runs from x 0..39 in the left half to x 41..79 in the
                        // right half, with both y values between 1 and 28.
                        for (var i = 0; i < 5; i++)
                        {
                            paint.Color = new SKColor((byte) random.Next(0, 255), (byte) random.Next(0, 255),
                                (byte) random.Next(0, 255));
                            canvas.DrawLine(random.Next(0, bitmap.Width / 2), random.Next(1, bitmap.Height - 1), random.Next(bitmap.Width / 2 + 1, bitmap.Width), random.Next(1, bitmap.Height - 1), paint);
                        }
                    }
                    // The bytes are copied into result while the bitmap is still alive, before the
                    // using blocks dispose it.
                    using (var img = SKImage.FromBitmap(bitmap))
                    using (var data = img.Encode(SKEncodedImageFormat.Png, 100))
                        result = data.ToArray();
                }
            }

            return result;
        }
    }
}
