/*
 * Static helpers shared across the service. They turn Session objects into XML or JSON text and
 * back, and draw session IDs, numbers and access keys from one shared cryptographic generator.
 * They also derive per-seed HMAC keys and wake patterns, format dates as ISO 8601 UTC strings, and
 * sign or check request URIs with HMAC-SHA256. The XML and JSON serializers are single static
 * instances, so each use takes a lock on the serializer object. GetWakePattern gets its key from
 * Keygen, and IsValidSignature ends in FixedTimeEquals.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Web;
using WakeService.Model;
using System.Globalization;
using System.Security.Cryptography;
using System.Xml;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;

namespace WakeService.Common
{
    public class CommonUtility
    {
        /// <summary>
        /// Fixed message that Keygen hashes under each seed; changing it changes every derived key
        /// and so every wake pattern.
        /// </summary>
        private const uint KEYGEN_DATA = 1;
        /// <summary>
        /// Writes milliseconds and a literal Z but does no time-zone conversion itself, so the
        /// value must already be UTC, as ISO8601UniversalDate makes it.
        /// </summary>
        public const string ISO8601DateFormat = "yyyy-MM-dd\\THH:mm:ss.fff\\Z";
        /// <summary>
        /// Created once and shared by all callers; each read or write below runs inside a lock on
        /// the instance.
        /// </summary>
        private static readonly DataContractSerializer sessionSerializer = new DataContractSerializer(typeof(Session));
        private static readonly DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(Session));
        /// <summary>
        /// The one generator behind session IDs, random integers and access keys.
        /// </summary>
        private static readonly RNGCryptoServiceProvider rand = new RNGCryptoServiceProvider();

        /// <summary>
        /// Returns the Session data contract as indented XML text built in a StringBuilder.
        /// </summary>
        public static string SerializeSession(Session session)
        {
            StringBuilder sb = new StringBuilder();
            XmlWriter writer = null;
            try
            {
                writer = XmlWriter.Create(sb, 
                    new XmlWriterSettings() {Indent=true});
                lock (sessionSerializer)
                {
                    sessionSerializer.WriteObject(writer, session);
                }
                // Without this flush, the last buffered text might not have reached the
                // StringBuilder when ToString runs.
                writer.Flush();
                return sb.ToString();
            }
            finally
            {
                writer.Close();
            }
        }

        /// <summary>
        /// Parses XML in the form SerializeSession writes, reading it from a string reader under
        /// the serializer lock.
        /// </summary>
        public static Session DeserializeSession(string xml)
        {
            object session = null;
            lock (sessionSerializer)
            {
                session = sessionSerializer.ReadObject(
                    XmlReader.Create(new StringReader(xml)));
            }
            if (session != null)
                return (Session)session;
            else
                return null;
        }

        public static string SerializeSessionAsJson(Session session)
        {
            // The JSON serializer writes bytes to this stream, and they are decoded to a string
            // only after the write finishes.
            MemoryStream stream = new MemoryStream();
            string output = "";
            try
            {
                lock (jsonSerializer)
                {
                    jsonSerializer.WriteObject(stream, session);
                }
                // The JSON serializer writes UTF-8.
                output = Encoding.UTF8.GetString(stream.ToArray());
                return output;
            }
            finally
            {
                stream.Close();
            }
            
        }

        public static Session DeserializeSessionFromJson(string json)
        {
            Session session = null;
            MemoryStream stream = null;
            try
            {
                stream = new MemoryStream(
                    Encoding.Unicode.GetBytes(json));
                lock (jsonSerializer)
                {
                    session = (Session)jsonSerializer.ReadObject(stream);
                }
                return session;
            }
            finally
            {
                stream.Close();
            }

        }


        /// <summary>
        /// Base64 of the string's UTF-16 little-endian bytes, so "AB" becomes the bytes 41 00 42 00
        /// and then "QQBCAA==".
        /// </summary>
        public static string EncodeToBase64(string toEncode)
        {
            byte[] encode = Encoding.Unicode.GetBytes(toEncode);
            return Convert.ToBase64String(encode);
        }

        /// <summary>
        /// Inverse of EncodeToBase64: the decoded bytes are read as UTF-16, so Base64 of UTF-8 text
        /// comes back as different characters.
        /// </summary>
        public static string DecodeFromBase64(string encoded)
        {
            byte[] decode = Convert.FromBase64String(encoded);
            return Encoding.Unicode.GetString(decode);
        }

        /// <summary>
        /// All 16 bytes come straight from the generator, so the GUID's version and variant bits
        /// are random too.
        /// </summary>
        public static Guid GenerateSessionId()
        {
            byte[] guid = new byte[16]; // A GUID is 16 bytes
            rand.GetBytes(guid);
            return new Guid(guid); 
        }

        public static uint GenerateRandomUInt(bool zeroAllowed)
        {
            uint ret = BitConverter.ToUInt32(GenerateRandomNumber(4), 0);
            // When zero is excluded, fresh four-byte draws are taken until one is non-zero.
            if (!zeroAllowed)
                while (ret == 0)
                    ret = BitConverter.ToUInt32(GenerateRandomNumber(4), 0);
            return ret;
        }

        /// <summary>
        /// Returns the random key bytes as Base64; for a 16-byte key that is 24 characters ending
        /// in "==".
        /// </summary>
        public static string GenerateAccessKey()
        {
            byte[] key = GenerateRandomNumber(Constants.Configuration.ACCESS_KEY_LENGTH); // An access key is 16 bytes
            return Convert.ToBase64String(key);
        }

        public static byte[] GenerateRandomNumber(int length)
        {
            byte[] newNum = new byte[length];
            rand.GetBytes(newNum);
            return newNum;
        }


        /// <summary>
        /// Hashes the session ID's 16 bytes followed by the bytes of nonce minus one, using the key
        /// Keygen derives from sessionKeySeed, and returns the leading HASH_LENGTH bytes of the
        /// HMAC.
        /// </summary>
        public static byte[] GetWakePattern(uint nonce, Guid sessionId, uint sessionKeySeed)
        {
            // wake pattern input: 16 byte sessid + 4 byte nonce
            byte[] wakePatternIn = new byte[Constants.KAPacket.WAKE_HASH_DATA_LENGTH];
            Buffer.BlockCopy(sessionId.ToByteArray(), 0, wakePatternIn, 0, Constants.KAPacket.SESSION_ID_LENGTH);
            // The pattern covers the previous nonce value: for nonce 5, the bytes of 4 are copied,
            // in BitConverter's machine byte order.
            Buffer.BlockCopy(BitConverter.GetBytes(nonce - 1), 0, wakePatternIn, 
                Constants.KAPacket.SESSION_ID_LENGTH, Constants.KAPacket.SEQNUM_LENGTH);

            using(HMACSHA256 hmac = new HMACSHA256(Keygen(sessionKeySeed)))
            {
                hmac.ComputeHash(wakePatternIn, 0, Constants.KAPacket.WAKE_HASH_DATA_LENGTH);
                // Filtering on index keeps the first HASH_LENGTH bytes of the 32-byte HMAC-SHA256
                // output.
                return hmac.Hash.TakeWhile((element, index) => index < 
                Constants.KAPacket.HASH_LENGTH).ToArray();
            }
        }

        

        /// <summary>
        /// Derives a 32-byte key as HMAC-SHA256, keyed with the seed's four bytes, over the four
        /// bytes of KEYGEN_DATA, so a given seed always yields the same key.
        /// </summary>
        public static byte[] Keygen(uint seed)
        {
            using (HMACSHA256 hmac = new HMACSHA256(BitConverter.GetBytes(seed)))
            {
                byte[] key = hmac.ComputeHash(BitConverter.GetBytes(KEYGEN_DATA));
                
                return key;
            }
        }

        public static string ISO8601UniversalDate(DateTime dt)
        {
            // All datetimes that come from the database are stored as of kind 
            // unspecified.  At this layer, we need to specify that they are 
            // local so that they can be correctly converted to an ISO8601 
            // universal time. Values already of kind UTC are kept as they are.
            DateTime local = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, 
                dt.Minute, dt.Second, dt.Millisecond, dt.Kind == DateTimeKind.Utc ? DateTimeKind.Utc : DateTimeKind.Local);

            // Rebuilding the value drops ticks below one millisecond. For an Unspecified-kind
            // 10:00:00.500 on a machine at UTC+2, the output ends in "T08:00:00.500Z".
            return local.ToUniversalTime().ToString(
                CommonUtility.ISO8601DateFormat, 
                CultureInfo.InvariantCulture);   
        }

        /// <summary>
        /// DateTime.MinValue with its kind set to UTC, used as the zero point for Timestamp.
        /// </summary>
        public static DateTime GetDateTimeMinUniversal()
        {
          return new DateTime(DateTime.MinValue.Year, DateTime.MinValue.Month, 
          DateTime.MinValue.Day, DateTime.MinValue.Hour, DateTime.MinValue.Minute, 
          DateTime.MinValue.Second, DateTime.MinValue.Millisecond, DateTimeKind.Utc);
        }

        /// <summary>
        /// Milliseconds from that zero point to date; ToUniversalTime treats a value of Unspecified
        /// kind as local before the subtraction.
        /// </summary>
        public static long Timestamp(DateTime date)
        {
            return (long)(date.ToUniversalTime() - GetDateTimeMinUniversal())
                .TotalMilliseconds;
        }

        /// <summary>
        /// Signs the path and query up to the first "signature" found anywhere in it, ignoring
        /// case, minus trailing ? and &amp; characters. For "/s/1?a=2&amp;signature=x" the signed
        /// text is "/s/1?a=2". The HMAC-SHA256 result is Base64-encoded and then URL-encoded.
        /// </summary>
        public static string CreateSignature(Uri uri, byte[] key)
        {
            if (uri == null)
                throw new ArgumentNullException("uri", "uri is required");

            if (key == null)
                throw new ArgumentNullException("key", "key is requried");

            int signaturePosition = 0;
            String uncheckedSignature;
            signaturePosition = uri.PathAndQuery.IndexOf("signature", StringComparison.OrdinalIgnoreCase);
            if (signaturePosition < 0)
                uncheckedSignature = uri.PathAndQuery;
            else
                uncheckedSignature = uri.PathAndQuery.Substring(0, signaturePosition);
            
            uncheckedSignature = uncheckedSignature.TrimEnd(new char[] { '?', '&' });
            byte[] uncheckedBuffer = Encoding.UTF8.GetBytes(uncheckedSignature);

            byte[] signature = null;
            using (var hmac = new HMACSHA256(key))
            {
                signature = hmac.ComputeHash(uncheckedBuffer);
            }

            return System.Web.HttpUtility.UrlEncode(Convert.ToBase64String(signature));
        }

        /// <summary>
        /// Rebuilds the signed text from the part before "signature" plus anything after the
        /// signature parameter, hashes it with key and compares the plain Base64 result with
        /// signature. For "/s/1?a=2&amp;signature=x&amp;b=3" the signed text is "/s/1?a=2&amp;b=3".
        /// A URI without "signature" fails at once.
        /// </summary>
        public static bool IsValidSignature(Uri uri, byte[] key, string signature)
        {
            int signaturePosition = uri.PathAndQuery.ToLower(CultureInfo.InvariantCulture).IndexOf("signature", StringComparison.OrdinalIgnoreCase);
            if (signaturePosition < 0)
                return false;
            String uncheckedSignature = uri.PathAndQuery.Substring(0, signaturePosition).TrimEnd(new char[] {'?', '&'} );
            // Parameters after the signature parameter are signed too, so none can be added there.
            Match signatureParameter = Regex.Match(uri.PathAndQuery, "[?&]signature=[^&]*", RegexOptions.IgnoreCase);
            // Only the first [?&]signature= parameter is cut out; if the pattern finds none,
            // nothing is appended.
            if (signatureParameter.Success)
                uncheckedSignature += uri.PathAndQuery.Substring(signatureParameter.Index + signatureParameter.Length);
            byte[] uncheckedBuffer = Encoding.UTF8.GetBytes(uncheckedSignature);

            byte[] compareSignature = null;
            using (var hmac = new HMACSHA256(key))
            {
                compareSignature = hmac.ComputeHash(uncheckedBuffer);
            }

            string CompSigEncoded = Convert.ToBase64String(compareSignature);
            return FixedTimeEquals(signature, CompSigEncoded);
        }

        /// <summary>
        /// Folds the length difference and each character difference into one value, so the loop
        /// always runs over the shorter string, wherever the first mismatch is. For "ab" against
        /// "ac", diff becomes 0 | ('b' ^ 'c') = 1, so the result is false.
        /// </summary>
        private static bool FixedTimeEquals(string a, string b)
        {
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < a.Length && i < b.Length; i++)
                diff |= a[i] ^ b[i];
            return diff == 0;
        }
    }
}
