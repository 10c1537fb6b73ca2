using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuameTra.Manifest
{
    // One serializer for all documents, so that the same bytes mean the same thing
    // on every side.
    public static class HJson
    {
        /// <summary>
        /// Unknown JSON members are skipped, and nulls such as Notes are left out when writing.
        /// </summary>
        public static readonly JsonSerializerOptions Options = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
        };

        public static byte[] Serialize<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);

        /// <summary>
        /// A JSON null literal throws instead of returning null.
        /// </summary>
        public static T Deserialize<T>(ReadOnlySpan<byte> utf8) =>
            JsonSerializer.Deserialize<T>(utf8, Options) ?? throw new JsonException("null document");
    }
}
