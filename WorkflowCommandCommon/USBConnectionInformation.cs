/*
 * Holds one USB device's identity for data-contract serialization, each property under a
 * snake_case member name; vendor and product IDs are ints, the rest strings.
 */
using System.Runtime.Serialization;

namespace WorkflowCommand.Common
{
    /// <summary>
    /// A USB device registered with the USB agent.
    /// </summary>
    [DataContract]
    public class USBConnectionInformation
    {
        [DataMember(Name = "id")]
        public string ID { get; set; }

        [DataMember(Name = "vendor_id")]
        public int VendorID { get; set; }

        [DataMember(Name = "product_id")]
        public int ProductID { get; set; }

        [DataMember(Name = "serial_number")]
        public string SerialNumber { get; set; }
    }
}
