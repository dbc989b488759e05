/*
 * Wraps RSA operations on keys given as .NET XML key strings. It covers PKCS#1 v1.5 encryption and
 * decryption, SHA-256 signatures with PKCS#1 padding, key-pair generation and public-key
 * extraction. The string overloads convert text as UTF-8, move binary results to and from Base64,
 * and delegate to the byte-array overloads. Those overloads run ValidateKey first, then create a
 * fresh RSA instance for each call, import the key and dispose the instance at the end. No key or
 * RSA object is kept between calls, so the helpers share no state.
 */
using System.Security.Cryptography;
using System.Text;

namespace ValteNo.CommonModule;

/// <summary>
/// RSA非对称加密帮助类
/// </summary>
public static class RSAHelper
{
    #region 加密和解密

    /// <summary>
    /// RSA公钥加密
    /// </summary>
    /// <param name="xmlPublicKey">公钥</param>
    /// <param name="plainText">明文</param>
    /// <returns>Base64字符串密文</returns>
    public static string EncryptWithPublicKey(string xmlPublicKey, string plainText)
    {
        // Only the string overload rejects empty input; the byte overload accepts any array,
        // including an empty one.
        if (string.IsNullOrEmpty(plainText))
        {
            throw new ArgumentException("Plain text cannot be null or empty", nameof(plainText));
        }
        
        var encryptedData = EncryptWithPublicKey(xmlPublicKey, Encoding.UTF8.GetBytes(plainText));
        return Convert.ToBase64String(encryptedData);
    }

    /// <summary>
    /// RSA公钥加密
    /// </summary>
    /// <param name="xmlPublicKey">公钥</param>
    /// <param name="plainData">明文数据</param>
    /// <returns>密文字节数组</returns>
    public static byte[] EncryptWithPublicKey(string xmlPublicKey, byte[] plainData)
    {
        ValidateKey(xmlPublicKey, false);
        
        using var rsa = RSA.Create();
        rsa.FromXmlString(xmlPublicKey);
        // PKCS#1 v1.5 padding caps the plaintext at the key size in bytes minus 11, for example
        // 245 bytes for a 2048-bit key. Longer input makes Encrypt throw a CryptographicException.
        return rsa.Encrypt(plainData, RSAEncryptionPadding.Pkcs1);
    }

    /// <summary>
    /// RSA私钥解密
    /// </summary>
    /// <param name="xmlPrivateKey">私钥</param>
    /// <param name="encryptedText">Base64字符串密文</param>
    /// <returns>解密后的明文</returns>
    public static string DecryptWithPrivateKey(string xmlPrivateKey, string encryptedText)
    {
        // Input that is not valid Base64 throws a FormatException before any key is touched.
        var encryptedData = Convert.FromBase64String(encryptedText);
        var decryptedData = DecryptWithPrivateKey(xmlPrivateKey, encryptedData);
        return Encoding.UTF8.GetString(decryptedData);
    }

    /// <summary>
    /// RSA私钥解密
    /// </summary>
    /// <param name="xmlPrivateKey">私钥</param>
    /// <param name="encryptedData">密文数据</param>
    /// <returns>解密后的字节数组</returns>
    public static byte[] DecryptWithPrivateKey(string xmlPrivateKey, byte[] encryptedData)
    {
        ValidateKey(xmlPrivateKey, true);
        
        using var rsa = RSA.Create();
        rsa.FromXmlString(xmlPrivateKey);
        // A wrong key or altered ciphertext throws a CryptographicException rather than returning
        // data.
        return rsa.Decrypt(encryptedData, RSAEncryptionPadding.Pkcs1);
    }

    #endregion

    #region 签名和验证

    /// <summary>
    /// RSA私钥签名
    /// </summary>
    /// <param name="xmlPrivateKey">私钥</param>
    /// <param name="plainText">明文</param>
    /// <returns>Base64字符串签名</returns>
    public static string SignWithPrivateKey(string xmlPrivateKey, string plainText)
    {
        // To verify, the same text must be given to VerifyWithPublicKey, since both sides encode
        // it as UTF-8.
        var signedData = SignWithPrivateKey(xmlPrivateKey, Encoding.UTF8.GetBytes(plainText));
        return Convert.ToBase64String(signedData);
    }

