/*
 * Looks up localized message text by a core string code, a logging EventId or a message id, with
 * params arguments. Raw variants exist only for the last two key kinds.
 */
using Renvevio.DomainModels;
using Microsoft.Extensions.Logging;

namespace Renvevio.Interfaces
{
    public interface IStringLocalizer
    {
        string GetString(CoreString code, params object[] arguments);

        string GetString(EventId code, params object[] arguments);

        string GetRawString(EventId code, params object[] arguments);

        string GetString(Localization.MessageId code, params object[] arguments);

        string GetRawString(Localization.MessageId code, params object[] arguments);

    }
}
