/*
 * Pairs an API key id with its secret key. Equality and hashing use only ApiKeyId, so credentials
 * with the same id but different secrets count as equal, and ApiKeyId must be non-null before
 * hashing or comparing.
 */
namespace WakeService.Register.Model
{
    using System;

    public class RegistrationCredential : IEquatable<RegistrationCredential>
    {
        public string ApiKeyId { get; set; }
        public string SecretKey { get; set; }

        public override int GetHashCode()
        {
            return ApiKeyId.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return base.Equals(obj);
            }

            RegistrationCredential c = obj as RegistrationCredential;
            if (c == null)
            {
                return false;
            }

            return Equals(c);
        }

        public bool Equals(RegistrationCredential other)
        {
            if (other == null)
            {
                return false;
            }
            return ApiKeyId.Equals(other.ApiKeyId);
        }
    }
}
