using Microsoft.Data.SqlClient;
using System;
using System.Data.Common;
using System.Text;

namespace Gardatra.Updater.Common;

/// <summary>
/// Password encoding for stored connection strings, and the client-side Encrypt default.
/// </summary>
public static class ConnectionManager
{
    private static readonly string EncoderPassword = "ENCODER_PASSWORD_PLACEHOLDER";
    private const string EncryptKeyword = "Encrypt";

    /// <summary>
    /// Null, empty or undecodable input all return an empty string. A bad value therefore looks the
    /// same as no value.
    /// </summary>
    public static string DecodePassword(string encodedPassword)
    {
        string sResult = string.Empty;
        if (!string.IsNullOrEmpty(encodedPassword))
        {
            try
            {
                sResult = CipherUtility.Decrypt(encodedPassword, EncoderPassword, EncoderSalt());
            }
            catch { }
        }

        return sResult;
    }

    public static string EncodePassword(string password)
    {
        return CipherUtility.Encrypt(password, EncoderPassword, EncoderSalt());
    }

    // CP: Newer Microsoft.Data.SqlClient versions changed the default "Encrypt" value of the connection
    // strings from "False" to "True", which makes connecting to a database server using a self-signed or
    // a CA-unrecognized certificate fail. Setting the "Optional" Encrypt mode restores the previous
    // client's behavior (an explicitly configured "Encrypt" value is preserved, so a deliberately
    // enforced encryption is not weakened).
    public static void ApplyDefaultEncrypt(SqlConnectionStringBuilder builder)
    {
        // Any "Encrypt" value, which was configured explicitly, has to be kept:
        if (builder.ShouldSerialize(EncryptKeyword))
            return;

        builder.Encrypt = SqlConnectionEncryptOption.Optional;
    }

    // CP: Applies the client's default "Encrypt" option to a connection string, see
    // ApplyDefaultEncrypt.
    public static string WithDefaultEncrypt(string connectionString)
    {
        // An invalid connection string throws here. The returned string is rebuilt by the builder,
        // so keyword forms may differ from the input.
        SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);

        ApplyDefaultEncrypt(builder);

        return builder.ConnectionString;
    }

    // CP: Tells if the encryption is switched on explicitly (anything but the "Optional" default).
    public static bool IsEncrypted(SqlConnectionStringBuilder builder)
        => builder.ShouldSerialize(EncryptKeyword) && !SqlConnectionEncryptOption.Optional.Equals(builder.Encrypt);

    /// <summary>
    /// The salt depends on the password, so changing EncoderPassword makes every stored password
    /// undecodable. Each UTF-16 char is 2 bytes, so a 1-char password gives 4 Base64 chars, padded
    /// to 8. A 3-char password gives exactly 8.
    /// </summary>
    private static string EncoderSalt()
    {
        string result = Convert.ToBase64String(Encoding.Unicode.GetBytes(EncoderPassword));

        // CP: The salt must be at least 8 characters long:
        if (result.Length < 8)
            result = result.PadRight(8, '=');

        return result;
    }
}
