using System.Security.Cryptography;

using MicrosoftCrypto = System.Security.Cryptography;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace ElsaNix.Web.Domain.Licensing;

/// <summary>
/// Ed25519 primitives over BouncyCastle's implementation, since the .NET 8 base library has no
/// Ed25519. SHA-256 from the base library gives the key identifier.
/// </summary>
public static class Ed25519Keys
{
    /// <summary>Bytes in a public key, and in a private key as encoded here.</summary>
    public const int KeyLength = 32;

    /// <summary>A fresh key pair; the private key is 32 bytes.</summary>
    public static (byte[] PrivateKey, byte[] PublicKey) Generate()
    {
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));

        var pair = generator.GenerateKeyPair();
        // Both keys come out as raw 32-byte encodings, the form PublicOf, Sign and Verify take.
        return (((Ed25519PrivateKeyParameters)pair.Private).GetEncoded(), ((Ed25519PublicKeyParameters)pair.Public).GetEncoded());
    }

    public static byte[] PublicOf(byte[] privateKey)
    {
        // The public key is derived from the private one, so signing needs only the private key.
        return new Ed25519PrivateKeyParameters(privateKey).GeneratePublicKey().GetEncoded();
    }

    public static byte[] Sign(byte[] privateKey, byte[] data)
    {
        // Ed25519 works on the whole message. No separate hash is taken first.
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(privateKey));
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    public static bool Verify(byte[] publicKey, byte[] data, byte[] signature)
    {
        // Wrong lengths become false here instead of reaching BouncyCastle's key and signature
        // handling. An Ed25519 signature is always 64 bytes.
        if (publicKey.Length != KeyLength || signature.Length != 64)
        {
            return false;
        }

        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey));
        verifier.BlockUpdate(data, 0, data.Length);

        return verifier.VerifySignature(signature);
    }

    /// <summary>The first 16 hex characters of the key's SHA-256, so a key can be referred to
    /// without printing 32 bytes.</summary>
    public static string KeyId(byte[] publicKey)
    {
        // SHA-256 gives 64 hex characters. Keeping 16 keeps 8 of the 32 hash bytes, in lowercase.
        return Convert.ToHexString(MicrosoftCrypto.SHA256.HashData(publicKey))[..16].ToLowerInvariant();
    }
}
