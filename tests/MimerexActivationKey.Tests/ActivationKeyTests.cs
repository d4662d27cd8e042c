/*
 * Tests the activation key loader and the old-format key class from outside. They cover loading
 * from the database or from text, refusing malformed Base32, JSON and old-style keys, reading the
 * old key by program part, module expiry and date parsing. A key that failed to load must act as
 * if none was loaded, and AssertNoKey checks that through every lookup method.
 */
using System;
using Microsoft.Data.SqlClient;
using Mimerex.ActivationKey;
using Key = Mimerex.ActivationKey.ActivationKey;
using Mimerex.ActivationKey.Modules;
using Xunit;

namespace Mimerex.Tests
{
    // Every try starts behind the check: no key here passes it.
    public class ActivationKeyTests
    {
        /// <summary>
        /// It fails its checksum, so it is refused both as text and when stored in tDb.
        /// </summary>
        const string BadOldKey = "Company Ltd/ABCDEFGH"; // wrong checksum

        /// <summary>
        /// The throwing and non-throwing lookups must agree: the Ex variants throw
        /// ActivationKeyException, and the others return false or null.
        /// </summary>
        static void AssertNoKey(Key key)
        {
            Assert.False(key.isKeyLoaded());
            Assert.Equal("License key not found.", Assert.Throws<ActivationKeyException>(() => key.CheckModuleValidityEx(AssetLicense.MODULENUMBER)).Message);
            Assert.False(key.CheckModuleValidity(AssetLicense.MODULENUMBER));
            Assert.Null(key.GetModule(AssetLicense.MODULENUMBER));
            Assert.Throws<ActivationKeyException>(() => key.GetModuleEx(AssetLicense.MODULENUMBER));
        }

        [Fact]
        public void LoadKeyFromTDbWithNullLoadsNoKey()
        {
            using (var db = new TestDb())
            using (var con = new SqlConnection(db.ConnectionString))
            {
                con.Open();
                var key = new Key();
                // With sDbActivation still null in the shipped schema, LoadKey returns without
                // throwing and yields no key.
                key.LoadKey(con);
                AssertNoKey(key);
                db.Sql("update tDb set sDbActivation = '" + BadOldKey + "'");
                // The same Key object is reused. A failed reload must still leave no key loaded,
                // while Content holds the text it read.
                Assert.Throws<ActivationKeyException>(() => key.LoadKey(con));
                Assert.Equal(BadOldKey, key.Content);
                AssertNoKey(key);
            }
        }

        [Theory]
        [InlineData("Organization\\ABCDEFG1")]                     // Base32: bad character
        [InlineData("Organization\\ABCDEFG")]                      // Base32: bad length
        [InlineData("ABCDEFGH")]                                   // no organization
        [InlineData("Organization\\AAAAAAAA")]                     // decodes to fewer than 12 bytes
        [InlineData("Organization\\ABCDEFGHJKLMNPQRSTUVWXYZ")]     // decodes, fails the checks after
        [InlineData("{}")]                                         // JSON: no module list
        [InlineData("{\"modules\":5}")]
        [InlineData("{\"modules\":[{\"moduleId\":1253}]}")]        // module without date
        [InlineData(BadOldKey)]                                    // old key: wrong checksum
        [InlineData("Comp/ABCDEFGH;" + BadOldKey)]                 // old keys: company too short
        public void LoadKeyRefusesMalformedKeys(string text)
        {
            var key = new Key();
            Assert.Throws<ActivationKeyException>(() => key.LoadKey(text));
            AssertNoKey(key);
        }

        [Theory]
        [InlineData(BadOldKey)]
        [InlineData("Comp/ABCDEFGH")]          // company too short
        [InlineData("Company Ltd/ABC")]        // key too short
        [InlineData("Company Ltd/ABC!EFGH")]   // bad character
        public void OldKeyRefusesBadKeys(string text)
        {
            // Assert.Throws matches the exact type, and the old class throws a plain Exception
            // here, not ActivationKeyException.
            Assert.Equal("Aktivační klíč je chybný.", Assert.Throws<Exception>(() => new ActivationKeyOld(text)).Message);
        }

        [Fact]
        public void OldKeyReadsItsKeyByPart()
        {
            using (var db = new TestDb())
            using (var con = new SqlConnection(db.ConnectionString))
            {
                // The old key is read from tblVersion.txtActivation, not from tDb, and each part
                // below fails differently on the same row.
                db.Sql("insert into tblVersion (txtActivation) values ('" + BadOldKey + "')");
                con.Open();
                Assert.Equal("Aktivační klíč je chybný.",
                    Assert.Throws<Exception>(() => new ActivationKeyOld(con, null, ActivationKeyOld.MimerexPart.AM)).Message);
                // SD and WebApp are refused with ArgumentException, whose Message is exactly
                // activationKey for SD and part for WebApp.
                Assert.Equal("activationKey", Assert.Throws<ArgumentException>(() => new ActivationKeyOld(con, null, ActivationKeyOld.MimerexPart.SD)).Message);
                Assert.Equal("part", Assert.Throws<ArgumentException>(() => new ActivationKeyOld(con, null, ActivationKeyOld.MimerexPart.WebApp)).Message);
            }
        }

        [Fact]
        public void ExpiredOrOldModulesAreNotValid()
        {
            Assert.False(new SWLibLicense(DateTime.Today.AddDays(-1), true).isValid());
            // The AssetLicense date is measured from the build date read from the linker
            // timestamp. One year and one day before it is not valid.
            Assert.False(new AssetLicense(LicenseModule.GetCompileDateByLinkerTimestamp().AddYears(-1).AddDays(-1), false, 10).isValid());
        }

        [Theory]
        [InlineData(0x00, 0x01)]   // month 0
        [InlineData(0x01, 0xA1)]   // month 13
        [InlineData(0x00, 0x20)]   // day 0
        [InlineData(0x2E, 0x5E)]   // 30 Feb 2023
        public void ParseDateRefusesImpossibleDates(byte b0, byte b1)
        {
            // The valid case uses offset 1, so the leading byte is skipped. Each refused row
            // places its two bytes at offset 0.
            Assert.Equal(new DateTime(2023, 2, 28), LicenseModule.ParseDate(new byte[] { 0xFF, 0x2E, 0x5C }, 1));
            Assert.Throws<ActivationKeyException>(() => LicenseModule.ParseDate(new byte[] { b0, b1 }, 0));
        }
    }
}
