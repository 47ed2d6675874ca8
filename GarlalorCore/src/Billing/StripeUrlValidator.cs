namespace Garlalor.Core.Billing;

/// <summary>Ödeme sayfası olarak yalnız Stripe'ın kendi adresleri açılır.</summary>
public static class StripeUrlValidator
{
    /// <summary>
    /// True only for an absolute https URL on stripe.com or one of its subdomains; a look-alike
    /// such as "stripe.com.evil.io" or "evilstripe.com" fails the suffix test.
    /// </summary>
    public static bool IsStripeUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && (uri.Host.Equals("stripe.com", StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith(".stripe.com", StringComparison.OrdinalIgnoreCase));
}
