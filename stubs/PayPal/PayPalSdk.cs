// Stand-in for the PayPal SDK (namespaces PayPal and PayPal.Api), which is not served here.
// It replaces that SDK with only the members PayPalListener.aspx.cs calls, and reaches no PayPal
// service: it never reports a payment. The access token is empty, a live webhook signature check
// always fails (false), and fetching a webhook event throws PayPalException.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace PayPal
{
    public class PayPalException : Exception
    {
        public PayPalException(string message) : base(message)
        {
        }
    }
}

namespace PayPal.Api
{
    public class OAuthTokenCredential
    {
        public OAuthTokenCredential(Dictionary<string, string> config)
        {
        }

        public string GetAccessToken()
        {
            return "";
        }
    }

    public class APIContext
    {
        public APIContext(string accessToken)
        {
        }

        public Dictionary<string, string> Config { get; set; }
    }

    public class WebhookEvent
    {
        public string event_type { get; set; }

        // No signature can be checked without PayPal: always refused.
        public static bool ValidateReceivedEvent(APIContext apiContext, NameValueCollection requestHeaders, string requestBody, string webhookId)
        {
            return false;
        }

        public static WebhookEvent Get(APIContext apiContext, string webhookEventId)
        {
            throw new PayPalException("PayPal stand-in: no webhook event can be fetched.");
        }
    }
}
