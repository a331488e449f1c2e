/*
 * Holds one shared static JsonSerializerSettings field, which stays null until code in this
 * assembly assigns it.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Microsoft.AspNetCore.Mvc
{
    internal static class CustomJsonSerializerSetting
    {
        internal static JsonSerializerSettings DefaultSetting;
    }
}
