// Stand-in for the P-256 ECDSA verification that Mono lacks (ECDsa.Create(ECParameters) throws
// NotImplementedException there), and for the span VerifyHash with DSASignatureFormat that net48 lacks:
// verification hands on to BouncyCastle and fails as the framework does, with CryptographicException.
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace System.Security.Cryptography;

internal enum DSASignatureFormat
{
    IeeeP1363FixedFieldConcatenation,
}

internal sealed class BouncyCastleECDsa : ECDsa
{
    private readonly ECPublicKeyParameters _publicKey;

    public BouncyCastleECDsa(ECParameters parameters)
    {
        if (parameters.Curve.Oid?.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
            throw new CryptographicException("Only the NIST P-256 curve is supported.");
        try
        {
            var curve = NistNamedCurves.GetByName("P-256");
            var point = curve.Curve.CreatePoint(new BigInteger(1, parameters.Q.X), new BigInteger(1, parameters.Q.Y));
            if (!point.IsValid())
                throw new CryptographicException("The public key is not a point on the curve.");
            _publicKey = new ECPublicKeyParameters(point, new ECDomainParameters(curve));
        }
        catch (ArgumentException exception)
        {
            throw new CryptographicException(exception.Message, exception);
        }
    }

    public override bool VerifyHash(byte[] hash, byte[] signature)
    {
        if (signature.Length != 64)
            return false;
        var signer = new ECDsaSigner();
        signer.Init(false, _publicKey);
        return signer.VerifySignature(hash, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
    }

    public override byte[] SignHash(byte[] hash) => throw new NotSupportedException();
}

internal static class ECDsaSpanExtensions
{
    extension(ECDsa ecdsa)
    {
        // The format argument is ignored, and the signature is always split into two 32-byte
        // halves. On .NET this matches only the IEEE P1363 format, and .NET's DER format has no
        // member in this enum.
        public bool VerifyHash(ReadOnlySpan<byte> hash, ReadOnlySpan<byte> signature, DSASignatureFormat signatureFormat) =>
            ecdsa.VerifyHash(hash.ToArray(), signature.ToArray());
    }
}
