/*
 * Enumerates four protocol kinds: USB, node name, IP address and DNS.
 */
using AppControl.Interface;
using WorkflowAppControlService.Mac.Plist;
using System.Net;

namespace WorkflowAppControlService.Mac.Notification
{
	public enum Protocol
	{
		USB,
		NodeName,
		IPAddress,
		DNS
	};
}
