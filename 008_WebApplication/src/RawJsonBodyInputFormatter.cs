/*
 * Lets an MVC action take a JSON request body as one unparsed string: for application/json
 * requests bound to a string parameter, the whole body is read and returned as the model value.
 */
using Microsoft.AspNetCore.Mvc.Formatters;
using System;
using System.IO;
using System.Threading.Tasks;

namespace WebApplication
{
    public class RawJsonBodyInputFormatter : InputFormatter
    {
        public RawJsonBodyInputFormatter()
        {
            SupportedMediaTypes.Add("application/json");
        }

        public async override Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context)
        {
            var request = context.HttpContext.Request;
            // Disposing the reader also disposes the request body stream, so the body is read
            // once, to its end, with nothing parsed.
            using var streamReader = new StreamReader(request.Body);
            var requestBody = await streamReader.ReadToEndAsync();
            return await InputFormatterResult.SuccessAsync(requestBody);
        }

        protected override bool CanReadType(Type type)
        {
            // Only string targets use this formatter; other parameter types fall through to the
            // other registered input formatters.
            return type == typeof(string);
        }
    }
}
