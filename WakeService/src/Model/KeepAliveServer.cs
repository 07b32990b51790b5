/*
 * Describes a keep-alive server instance by address, subnet, reported load, last update time and a
 * shutdown flag. IsActive recomputes liveness on every read from the configured load timeout.
 * Equality and hashing rest only on InstanceId, so two records of the same instance with different
 * loads compare equal, and InstanceId must be non-null before an instance is hashed or compared.
 */
namespace WakeService.Model
{
    using System;
    using System.Configuration;
    using WakeService.Common;

    public class KeepAliveServer : IEquatable<KeepAliveServer>
    {
        public string IpAddress { get; set; }

        public string SubnetId { get; set; }

        public double Load { get; set; }

        public string InstanceId { get; set; }

        public DateTime LastUpdate { get; set; }

        public bool ShuttingDown { get; set; }

        public bool IsActive
        {
            get
            {
                int lt;
                // TryParse leaves lt at 0 when the setting is missing or non-numeric, and the next
                // line treats that the same as an explicit zero.
                int.TryParse(ConfigurationManager.AppSettings[Constants.Configuration.LOAD_TIMEOUT], out lt);
                lt = lt == 0 ? Constants.Configuration.LOAD_TIMEOUT_DEFAULT : lt;
                // True only if the last update falls inside the window: with a 30-second timeout,
                // a LastUpdate 20 s ago gives true and one 40 s ago gives false.
                return LastUpdate > DateTime.UtcNow.AddSeconds(-lt);
            }
        }

        public string WakeRequestUrl
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes a new instance of the KeepAliveServer class.
        /// </summary>
        public KeepAliveServer()
        {

        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="copy">The given instance to create a copy of.</param>
        public KeepAliveServer(KeepAliveServer copy)
        {
            // ShuttingDown is not copied, so the copy keeps its default of false.
            this.IpAddress = copy.IpAddress;
            this.LastUpdate = copy.LastUpdate;
            this.Load = copy.Load;
            this.WakeRequestUrl = copy.WakeRequestUrl;
            this.InstanceId = copy.InstanceId;
            this.SubnetId = copy.SubnetId;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return base.Equals(obj);
            }

            KeepAliveServer c = obj as KeepAliveServer;
            if (c == null)
            {
                return false;
            }

            return Equals(c);
        }

        public override int GetHashCode()
        {
            return InstanceId.ToString().GetHashCode();
        }

        public bool Equals(KeepAliveServer other)
        {
            if (other == null)
            {
                return false;
            }
            return InstanceId.Equals(other.InstanceId);
        }
    }
}
