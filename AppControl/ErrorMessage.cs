using System.Runtime.Serialization;

namespace AppControl
{
    /// <summary>
    /// Content of a reply whose status is not Success.
    /// </summary>
    [DataContract]
    public class ErrorMessage
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }
    }
}
