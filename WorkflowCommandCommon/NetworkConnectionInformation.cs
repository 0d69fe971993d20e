using System.Runtime.Serialization;

namespace WorkflowCommand.Common
{
    /// <summary>
    /// A network device registered with the workflow agent.
    /// </summary>
    [DataContract]
    public class NetworkConnectionInformation
    {
        [DataMember(Name = "id")]
        public string ID { get; set; }

        [DataMember(Name = "ip_address")]
        public string IPAddress { get; set; }

        [DataMember(Name = "display_pc_name")]
        public string DisplayPCName { get; set; }
    }
}
