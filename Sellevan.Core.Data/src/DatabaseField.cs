/*
 * Describes a column, or a JSON property inside one, as an SQL operand and as a parameter name.
 */
namespace Sellevan.Core.Data
{
    public abstract class DatabaseField
    {
        public string FieldName { get; set; }

        public string JsonProperty { get; set; }

        public string Parameter => "@" + (string.IsNullOrWhiteSpace(JsonProperty) ? FieldName : JsonProperty);

        public string BuildPropertyString()
        {
            if (!string.IsNullOrWhiteSpace(JsonProperty))
            {
                // For example, FieldName data with JsonProperty color gives json_extract(data,
                // '$.color') and the parameter @color.
                return $"json_extract({FieldName}, '$.{JsonProperty}')";
            }

            return FieldName;
        }
    }
}
