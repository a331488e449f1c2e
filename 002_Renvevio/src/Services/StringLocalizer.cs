/*
 * Formats localized messages by fetching a template from IResourceProvider and filling it with
 * string.Format. Arguments that are themselves codes are first replaced by their own localized
 * text. CoreString codes are looked up by enum name, while EventId and MessageId codes are looked
 * up by number. The GetString overloads for those two append the number as an error-code suffix,
 * and GetRawString does not.
 */
using Microsoft.Extensions.Logging;
using System.Linq;
using Renvevio.DomainModels;
using Renvevio.Interfaces;
using Renvevio.Localization;

namespace Renvevio.Services
{
  public class StringLocalizer : IStringLocalizer
  {
    private readonly IResourceProvider _resourceProvider;

    public StringLocalizer(IResourceProvider provider)
    {
      _resourceProvider = provider;
    }

    public string GetString(CoreString code, params object[] arguments)
    {
      var args = arguments.Select(e => (e is CoreString es) ? _resourceProvider.GetString(e.ToString()) : e).ToArray();
      return string.Format(_resourceProvider.GetString(code.ToString()), args);
    }

    public string GetString(EventId eventId, params object[] arguments)
    {
      var args = arguments.Select(e => (e is CoreString es) ? _resourceProvider.GetString(e.ToString()) : e).ToArray();
      // For example, EventId 1001 looks up the key "1001" and appends "(错误码:1001)" to the
      // formatted text.
      return string.Format(_resourceProvider.GetString(eventId.Id.ToString()), args) + string.Format("(错误码:{0})", eventId.Id);
    }

    public string GetRawString(EventId eventId, params object[] arguments)
    {
      var args = arguments.Select(e => (e is CoreString es) ? _resourceProvider.GetString(e.ToString()) : e).ToArray();
      return string.Format(_resourceProvider.GetString(eventId.Id.ToString()), args);
    }

    public string GetString(MessageId code, params object[] arguments)
    {
      var codeStr = (int)code;
      // A MessageId argument is replaced by the text stored under its number; other arguments pass
      // through unchanged.
      var args = arguments.Select(e => (e is MessageId es) ? _resourceProvider.GetString(((int)e).ToString()) : e).ToArray();
      return string.Format(_resourceProvider.GetString(codeStr.ToString()), args) + string.Format("(错误码:{0})", codeStr);
    }

    public string GetRawString(MessageId code, params object[] arguments)
    {
      var codeStr = (int)code;
      var args = arguments.Select(e => (e is MessageId es) ? _resourceProvider.GetString(((int)e).ToString()) : e).ToArray();
      return string.Format(_resourceProvider.GetString(codeStr.ToString()), args);
    }
  }
}
