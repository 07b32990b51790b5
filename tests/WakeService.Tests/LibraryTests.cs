/*
 * Unit tests for the shared library, run in process. They cover session persistence to XML and
 * JSON, capability XML, URL signatures, wake-pattern keys, date and Base64 helpers, and the wire
 * models built from a Session. They also check the status-dependent session rules, the equality
 * rules of servers and credentials, and how a service exception formats itself. Most tests start
 * from the session built by NewSession and compare it with a copy that went through serialization.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Web;
using System.Xml;
using WakeService.Common;
using WakeService.Common.Exceptions;
using WakeService.Model;
using WakeService.Register.Model;
using WakeService.WakeRequest.Model;
using Xunit;

namespace WakeService.Tests
{
    public class LibraryTests
    {
        private static Session NewSession()
        {
            // Every field gets a distinct non-default value, plus one capability and one
            // subscriber, so a round trip that drops any of them fails the comparison.
            Session s = new Session { SessionId = CommonUtility.GenerateSessionId(), LastUpdate = 7, Nonce = 5, SessionKeySeed = 9, KAPeriod = 30, Status = Status.SLEEPING, AccessKey = CommonUtility.GenerateAccessKey() };
            s.Capabilities.Add("codec", new Values { "a", "b" });
            s.Subscribers.Add("sub1");
            return s;
        }

        /// <summary>
        /// Writes the value with DataContractSerializer into memory and reads it back, the same way
        /// the wire models travel. Position is rewound to zero because ReadObject reads from the
        /// current position, which is the end of the stream after writing.
        /// </summary>
        private static T RoundTrip<T>(T value)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(T));
            MemoryStream stream = new MemoryStream();
            serializer.WriteObject(stream, value);
            stream.Position = 0;
            return (T)serializer.ReadObject(stream);
        }

        [Fact]
        public void SessionPersistsAsXmlAndJson()
        {
            Session s = NewSession();
            // The same assertions run for the XML copy and the JSON copy. Equal alone does not
            // prove that list contents survive, so capabilities and subscribers are also compared
            // element by element.
            foreach (Session back in new[] { CommonUtility.DeserializeSession(CommonUtility.SerializeSession(s)), CommonUtility.DeserializeSessionFromJson(CommonUtility.SerializeSessionAsJson(s)) })
            {
                Assert.Equal(s, back);
                Assert.Equal(new[] { "a", "b" }, back.Capabilities["codec"]);
                Assert.Equal(new[] { "sub1" }, back.Subscribers);
            }
        }

        [Fact]
        public void CapabilitiesReadBackWhatWriteXmlWrote()
        {
            // One case has a key whose value list is empty next to a key with one value. The other
            // case is an empty dictionary, to show that zero entries still read back as zero
            // entries.
            foreach (CapabilitiesDictionary capabilities in new[] { new CapabilitiesDictionary { { "codec", new Values() }, { "os", new Values { "x" } } }, new CapabilitiesDictionary() })
            {
                StringWriter text = new StringWriter();
                using (XmlWriter writer = XmlWriter.Create(text))
                {
                    // WriteXml writes only the content, so the test adds the enclosing
                    // capabilities element that ReadXml is then given.
                    writer.WriteStartElement(Constants.SerializationConstants.CAPABILITIES_NODE);
                    capabilities.WriteXml(writer);
                    writer.WriteEndElement();
                }
                CapabilitiesDictionary back = new CapabilitiesDictionary();
                back.ReadXml(XmlReader.Create(new StringReader(text.ToString())));
                Assert.Equal(capabilities, back);
            }
        }

        [Fact]
        public void SignatureHoldsOnlyForTheSignedUrlAndKey()
        {
            byte[] key = CommonUtility.GenerateRandomNumber(32);
            string url = "http://localhost/sessions/1?apikeyid=k";
            // CreateSignature returns the signature URL-encoded, while IsValidSignature is
            // compared here against the decoded form.
            string signature = HttpUtility.UrlDecode(CommonUtility.CreateSignature(new Uri(url), key));
            // The signature query parameter is left out of verification even in upper case.
            // Changing apikeyid, using another key, dropping the signature parameter, or adding a
            // parameter after it all fail.
            Assert.True(CommonUtility.IsValidSignature(new Uri(url + "&SIGNATURE=x"), key, signature));
            Assert.False(CommonUtility.IsValidSignature(new Uri("http://localhost/sessions/1?apikeyid=j&signature=x"), key, signature));
            Assert.False(CommonUtility.IsValidSignature(new Uri(url + "&signature=x"), CommonUtility.GenerateRandomNumber(32), signature));
            Assert.False(CommonUtility.IsValidSignature(new Uri(url), key, signature));
            Assert.False(CommonUtility.IsValidSignature(new Uri(url + "&signature=x&apikeyid=j"), key, signature));
        }

        [Fact]
        public void WakePatternIsTruncatedHmacOfIdAndPreviousNonce()
        {
            Guid id = CommonUtility.GenerateSessionId();
            uint seed = CommonUtility.GenerateRandomUInt(false), nonce = CommonUtility.GenerateRandomUInt(false);
            // The expected session key is HMAC-SHA256 keyed with the seed's bytes, computed over
            // the bytes of the value 1.
            byte[] key = new HMACSHA256(BitConverter.GetBytes(seed)).ComputeHash(BitConverter.GetBytes(1u));
            Assert.Equal(key, CommonUtility.Keygen(seed));
            // The MAC input is the 16 bytes of the session id followed by the previous nonce, not
            // the current one.
            byte[] data = id.ToByteArray().Concat(BitConverter.GetBytes(nonce - 1)).ToArray();
            // Only the first 8 bytes of the MAC form the pattern. The next assertion checks that a
            // new nonce gives a new pattern.
            Assert.Equal(new HMACSHA256(key).ComputeHash(data).Take(8), CommonUtility.GetWakePattern(nonce, id, seed));
            Assert.NotEqual(CommonUtility.GetWakePattern(nonce, id, seed), CommonUtility.GetWakePattern(nonce + 1, id, seed));
            // An access key is 16 random bytes in Base64.
            Assert.Equal(16, Convert.FromBase64String(CommonUtility.GenerateAccessKey()).Length);
            Assert.NotEqual(CommonUtility.GenerateSessionId(), id);
        }

        [Fact]
        public void DatesAndBase64()
        {
            Assert.Equal("2020-01-02T03:04:05.006Z", CommonUtility.ISO8601UniversalDate(new DateTime(2020, 1, 2, 3, 4, 5, 6, DateTimeKind.Utc)));
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
            // A DateTime without a kind is read as local time. Under TZ Asia/Tokyo (UTC+9), 03:04
            // on 2 January becomes 18:04 on 1 January in UTC. The finally block clears TZ and the
            // cached zone data so that other tests see the host zone again.
            try { Assert.Equal("2020-01-01T18:04:05.006Z", CommonUtility.ISO8601UniversalDate(new DateTime(2020, 1, 2, 3, 4, 5, 6))); }
            finally { Environment.SetEnvironmentVariable("TZ", null); TimeZoneInfo.ClearCachedData(); }
            // Timestamp counts milliseconds from GetDateTimeMinUniversal, so one second later
            // gives 1000.
            Assert.Equal(1000, CommonUtility.Timestamp(CommonUtility.GetDateTimeMinUniversal().AddSeconds(1)));
            Assert.Equal("héllo", CommonUtility.DecodeFromBase64(CommonUtility.EncodeToBase64("héllo")));
        }

        [Fact]
        public void RegistrationSessionCarriesTheSessionOnTheWire()
        {
            Session s = NewSession();
            // Session to registration model, then serializer, then back to Session. Each field is
            // checked on its own because equality alone does not show that each one crossed.
            Session back = RegistrationSession.ToSession(RoundTrip(RegistrationSession.FromSession(s)));
            Assert.Equal(s.SessionId, back.SessionId);
            Assert.Equal(s.SessionKeySeed, back.SessionKeySeed);
            Assert.Equal(s.Nonce, back.Nonce);
            Assert.Equal(s.AccessKey, back.AccessKey);
            Assert.Equal(s.KAPeriod, back.KAPeriod);
            Assert.Equal(Status.SLEEPING, back.Status);
            Assert.Equal(new[] { "a", "b" }, back.Capabilities["codec"]);
        }

        [Fact]
        public void WakeRequestModelsCarryStateOnTheWire()
        {
            Session s = NewSession();
            s.SleepEnteredAt = DateTime.UtcNow;
            s.UnWakeableSleepPeriod = 100;
            WakeRequestSession state = RoundTrip(WakeRequestSession.FromSession(s));
            Assert.Equal(s.SessionId.ToString(), state.SessionId);
            Assert.Equal((int)Status.SLEEPING, state.Status);
            // WakeableIn counts down from UnWakeableSleepPeriod after SleepEnteredAt. The range
            // leaves up to two units for time spent between setting the field and reading it.
            Assert.InRange(state.WakeableIn, 98, 100);
            NotificationList list = RoundTrip(new NotificationList(new[] { NotificationSession.FromSession(s, "sub1") }));
            Assert.Equal(s.SessionId.ToString(), Assert.Single(list).SessionId);
            Assert.Equal("bWVzc2FnZQ==", RoundTrip(new WakeupRequest("bWVzc2FnZQ==")).WakeMessage);
        }

        [Fact]
        public void WakeupMessageRoundTripsAndRejectsWrongFieldCount()
        {
            WakeupMessage m = new WakeupMessage(NewSession(), "hello", Guid.NewGuid(), "svc") { ExternalPort = 81 };
            // Comparing WriteToString on both sides checks every serialized field, ExternalPort
            // included.
            WakeupMessage back = WakeupMessage.CreateFromString(m.WriteToString());
            Assert.Equal(m.WriteToString(), back.WriteToString());
            Assert.Equal(m.AppId, back.AppId);
            // Input with the wrong number of fields gives null rather than an exception.
            Assert.Null(WakeupMessage.CreateFromString("a" + Environment.NewLine + "b"));
        }

        [Fact]
        public void SessionRulesDependOnStatus()
        {
            Session s = NewSession();
            // Timeout is already past, so a SLEEPING session counts as timed out but not expired.
            // The UNKNOWN copy below shows the reverse, and its WakeableIn drops to -1.
            s.Expires = s.Timeout = DateTime.UtcNow.AddSeconds(-1);
            s.SleepEnteredAt = DateTime.UtcNow;
            s.UnWakeableSleepPeriod = 60;
            Assert.True(s.IsTimedOut());
            Assert.False(s.IsExpired());
            Assert.InRange(s.WakeableIn, 58, 60);
            Session copy = new Session(s) { Status = Status.UNKNOWN };
            // The copy differs only in Status and still compares equal, so Status is not part of
            // equality, unlike LastUpdate.
            Assert.Equal(s, copy);
            Assert.False(copy.IsTimedOut());
            Assert.True(copy.IsExpired());
            Assert.Equal(-1, copy.WakeableIn);
            copy.LastUpdate++;
            copy.Subscribers.Add("sub2");
            Assert.NotEqual(s, copy);
            // Adding a subscriber to the copy leaves the original with one, so the copy
            // constructor gives the copy its own subscriber list.
            Assert.Single(s.Subscribers);
        }

        [Fact]
        public void ServersAndCredentialsCompareByIdAndServerLivenessTimesOut()
        {
            // Seen 31 seconds ago counts as inactive, while seen just now counts as active.
            KeepAliveServer server = new KeepAliveServer { InstanceId = "i1", LastUpdate = DateTime.UtcNow.AddSeconds(-31) };
            Assert.False(server.IsActive);
            Assert.True(new KeepAliveServer(server) { LastUpdate = DateTime.UtcNow }.IsActive);
            // Servers compare by InstanceId alone. Credentials compare by ApiKeyId alone,
            // case-sensitively, whatever their SecretKey.
            Assert.Equal(server, new KeepAliveServer { InstanceId = "i1", IpAddress = "other" });
            Assert.NotEqual(server, new KeepAliveServer { InstanceId = "i2" });
            Assert.Equal(new RegistrationCredential { ApiKeyId = "a", SecretKey = "1" }, new RegistrationCredential { ApiKeyId = "a", SecretKey = "2" });
            Assert.NotEqual(new RegistrationCredential { ApiKeyId = "a" }, new RegistrationCredential { ApiKeyId = "A" });
        }

        [Fact]
        public void ServiceExceptionReportsItsCodes()
        {
            ServiceException e = new ServiceException(HttpStatusCode.NotFound, (int)ErrorCode.SessionNotFound, Constants.HttpResponses.ERROR_SESSION_NOT_FOUND);
            // Pins the exact text of ToString, with the error code in numeric form.
            Assert.Equal("StatusCode: NotFound ErrorCode: 13 Reason: Session not found", e.ToString());
            Assert.Equal("SessionNotFound", Enum.GetName(typeof(ErrorCode), e.SubStatusCode));
        }
    }
}
