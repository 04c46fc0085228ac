// Replacement of the maker's Core.Serialization (not available here): JSON text of stored objects.
using Newtonsoft.Json;

namespace Core.Serialization;

public interface IJsonObjectConverter<T>
{
    string Serialize(T value);
    T Deserialize(string json);
}

public sealed class JsonObjectConverter<T> : IJsonObjectConverter<T>
{
    public string Serialize(T value) => JsonConvert.SerializeObject(value);

    public T Deserialize(string json) => JsonConvert.DeserializeObject<T>(json)!;
}