    /// <summary>
    /// RSA私钥签名
    /// </summary>
    /// <param name="xmlPrivateKey">私钥</param>
    /// <param name="plainData">明文数据</param>
    /// <returns>签名字节数组</returns>
    public static byte[] SignWithPrivateKey(string xmlPrivateKey, byte[] plainData)
    {
        ValidateKey(xmlPrivateKey, true);
        
        using var rsa = RSA.Create();
        rsa.FromXmlString(xmlPrivateKey);
        // The hash and padding here must match those in VerifyWithPublicKey, or valid signatures
        // fail to verify.
        return rsa.SignData(plainData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// RSA公钥验证
    /// </summary>
    /// <param name="xmlPublicKey">公钥</param>
    /// <param name="originalText">原始文本</param>
    /// <param name="signature">签名</param>
    /// <returns>验证结果</returns>
    public static bool VerifyWithPublicKey(string xmlPublicKey, string originalText, string signature)
    {
        // A signature that is not valid Base64 throws a FormatException instead of returning
        // false.
        return VerifyWithPublicKey(xmlPublicKey, 
            Encoding.UTF8.GetBytes(originalText), 
            Convert.FromBase64String(signature));
    }

    /// <summary>
    /// RSA公钥验证
    /// </summary>
    /// <param name="xmlPublicKey">公钥</param>
    /// <param name="originalData">原始数据</param>
    /// <param name="signedData">签名数据</param>
    /// <returns>验证结果</returns>
    public static bool VerifyWithPublicKey(string xmlPublicKey, byte[] originalData, byte[] signedData)
    {
        ValidateKey(xmlPublicKey, false);
        
        using var rsa = RSA.Create();
        rsa.FromXmlString(xmlPublicKey);
        // A mismatched signature returns false rather than throwing.
        return rsa.VerifyData(originalData, signedData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    #endregion

    #region 密钥管理

    /// <summary>
    /// 从私钥中提取公钥
    /// </summary>
    /// <param name="xmlPrivateKey">私钥</param>
    /// <returns>公钥XML字符串</returns>
    public static string ExtractPublicKey(string xmlPrivateKey)
    {
        // This method skips ValidateKey, so a malformed key is caught only by FromXmlString.
        using var rsa = RSA.Create();
        rsa.FromXmlString(xmlPrivateKey);
        // Passing false writes only the Modulus and Exponent elements.
        return rsa.ToXmlString(false);  // 只返回公钥部分
    }

    /// <summary>
    /// 生成新的RSA密钥对
    /// </summary>
    /// <param name="keySize">密钥大小，默认2048位</param>
    /// <returns>(公钥, 私钥)</returns>
    public static (string PublicKey, string PrivateKey) GenerateKeys(int keySize = 2048)
    {
        // Both bounds are inclusive: 512 and 16384 pass, while 511 and 16385 throw.
        if (keySize < 512 || keySize > 16384)
        {
            throw new ArgumentException("Key size must between 512 and 16384 bits", nameof(keySize));
        }
        
        using var rsa = RSA.Create(keySize);
        var publicKey = rsa.ToXmlString(false);
        // The private XML also contains Modulus and Exponent, so ExtractPublicKey on it gives back
        // the same public key.
        var privateKey = rsa.ToXmlString(true);
        
        return (publicKey, privateKey);
    }
    #endregion

    #region 私有辅助方法

    /// <summary>
    /// 验证密钥格式
    /// </summary>
    /// <param name="xmlKey">XML格式密钥</param>
    /// <param name="isPrivateKey">是否为私钥</param>
    private static void ValidateKey(string xmlKey, bool isPrivateKey)
    {
        if (string.IsNullOrWhiteSpace(xmlKey))
        {
            throw new ArgumentException("Key cannot be null or whitespace", nameof(xmlKey));
        }
        
        // These are plain substring checks, not XML parsing. A private key also passes as a public
        // key, because it contains both elements.
        if (!xmlKey.Contains("<Modulus>") || !xmlKey.Contains("<Exponent>"))
        {
            throw new ArgumentException("Invalid XML public key format", nameof(xmlKey));
        }
        
        // A private key is told apart only by the presence of a <P> element.
        if (isPrivateKey && !xmlKey.Contains("<P>"))
        {
            throw new ArgumentException("Invalid XML private key format", nameof(xmlKey));
        }
    }

    #endregion
}
