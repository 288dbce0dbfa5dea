namespace ElvaRia.Security.Crypto;

/// <summary>Leaves session payloads as they are.</summary>
public sealed class NoOpSessionCrypto : ISessionCrypto
{
}
