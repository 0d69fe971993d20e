using System.Runtime.Serialization;

namespace WorkflowAppControlService
{
    /// <summary>
    /// ServerInformation
    /// </summary>
    [DataContract]
    public class NetworkServerInfo
    {
        /// <summary>
        /// Device name
        /// </summary>
        [DataMember]
        public string PCName { get; set; }

        /// <summary>
        /// Connection interval time
        /// </summary>
        [DataMember]
        public int Duration { get; set; }
    }
}
