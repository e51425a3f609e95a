using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Gardatra.Updater.Common;

/// <summary>
/// JSON through the in-box DataContractJsonSerializer, so the serialized names come from the
/// [DataMember(Name = ...)] values of the models.
/// </summary>
public static class JsonUtil
{
    public static T FromJson<T>(string json)
    {
        using MemoryStream stream = new(Encoding.UTF8.GetBytes(json));
        return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream)!;
    }

    public static string ToJson(object value)
    {
        using MemoryStream stream = new();
        new DataContractJsonSerializer(value.GetType()).WriteObject(stream, value);
        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
