/*
 * Holds the API key that ApiClient sends in its request header.
 */
namespace vPilot_PrineZa
{
    internal static class Secrets
    {
        internal const string ApiKey = "YOUR_API_KEY_HERE";
    }
}
