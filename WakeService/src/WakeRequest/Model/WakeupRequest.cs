/*
 * Body of a wake request carrying an optional message. A null message is left out of the
 * serialized form, while the default constructor starts from an empty string.
 */
using System.Runtime.Serialization;

namespace WakeService.WakeRequest.Model
{
    [DataContract(Name="WakeRequest", Namespace="")]
    public class WakeupRequest
    {

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string WakeMessage { get; set; }

        public WakeupRequest()
        {
            WakeMessage = "";
        }

        public WakeupRequest(string message)
        {
            WakeMessage = message;
        }
    }
}
