/*
 * Reads and writes a Branch as a flat JSON object with four fixed property names, and on read
 * rebuilds the object through its TryCreate factory rather than a constructor. Write emits exactly
 * the four properties Read looks for, so a written branch supplies every field on the way back in.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Melteria.Pacs.Pacs
{
    /// <summary>
    /// Custom JSON converter for Branch that handles factory method instantiation.
    /// </summary>
    public class BranchJsonConverter : JsonConverter<Branch>
    {
        public override Branch Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException("Expected start object.");
            }

            // Properties absent from the JSON keep these defaults: the id stays Guid.Empty and the
            // strings stay null, and they are passed to TryCreate as they are.
            var id = Guid.Empty;
            string name = null;
            string sendingAeTitle = null;
            string branchLocalIpDns = null;

            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    break;
                }

                if (reader.TokenType == JsonTokenType.PropertyName)
                {
                    var propertyName = reader.GetString();
                    reader.Read();

                    // Names match case-sensitively, so "Name" falls to the default case. Skip
                    // there moves past a nested value such as "extra":{"a":1}, so its closing
                    // brace does not end the loop early.
                    switch (propertyName)
                    {
                        case "id":
                            id = reader.GetGuid();
                            break;
                        case "name":
                            name = reader.GetString();
                            break;
                        case "sendingAeTitle":
                            sendingAeTitle = reader.GetString();
                            break;
                        case "branchLocalIpDns":
                            branchLocalIpDns = reader.GetString();
                            break;
                        default:
                            reader.Skip();
                            break;
                    }
                }
            }

            var result = Branch.TryCreate(id, name, sendingAeTitle, branchLocalIpDns);
            return result.Value;
        }

        public override void Write(Utf8JsonWriter writer, Branch value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteString("id", value.Id);
            writer.WriteString("name", value.Name);
            writer.WriteString("sendingAeTitle", value.SendingAeTitle);
            writer.WriteString("branchLocalIpDns", value.BranchLocalIpDns);
            writer.WriteEndObject();
        }
    }
}
