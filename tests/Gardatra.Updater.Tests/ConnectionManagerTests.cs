/*
 * Checks that ConnectionManager.EncodePassword round-trips through DecodePassword for non-ASCII
 * text, and that a string not in encoded form decodes to empty.
 */
using Gardatra.Updater.Common;
using Xunit;

namespace Gardatra.Updater.Tests;

public class ConnectionManagerTests
{
    [Fact]
    public void EncodedPasswordDecodesToThePassword()
    {
        string encoded = ConnectionManager.EncodePassword("s3cret pässword");

        Assert.NotEqual("s3cret pässword", encoded);
        Assert.Equal("s3cret pässword", ConnectionManager.DecodePassword(encoded));
    }

    [Fact]
    public void PasswordThatIsNotEncodedDecodesToEmpty()
    {
        Assert.Equal(string.Empty, ConnectionManager.DecodePassword("plain-password"));
    }
}
