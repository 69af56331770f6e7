/*
 * Tests the generated protobuf classes by serializing messages with ToByteArray and parsing them
 * back, checking that oneof cases, nested enums and values survive. The second test checks the
 * file descriptor: how many top-level message types it declares, and that nested types and enums
 * map to the generated CLR types. It also checks that a parser found by name yields the right
 * concrete type.
 */
using Dcv.Extensions;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using Xunit;

namespace Tests
{
    public class DcvExtensionsTests
    {
        [Fact]
        public void MessagesRoundTripThroughTheWireFormat()
        {
            var request = new ExtensionMessage
            {
                Request = new Request
                {
                    RequestId = "7",
                    SetupVirtualChannelRequest = new SetupVirtualChannelRequest { VirtualChannelName = "xray", RelayClientProcessId = 42 }
                }
            };
            // The parsed message reports Request as its oneof case, with
            // SetupVirtualChannelRequest as the case inside that.
            var readRequest = ExtensionMessage.Parser.ParseFrom(request.ToByteArray());
            Assert.Equal(ExtensionMessage.MsgOneofCase.Request, readRequest.MsgCase);
            Assert.Equal(Request.RequestOneofCase.SetupVirtualChannelRequest, readRequest.Request.RequestCase);
            Assert.Equal("xray", readRequest.Request.SetupVirtualChannelRequest.VirtualChannelName);
            Assert.Equal(42, readRequest.Request.SetupVirtualChannelRequest.RelayClientProcessId);

            var response = new DcvMessage
            {
                Response = new Response
                {
                    Status = Response.Types.Status.ErrorTooManyVirtualChannels,
                    GetDcvInfoResponse = new GetDcvInfoResponse
                    {
                        DcvRole = GetDcvInfoResponse.Types.DcvRole.Client,
                        ServerInfo = new SoftwareInfo { Version = new SoftwareInfo.Types.VersionNumber { Major = 2 } }
                    }
                }
            };
            var readResponse = DcvMessage.Parser.ParseFrom(response.ToByteArray());
            // Generated messages compare by value, so the parsed copy equals the original field
            // for field.
            Assert.Equal(response, readResponse);
            Assert.Equal(Response.Types.Status.ErrorTooManyVirtualChannels, readResponse.Response.Status);
            Assert.Equal(GetDcvInfoResponse.Types.DcvRole.Client, readResponse.Response.GetDcvInfoResponse.DcvRole);
            // Major is unsigned, hence 2u.
            Assert.Equal(2u, readResponse.Response.GetDcvInfoResponse.ServerInfo.Version.Major);

            // Setting another member of a oneof clears the one before.
            var dcvEvent = new DcvMessage { Response = new Response() };
            dcvEvent.Event = new Event { VirtualChannelClosedEvent = new VirtualChannelClosedEvent { VirtualChannelName = "xray" } };
            // Assigning Event replaced the Response, so only the Event is written and the parsed
            // message has no Response.
            var readEvent = DcvMessage.Parser.ParseFrom(dcvEvent.ToByteArray());
            Assert.Equal(DcvMessage.MsgOneofCase.Event, readEvent.MsgCase);
            Assert.Null(readEvent.Response);
            Assert.Equal(Event.EventOneofCase.VirtualChannelClosedEvent, readEvent.Event.EventCase);
        }

        [Fact]
        public void DescriptorBindsEachMessageToItsClassAndParser()
        {
            var file = ExtensionsReflection.Descriptor;
            MessageDescriptor Message(string name) => file.FindTypeByName<MessageDescriptor>(name);
            // MessageTypes counts top-level messages only; nested ones such as VersionNumber are
            // reached through NestedTypes.
            Assert.Equal(16, file.MessageTypes.Count);
            Assert.Equal(typeof(SoftwareInfo.Types.VersionNumber), Message("SoftwareInfo").NestedTypes[0].ClrType);
            Assert.Equal(typeof(Response.Types.Status), Message("Response").EnumTypes[0].ClrType);
            Assert.Equal(typeof(GetDcvInfoResponse.Types.DcvRole), Message("GetDcvInfoResponse").EnumTypes[0].ClrType);

            var bytes = new DcvMessage { Event = new Event { VirtualChannelReadyEvent = new VirtualChannelReadyEvent { VirtualChannelName = "xray" } } }.ToByteArray();
            // The parser found through the descriptor returns an IMessage; IsType checks that it
            // is a DcvMessage and casts it.
            var parsed = Message("DcvMessage").Parser.ParseFrom(bytes);
            Assert.Equal("xray", Assert.IsType<DcvMessage>(parsed).Event.VirtualChannelReadyEvent.VirtualChannelName);
            // The generated class's descriptor belongs to the very same file descriptor instance.
            Assert.Same(file, DcvMessage.Descriptor.File);
        }
    }
}
