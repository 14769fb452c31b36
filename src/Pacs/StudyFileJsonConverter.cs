/*
 * Converts a StudyFile to and from a flat JSON object with the string properties filePath,
 * originalName and contentType. Read accepts them in any order, skips unknown properties, and
 * builds the value through StudyFile.TryCreate; Write always emits all three in a fixed order.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Melteria.Pacs.Pacs;

public class StudyFileJsonConverter : JsonConverter<StudyFile>
{
    public override StudyFile Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("Expected start object.");

        string filePath = null;
        string originalName = null;
        string contentType = null;

        // Stops at the object's closing token so the reader is left on EndObject, as a
        // JsonConverter must; properties that never appear stay null and are passed to TryCreate
        // as null.
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
                break;

            if (reader.TokenType == JsonTokenType.PropertyName)
            {
                var prop = reader.GetString();
                // Moves from the property name onto its value token; GetString throws if that
                // value is not a string or null.
                reader.Read();
                switch (prop)
                {
                    case "filePath": filePath = reader.GetString(); break;
                    case "originalName": originalName = reader.GetString(); break;
                    case "contentType": contentType = reader.GetString(); break;
                    // Skip jumps over the whole value, nested objects or arrays included, so an
                    // unknown property cannot derail the loop.
                    default: reader.Skip(); break;
                }
            }
        }

        // With FluentResults, reading Value on a failed result throws, so invalid input ends
        // deserialization with an exception instead of returning a value.
        return StudyFile.TryCreate(filePath, originalName, contentType).Value;
    }

    public override void Write(Utf8JsonWriter writer, StudyFile value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("originalName", value.OriginalName);
        writer.WriteString("contentType", value.ContentType);
        writer.WriteString("filePath", value.FilePath);
        writer.WriteEndObject();
    }
}
