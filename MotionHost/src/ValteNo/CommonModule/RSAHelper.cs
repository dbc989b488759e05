/*
 * Wraps RSA encryption, decryption, signing and verification for keys held as .NET XML key
 * strings. The string overloads UTF-8 encode text and Base64 encode binary results, then delegate
 * to the byte overloads. Each byte overload checks the key text, imports it into a fresh RSA
 * instance that is disposed after one operation, and uses PKCS#1 v1.5 padding; signatures are
 * hashed with SHA-256. GenerateKeys and ExtractPublicKey produce the XML strings that the other
 * methods consume.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ValteNo.CommonModule;

public static class RSAHelper
{
    /// <summary>
    /// 使用公钥加密数据
    /// </summary>
    /// <param name="xmlPublicKey">XML格式的公钥</param>
    /// <param name="plainText">要加密的明文</param>
    /// <returns>加密后的Base64字符串</returns>
    public static string EncryptWithPublicKey(string xmlPublicKey, string plainText)
    {
        // Only this text overload rejects null or empty input; the byte overload does no check on
        // the data.
        if (string.IsNullOrEmpty(plainText))
            throw new ArgumentException("Plain text cannot be null or empty", nameof(plainText));

        byte[] encryptedBytes = EncryptWithPublicKey(xmlPublicKey, Encoding.UTF8.GetBytes(plainText));
        return Convert.ToBase64String(encryptedBytes);
    }

    /// <summary>
    /// 使用公钥加密数据
    /// </summary>
    public static byte[] EncryptWithPublicKey(string xmlPublicKey, byte[] plainData)
    {
        ValidateKey(xmlPublicKey, false);

        using var rsa = RSA.Create();
        rsa.FromXmlString(xmlPublicKey);
        // PKCS#1 v1.5 padding takes 11 bytes, so a 2048-bit key encrypts at most 256 - 11 = 245
        // bytes per call.
        return rsa.Encrypt(plainData, RSAEncryptionPadding.Pkcs1);
    }

    /// <summary>
    /// 使用私钥解密数据
    /// </summary>
    /// <param name="xmlPrivateKey">XML格式的私钥</param>
    /// <param name="encryptedText">要解密的Base64字符串</param>
    /// <returns>解密后的明文</returns>
    public static string DecryptWithPrivateKey(string xmlPrivateKey, string encryptedText)
    {
        // The input must be valid Base64, or Convert throws a FormatException before the key is
        // checked.
        byte[] encryptedBytes = Convert.FromBase64String(encryptedText);
        byte[] decryptedBytes = DecryptWithPrivateKey(xmlPrivateKey, encryptedBytes);
        return Encoding.UTF8.GetString(decryptedBytes);
    }

    /// <summary>
    /// 使用私钥解密数据
    /// </summary>
    public static byte[] DecryptWithPrivateKey(string xmlPrivateKey, byte[] encryptedData)
    {
        ValidateKey(xmlPrivateKey, true);

        using var rsa = RSA.Create();
        rsa.FromXmlString(xmlPrivateKey);
        return rsa.Decrypt(encryptedData, RSAEncryptionPadding.Pkcs1);
    }

    #region 签名与验证

    /// <summary>
    /// 使用私钥签名数据
    /// </summary>
    public static string SignWithPrivateKey(string xmlPrivateKey, string plainText)
    {
        byte[] signature = SignWithPrivateKey(xmlPrivateKey, Encoding.UTF8.GetBytes(plainText));
        return Convert.ToBase64String(signature);
    }

    public static byte[] SignWithPrivateKey(string xmlPrivateKey, byte[] plainData)
    {
        ValidateKey(xmlPrivateKey, true);

        using var rsa = RSA.Create();
        rsa.FromXmlString(xmlPrivateKey);
        return rsa.SignData(plainData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// 使用公钥验证签名
    /// </summary>
    public static bool VerifyWithPublicKey(string xmlPublicKey, string originalText, string signature)
    {
        // A signature that is not valid Base64 throws here instead of returning false.
        return VerifyWithPublicKey(
        xmlPublicKey,
        Encoding.UTF8.GetBytes(originalText),
        Convert.FromBase64String(signature));
    }

    public static bool VerifyWithPublicKey(string xmlPublicKey, byte[] originalData, byte[] signedData)
    {
        ValidateKey(xmlPublicKey, false);

        using var rsa = RSA.Create();
        rsa.FromXmlString(xmlPublicKey);
        // Returns false for a signature that does not match the data and key.
        return rsa.VerifyData(
        originalData,
        signedData,
        HashAlgorithmName.SHA256,
        RSASignaturePadding.Pkcs1);
    }

    #endregion 签名与验证

    /// <summary>
    /// 从私钥中提取公钥
    /// </summary>
    public static string ExtractPublicKey(string xmlPrivateKey)
    {
        // Skips ValidateKey, so only FromXmlString checks the input. ToXmlString(false) keeps just
        // the public parameters.
        using var rsa = RSA.Create();
        rsa.FromXmlString(xmlPrivateKey);
        return rsa.ToXmlString(false);
    }

    /// <summary>
    /// 生成RSA密钥对
    /// </summary>
    public static (string PublicKey, string PrivateKey) GenerateKeys(int keySize = 2048)
    {
        // Both bounds are inclusive, so 512 and 16384 are accepted.
        if (keySize < 512 || keySize > 16384)    // 常见密钥长度范围
            throw new ArgumentException("Key size must between 512 and 16384 bits", nameof(keySize));

        using RSA rsa = RSA.Create(keySize);
        string publicKey = rsa.ToXmlString(false);
        string privateKey = rsa.ToXmlString(true);
        return (publicKey, privateKey);
    }

    private static void ValidateKey(string xmlKey, bool isPrivateKey)
    {
        if (string.IsNullOrWhiteSpace(xmlKey))
            throw new ArgumentException("Key cannot be null or whitespace", nameof(xmlKey));

        // The check is a substring search for element tags, not an XML parse. A public key needs
        // <Modulus> and <Exponent>, and a private key must also contain <P>. Text that passes can
        // still fail in FromXmlString.
        if (!xmlKey.Contains("<Modulus>") || !xmlKey.Contains("<Exponent>"))
            throw new ArgumentException("Invalid XML public key format", nameof(xmlKey));

        if (isPrivateKey && !xmlKey.Contains("<P>"))
            throw new ArgumentException("Invalid XML private key format", nameof(xmlKey));
    }
}
