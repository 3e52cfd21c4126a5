using Resources;
using System;
using System.IO;
using Licensing;
using VelneFenLib;
using Xunit;

namespace VelneFen.Tests.Licensing
{
    [Collection("SuiteLicence")]
    public class LicenseTests
    {
        [Fact]
        public void WithoutAnAnswerTheCheckEndsOfflineAndNothingPasses()
        {
            // The server address is hidden, so the request fails and the offline path decides.
            LicenseRecord first = LicenseManager.GetLicense("VFTEST-OFFLINE", "1.0.0");
            Assert.NotEqual(ScLicenseState.Valid, first.State);
            LicenseRecord record = LicenseManager.WaitForLicense("VFTEST-OFFLINE", "1.0.0", 10000);
            Assert.Equal(ScLicenseState.Offline, record.State);
            Assert.False(LicenseManager.IsLicenseValid(record));
        }

        [Fact]
        public void MissingCodeOrVersionIsNotConfigured()
        {
            Assert.Equal(ScLicenseState.NotConfigured, LicenseManager.GetLicense(" ", "1.0.0").State);
            Assert.Equal(ScLicenseState.NotConfigured, LicenseManager.GetLicense("VFTEST", "").State);
        }

        [Fact]
        public void UnsignedAnswerIsRefused()
        {
            string forged = "{\"" + StringResources.Z() + "\":\"{}\",\"" + StringResources.z() + "\":\"AAAA\"}";
            Assert.Equal("{}", JsonReader.GetStringValue((System.Collections.Generic.Dictionary<string, object>)JsonReader.Parse(forged), StringResources.Z()));
            Assert.False(LicenseManager.VerifySignature("{}", "AAAA"));
            Assert.Equal(StringResources.aA(), Assert.ThrowsAny<Exception>(() => LicenseManager.ParseLicenseResponse(forged, "VFTEST", false, null)).Message);
        }

        [Fact]
        public void ValidRecordPastItsDeadlineExpires()
        {
            DateTime now = new DateTime(2026, 1, 10, 12, 0, 0, DateTimeKind.Utc);
            var record = new LicenseRecord { State = ScLicenseState.Valid, IsActive = true, LastCheckedOn = now.AddHours(-1), Edition = "9.0.0" };
            record.Features.Add("x");
            LicenseRecord expired = LicenseManager.CheckExpiration(record, now);
            Assert.Equal(ScLicenseState.Invalid, expired.State);
            Assert.Equal(StringResources.al(), expired.Key);
            Assert.Empty(expired.Features);
            // Exactly at the deadline, or with no deadline, the record stands.
            Assert.Null(LicenseManager.CheckExpiration(record, record.LastCheckedOn));
            record.IsActive = false;
            Assert.Null(LicenseManager.CheckExpiration(record, now));
        }

        [Fact]
        public void OnlyValidRecordsWithANewerEditionUnlockUpdates()
        {
            Assert.False(LicenseManager.IsLicenseValid(new LicenseRecord { State = ScLicenseState.Invalid, Edition = "9.9.9" }));
            Assert.False(LicenseManager.IsLicenseValid(new LicenseRecord { State = ScLicenseState.Valid }));
            Assert.True(LicenseManager.IsLicenseValid(new LicenseRecord { State = ScLicenseState.Valid, Edition = "9.9.9" }));
        }

        private sealed class XorTransform : IByteTransform
        {
            public bool Available { get; set; }
            public byte[] Encode(byte[] data, byte[] key) { return Xor(data, key); }
            public byte[] Decode(byte[] data, byte[] key) { return Xor(data, key); }
            private static byte[] Xor(byte[] data, byte[] key)
            {
                byte[] result = new byte[data.Length];
                for (int i = 0; i < data.Length; i++) result[i] = (byte)(data[i] ^ key[i % key.Length]);
                return result;
            }
        }

        [Fact]
        public void StoreWritesNothingWithoutAProtectorOrWithBadInput()
        {
            string dir = Path.Combine(Path.GetTempPath(), "vf-lic-" + Guid.NewGuid().ToString("N"));
            IByteTransform saved = LicenseStore.Validator;
            try
            {
                LicenseStore.Validator = new XorTransform { Available = false };
                Assert.Equal(StringResources.BK(), LicenseStore.SaveLicense(dir, "MCE", "Owner", "KEY-12345"));
                LicenseStore.Validator = new XorTransform { Available = true };
                Assert.Equal(StringResources.Bj(), LicenseStore.SaveLicense(dir, "MCE", "  ", "KEY-12345"));
                Assert.Equal(StringResources.Bk(), LicenseStore.SaveLicense(dir, "MCE", "Owner", "KEY\n1"));
                Assert.False(LicenseStore.LicenseExists(dir, "MCE"));
                string owner, key;
                Assert.False(LicenseStore.TryLoadLicense(dir, "MCE", out owner, out key));
            }
            finally
            {
                LicenseStore.Validator = saved;
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        [Fact]
        public void JsonReaderReadsObjectsArraysAndEscapes()
        {
            var parsed = (System.Collections.Generic.Dictionary<string, object>)JsonReader.Parse("{ \"k\" : \"a\\\"b\\u0041\", \"l\":[\"x\",{}], \"k\":\"last\" }");
            Assert.Equal("last", JsonReader.GetStringValue(parsed, "k"));
            Assert.Equal(2, ((System.Collections.Generic.List<object>)parsed["l"]).Count);
            Assert.Equal("a\"bA", JsonReader.GetStringValue((System.Collections.Generic.Dictionary<string, object>)JsonReader.Parse("{\"k\":\"a\\\"b\\u0041\"}"), "k"));
            Assert.Null(JsonReader.GetStringValue(parsed, "missing"));
            Assert.Throws<FormatException>(() => JsonReader.Parse("{\"k\":\"v\"} x"));
            Assert.Throws<FormatException>(() => JsonReader.Parse("{\"k\":\"v"));
        }
    }
}
