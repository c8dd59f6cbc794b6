/*
 * Unit tests for the shared helpers: email validation, password-based encryption, XML
 * serialisation of a card, and saving and reloading settings. A module initializer runs before any
 * test in the assembly and points XDG_DATA_HOME at a new temporary folder. The settings round trip
 * then runs against that folder.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using com.LanlaTor.PokerSquares.Classes;
using com.LanlaTor.PokerSquares.Shared.Classes;
using LanlaTor.AppShared.Classes;
using Xunit;

namespace PokerSquares.Tests
{
    public static class TestSetup
    {
        /// <summary>Keeps Settings.dat out of the real home folder.</summary>
        [ModuleInitializer]
        public static void IsolateSettings()
        {
            // The Guid suffix gives each test run its own empty folder, so no file from an earlier
            // run is found there.
            var dir = Path.Combine(Path.GetTempPath(), "pokersquares-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        }
    }

    public class HelperTests
    {
        /// <summary>
        /// The cases fix which shapes the validator takes: a missing @, a host with no dot, a
        /// one-letter last label and a plus sign are all rejected.
        /// </summary>
        [Theory]
        [InlineData("player@mail.example", true)]
        [InlineData("a@@mail.example", true)]
        [InlineData("player+1@mail.example", false)]
        [InlineData("player.mail.example", false)]
        [InlineData("player@mail", false)]
        [InlineData("player@mail.e", false)]
        public void ValidateEmailAddress(string address, bool valid)
        {
            Assert.Equal(valid, SharedHelper.ValidateEmailAddress(address));
        }

        [Fact]
        public void Encryption_RoundTripsAndNeedsTheSameKey()
        {
            // Both objects get the same password and the same key array. In the failing case only
            // the password differs, so the password alone decides whether decryption succeeds.
            var enc = new Encryption("secret", new byte[32]);
            var data = enc.Encrypt("{\"Ok\":true}");
            // Decrypt returns bytes, so GetString turns them back into the JSON text for the
            // comparison.
            Assert.Equal("{\"Ok\":true}", SharedHelper.GetString(new Encryption("secret", new byte[32]).Decrypt(data)));
            // ThrowsAny also accepts subclasses of CryptographicException.
            Assert.ThrowsAny<CryptographicException>(() => new Encryption("other", new byte[32]).Decrypt(data));
        }

        [Fact]
        public void XmlHelper_RoundTripsBlankGivesDefaultDtdThrows()
        {
            // A card built from its code, serialised and read back, must restore the code and the
            // suit and value derived from it: H12 gives Hearts and 12.
            var xml = XmlHelper.Serialize(new Card("H12"));
            var card = XmlHelper.Deserialize<Card>(xml);
            Assert.Equal("H12", card.Code);
            Assert.Equal(CardColor.Hearts, card.Color);
            Assert.Equal(12, card.Value);

            // Null and whitespace-only input both give the type's default, null, rather than
            // throwing.
            Assert.Null(XmlHelper.Deserialize<Card>(null));
            Assert.Null(XmlHelper.Deserialize<Card>("  "));
            // A document that declares a DTD with an entity is refused with an exception rather
            // than having the entity substituted into Code.
            Assert.ThrowsAny<InvalidOperationException>(() => XmlHelper.Deserialize<Card>(
                "<!DOCTYPE Card [<!ENTITY c \"H1\">]><Card><Code>&c;</Code></Card>"));
        }

        [Fact]
        public void Settings_SavedAndLoadedAgain()
        {
            var settings = Settings.Load();
            settings.Username = "player";
            settings.SoundNotification = false;
            settings.RemoveCompletedGames = new DateTime(2026, 1, 2, 3, 4, 5);
            settings.Save();

            var loaded = Settings.Load();
            Assert.Equal("player", loaded.Username);
            Assert.False(loaded.SoundNotification);
            Assert.Equal(settings.RemoveCompletedGames, loaded.RemoveCompletedGames);
            // UniqueId is never set here, so the match shows that the id created on the first Load
            // is stored with the other settings and not made again.
            Assert.Equal(settings.UniqueId, loaded.UniqueId);
            // Loading writes nothing back, so a second start still finds the saved user.
            Assert.Equal("player", Settings.Load().Username);
        }
    }
}
