namespace ElvaRia.Security.Crypto;

public interface ISessionCrypto
{
}
