using System.IO;
using ProtoBuf;
using Newtonsoft.Json;

namespace Microsoft.Extensions.Caching.Distributed;

public static class IDistributedCacheExtensions
{
    /// <summary>
    /// serializing a given object to a byte array
    /// </summary>
    /// <typeparam name="T">a given class type wanted to serialize</typeparam>
    public static void SetProtobuf<T>(this IDistributedCache cache, string key, T value)
        where T : class
    {
        // protobuf-net must know the contract of T, so T needs protobuf attributes or a runtime
        // model registration, or Serialize throws.
        using var ms = new MemoryStream();
        Serializer.Serialize(ms, value);
        byte[] serializedBytes = ms.ToArray();
        cache.Set(key, serializedBytes);
    }

    /// <summary>
    /// deserializing a previously serialized object
    /// </summary>
    /// <typeparam name="T">a given class type wanted to deserialize</typeparam>
    public static T? GetProtobuf<T>(this IDistributedCache cache, string key)
        where T : class
    {
        var bytes = cache.Get(key);
        // A missing or expired key comes back as null, and the caller gets null rather than a
        // default instance.
        if (bytes is null)
            return null;
        using var ms = new MemoryStream(bytes);
        return Serializer.Deserialize<T>(ms);
    }

    public static void SetJson<T>(this IDistributedCache cache, string key, T value)
        where T : class
    {
        cache.SetString(key, JsonConvert.SerializeObject(value));
    }

    public static T? GetJson<T>(this IDistributedCache session, string key)
        where T : class
    {
        var value = session.GetString(key);
        // A cached JSON "null" also yields null, so a stored null and a cache miss look the same.
        return value == null ? null : JsonConvert.DeserializeObject<T>(value);
    }
}
