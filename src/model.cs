/*
 * Immutable records describe an account, its subscriptions and a snapshot pairing both with a
 * server time; ApiException carries an error code as its message.
 */
namespace PrivaNia;

internal sealed record Account(string Id, string Email, string Name, string Locale);

/// <summary>
/// ExpiresAt is nullable, so a subscription can have no expiry value.
/// </summary>
internal sealed record Subscription(
    string Id, string Plan, string LicenseStatus, long? ExpiresAt, bool Active);

internal sealed record AccountState(
    Account User, long ServerNow, Subscription[] Subscriptions);

internal sealed class ApiException : Exception
{
    public ApiException(string code) : base(code) { }
}
