/*
 * Builds a virtual-channel setup request, a matching response and a channel-ready event. Each one
 * is serialized with ToByteArray, parsed back with its type's Parser, and printed. The response
 * takes its RequestId from the parsed request, so the printed pair always matches. The channel
 * name flows from the command line through all three messages.
 */
using System;
using Dcv.Extensions;
using Google.Protobuf;

namespace DcvExtensions.Example
{
    /// <summary>
    /// Asks for a virtual channel as an extension does, and reads the answer and an event as they
    /// come back from the server, all in protobuf wire format.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // The first argument names the channel; for example "mychan" gives a relay path of
            // /tmp/mychan, and with no arguments the name is "xray".
            string channel = args.Length > 0 ? args[0] : "xray";
            var request = new ExtensionMessage
            {
                Request = new Request
                {
                    RequestId = "1",
                    SetupVirtualChannelRequest = new SetupVirtualChannelRequest { VirtualChannelName = channel, RelayClientProcessId = 1234 }
                }
            };
            byte[] requestBytes = request.ToByteArray();
            var readRequest = ExtensionMessage.Parser.ParseFrom(requestBytes);
            Console.WriteLine("request, {0} bytes: {1}", requestBytes.Length, readRequest);

            var response = new DcvMessage
            {
                Response = new Response
                {
                    RequestId = readRequest.Request.RequestId,
                    Status = Response.Types.Status.Success,
                    SetupVirtualChannelResponse = new SetupVirtualChannelResponse { VirtualChannelName = channel, RelayPath = "/tmp/" + channel }
                }
            };
            // Only the parsed copy is printed, so the output shows what survived the trip through
            // the wire format.
            var readResponse = DcvMessage.Parser.ParseFrom(response.ToByteArray());
            Console.WriteLine("response {0}: {1}", readResponse.Response.Status, readResponse.Response.SetupVirtualChannelResponse);

            var readyEvent = new DcvMessage { Event = new Event { VirtualChannelReadyEvent = new VirtualChannelReadyEvent { VirtualChannelName = channel } } };
            var readEvent = DcvMessage.Parser.ParseFrom(readyEvent.ToByteArray());
            Console.WriteLine("event {0}: {1}", readEvent.Event.EventCase, readEvent.Event.VirtualChannelReadyEvent.VirtualChannelName);
            // Prints the descriptor's file name and how many top-level message types that file
            // declares.
            Console.WriteLine("{0} declares {1} messages", ExtensionsReflection.Descriptor.Name, ExtensionsReflection.Descriptor.MessageTypes.Count);
        }
    }
}
