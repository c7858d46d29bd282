/*
 * Plain classes that System.Text.Json fills from Square's JSON replies, each property tied to its
 * snake_case field by JsonPropertyName. Each reply class wraps either a single nested object (a
 * payment, refund, payment link or location) or a list of errors. A field missing from the reply
 * leaves the property at its initial value: null, or an empty string for the ids and the url.
 */
using System.Text.Json.Serialization;

namespace Flex.Services
{
    // The parts of Square's JSON replies that SquarePaymentService reads. Square writes its
    // fields in snake_case.

    public class SquareErrorResponse
    {
        /// <summary>
        /// Null when the reply has no errors field; an empty JSON array gives an empty list
        /// instead.
        /// </summary>
        [JsonPropertyName("errors")]
        public List<SquareError>? Errors { get; set; }
    }

    public class SquareError
    {
        [JsonPropertyName("category")]
        public string? Category { get; set; }

        [JsonPropertyName("code")]
        public string? Code { get; set; }

        [JsonPropertyName("detail")]
        public string? Detail { get; set; }
    }

    public class SquarePaymentResponse
    {
        [JsonPropertyName("payment")]
        public SquareObjectRef? Payment { get; set; }
    }

    public class SquareRefundResponse
    {
        [JsonPropertyName("refund")]
        public SquareObjectRef? Refund { get; set; }
    }

    /// <summary>
    /// Payment and refund replies share this type because only the id is read from either.
    /// </summary>
    public class SquareObjectRef
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;
    }

    public class SquarePaymentLinkResponse
    {
        [JsonPropertyName("payment_link")]
        public SquarePaymentLink? PaymentLink { get; set; }
    }

    public class SquarePaymentLink
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("url")]
        public string Url { get; set; } = string.Empty;

        [JsonPropertyName("order_id")]
        public string? OrderId { get; set; }
    }

    public class SquareLocationResponse
    {
        [JsonPropertyName("location")]
        public SquareLocation? Location { get; set; }
    }

    public class SquareLocation
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("currency")]
        public string? Currency { get; set; }

        [JsonPropertyName("phone_number")]
        public string? PhoneNumber { get; set; }

        [JsonPropertyName("address")]
        public SquareAddress? Address { get; set; }
    }

    /// <summary>
    /// Only the first address line is mapped; any other address fields are ignored during
    /// deserialization.
    /// </summary>
    public class SquareAddress
    {
        [JsonPropertyName("address_line_1")]
        public string? AddressLine1 { get; set; }
    }
}
