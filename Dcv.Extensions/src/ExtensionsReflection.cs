#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Dcv.Extensions {

  /// <summary>Holder for reflection information generated from extensions.proto</summary>
  public static partial class ExtensionsReflection {
    #region Descriptor
    /// <summary>File descriptor for extensions.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the cached field directly with no lazy building. The static constructor has
      // already filled it before any static member can be touched, so every caller gets the same
      // instance.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned exactly once, inside the static constructor, and never reassigned in the shown
    /// code. Sharing it across threads needs no locking.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The CLR runs this once per application domain, before the first access to Descriptor, and
    /// guards it so concurrent first callers wait rather than race. If anything inside throws, such
    /// as a malformed Base64 string or a descriptor that does not match the type table, the
    /// exception surfaces as a TypeInitializationException. Every later use of this class then
    /// fails with the same error.
    /// </summary>
    static ExtensionsReflection() {
      // The fragments are concatenated in order into one Base64 text before decoding. Reordering,
      // dropping or editing any fragment changes the serialized descriptor bytes, and a malformed
      // result makes FromBase64String throw a FormatException during type initialization.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChBleHRlbnNpb25zLnByb3RvEg5kY3YuZXh0ZW5zaW9ucyLGAQoMU29mdHdh",
            "cmVJbmZvEgwKBG5hbWUYASABKAkSOwoHdmVyc2lvbhgCIAEoCzIqLmRjdi5l",
            "eHRlbnNpb25zLlNvZnR3YXJlSW5mby5WZXJzaW9uTnVtYmVyEgoKAm9zGAMg",
            "ASgJEgwKBGFyY2gYBCABKAkSEAoIaG9zdG5hbWUYBSABKAkaPwoNVmVyc2lv",
            "bk51bWJlchINCgVtYWpvchgBIAEoDRINCgVtaW5vchgCIAEoDRIQCghyZXZp",
            "c2lvbhgDIAEoDSITChFHZXREY3ZJbmZvUmVxdWVzdCIUChJHZXRNYW5pZmVz",
            "dFJlcXVlc3QiWwoaU2V0dXBWaXJ0dWFsQ2hhbm5lbFJlcXVlc3QSHAoUdmly",
            "dHVhbF9jaGFubmVsX25hbWUYASABKAkSHwoXcmVsYXlfY2xpZW50X3Byb2Nl",
            "c3NfaWQYAiABKAMiOgoaQ2xvc2VWaXJ0dWFsQ2hhbm5lbFJlcXVlc3QSHAoU",
            "dmlydHVhbF9jaGFubmVsX25hbWUYASABKAki8wEKEkdldERjdkluZm9SZXNw",
            "b25zZRI8CghkY3Zfcm9sZRgBIAEoDjIqLmRjdi5leHRlbnNpb25zLkdldERj",
            "dkluZm9SZXNwb25zZS5EY3ZSb2xlEhYKDmRjdl9wcm9jZXNzX2lkGAIgASgD",
            "EjEKC3NlcnZlcl9pbmZvGAMgASgLMhwuZGN2LmV4dGVuc2lvbnMuU29mdHdh",
            "cmVJbmZvEjEKC2NsaWVudF9pbmZvGAQgASgLMhwuZGN2LmV4dGVuc2lvbnMu",
            "U29mdHdhcmVJbmZvIiEKB0RjdlJvbGUSCgoGU2VydmVyEAASCgoGQ2xpZW50",
            "EAEiLAoTR2V0TWFuaWZlc3RSZXNwb25zZRIVCg1tYW5pZmVzdF9wYXRoGAEg",
            "ASgJIpQBChtTZXR1cFZpcnR1YWxDaGFubmVsUmVzcG9uc2USHAoUdmlydHVh",
            "bF9jaGFubmVsX25hbWUYASABKAkSEgoKcmVsYXlfcGF0aBgCIAEoCRIfChdy",
            "ZWxheV9zZXJ2ZXJfcHJvY2Vzc19pZBgDIAEoAxIiChp2aXJ0dWFsX2NoYW5u",
            "ZWxfYXV0aF90b2tlbhgEIAEoDCI7ChtDbG9zZVZpcnR1YWxDaGFubmVsUmVz",
            "cG9uc2USHAoUdmlydHVhbF9jaGFubmVsX25hbWUYASABKAkiOAoYVmlydHVh",
            "bENoYW5uZWxSZWFkeUV2ZW50EhwKFHZpcnR1YWxfY2hhbm5lbF9uYW1lGAEg",
            "ASgJIjkKGVZpcnR1YWxDaGFubmVsQ2xvc2VkRXZlbnQSHAoUdmlydHVhbF9j",
            "aGFubmVsX25hbWUYASABKAki2QIKB1JlcXVlc3QSEgoKcmVxdWVzdF9pZBgB",
            "IAEoCRJBChRnZXRfZGN2X2luZm9fcmVxdWVzdBgKIAEoCzIhLmRjdi5leHRl",
            "bnNpb25zLkdldERjdkluZm9SZXF1ZXN0SAASQgoUZ2V0X21hbmlmZXN0X3Jl",
            "cXVlc3QYCyABKAsyIi5kY3YuZXh0ZW5zaW9ucy5HZXRNYW5pZmVzdFJlcXVl",
            "c3RIABJTCh1zZXR1cF92aXJ0dWFsX2NoYW5uZWxfcmVxdWVzdBgUIAEoCzIq",
            "LmRjdi5leHRlbnNpb25zLlNldHVwVmlydHVhbENoYW5uZWxSZXF1ZXN0SAAS",
            "UwodY2xvc2VfdmlydHVhbF9jaGFubmVsX3JlcXVlc3QYFSABKAsyKi5kY3Yu",
            "ZXh0ZW5zaW9ucy5DbG9zZVZpcnR1YWxDaGFubmVsUmVxdWVzdEgAQgkKB3Jl",
            "cXVlc3Qi+AQKCFJlc3BvbnNlEhIKCnJlcXVlc3RfaWQYASABKAkSLwoGc3Rh",
            "dHVzGAIgASgOMh8uZGN2LmV4dGVuc2lvbnMuUmVzcG9uc2UuU3RhdHVzEkMK",
            "FWdldF9kY3ZfaW5mb19yZXNwb25zZRgKIAEoCzIiLmRjdi5leHRlbnNpb25z",
            "LkdldERjdkluZm9SZXNwb25zZUgAEkQKFWdldF9tYW5pZmVzdF9yZXNwb25z",
            "ZRgLIAEoCzIjLmRjdi5leHRlbnNpb25zLkdldE1hbmlmZXN0UmVzcG9uc2VI",
            "ABJVCh5zZXR1cF92aXJ0dWFsX2NoYW5uZWxfcmVzcG9uc2UYFCABKAsyKy5k",
            "Y3YuZXh0ZW5zaW9ucy5TZXR1cFZpcnR1YWxDaGFubmVsUmVzcG9uc2VIABJV",
            "Ch5jbG9zZV92aXJ0dWFsX2NoYW5uZWxfcmVzcG9uc2UYFSABKAsyKy5kY3Yu",
            "ZXh0ZW5zaW9ucy5DbG9zZVZpcnR1YWxDaGFubmVsUmVzcG9uc2VIACLhAQoG",
            "U3RhdHVzEggKBE5PTkUQABILCgdTVUNDRVNTEAESEQoNRVJST1JfR0VORVJJ",
            "QxAKEhcKE0VSUk9SX0FDQ0VTU19ERU5JRUQQCxIZChVFUlJPUl9OT1RfSU1Q",
            "TEVNRU5URUQQDBIbChdFUlJPUl9JTlZBTElEX1BBUkFNRVRFUhANEjcKM0VS",
            "Uk9SX0lOVkFMSURfVklSVFVBTF9DSEFOTkVMX05BTUVTUEFDRV9JTl9NQU5J",
            "RkVTVBAOEiMKH0VSUk9SX1RPT19NQU5ZX1ZJUlRVQUxfQ0hBTk5FTFMQD0IK",
            "CghyZXNwb25zZSK0AQoFRXZlbnQSTwobdmlydHVhbF9jaGFubmVsX3JlYWR5",
            "X2V2ZW50GAogASgLMiguZGN2LmV4dGVuc2lvbnMuVmlydHVhbENoYW5uZWxS",
            "ZWFkeUV2ZW50SAASUQocdmlydHVhbF9jaGFubmVsX2Nsb3NlZF9ldmVudBgU",
            "IAEoCzIpLmRjdi5leHRlbnNpb25zLlZpcnR1YWxDaGFubmVsQ2xvc2VkRXZl",
            "bnRIAEIHCgVldmVudCJFChBFeHRlbnNpb25NZXNzYWdlEioKB3JlcXVlc3QY",
            "ASABKAsyFy5kY3YuZXh0ZW5zaW9ucy5SZXF1ZXN0SABCBQoDbXNnImkKCkRj",
            "dk1lc3NhZ2USLAoIcmVzcG9uc2UYAiABKAsyGC5kY3YuZXh0ZW5zaW9ucy5S",
            "ZXNwb25zZUgAEiYKBWV2ZW50GAMgASgLMhUuZGN2LmV4dGVuc2lvbnMuRXZl",
            "bnRIAEIFCgNtc2diBnByb3RvMw=="));
      // The empty array means this file imports no other descriptors. The GeneratedClrTypeInfo
      // table is matched to the messages in the decoded descriptor by position, so its entry order
      // must stay in step with the message order in the bytes. Within each entry, the property
      // names follow the message's field order. Each entry supplies the CLR type, its parser,
      // property names, oneof names, enum types, extensions and nested types. For example, Request
      // lists "RequestId" plus four request properties under the single oneof "Request". Response
      // adds the nested Status enum and the oneof "Response". SoftwareInfo carries its nested
      // VersionNumber entry with "Major", "Minor" and "Revision". GetDcvInfoRequest and
      // GetManifestRequest pass null for properties because they declare none. ExtensionMessage
      // and DcvMessage both name their oneof "Msg", with one and two members respectively.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Dcv.Extensions.SoftwareInfo), global::Dcv.Extensions.SoftwareInfo.Parser, new[]{ "Name", "Version", "Os", "Arch", "Hostname" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::Dcv.Extensions.SoftwareInfo.Types.VersionNumber), global::Dcv.Extensions.SoftwareInfo.Types.VersionNumber.Parser, new[]{ "Major", "Minor", "Revision" }, null, null, null, null)}),
            new pbr::GeneratedClrTypeInfo(typeof(global::Dcv.Extensions.GetDcvInfoRequest), global::Dcv.Extensions.GetDcvInfoRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Dcv.Extensions.GetManifestRequest), global::Dcv.Extensions.GetManifestRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Dcv.Extensions.SetupVirtualChannelRequest), global::Dcv.Extensions.SetupVirtualChannelRequest.Parser, new[]{ "VirtualChannelName", "RelayClientProcessId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Dcv.Extensions.CloseVirtualChannelRequest), global::Dcv.Extensions.CloseVirtualChannelRequest.Parser, new[]{ "VirtualChannelName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Dcv.Extensions.GetDcvInfoResponse), global::Dcv.Extensions.GetDcvInfoResponse.Parser, new[]{ "DcvRole", "DcvProcessId", "ServerInfo", "ClientInfo" }, null, new[]{ typeof(global::Dcv.Extensions.GetDcvInfoResponse.Types.DcvRole) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Dcv.Extensions.GetManifestResponse), global::Dcv.Extensions.GetManifestResponse.Parser, new[]{ "ManifestPath" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Dcv.Extensions.SetupVirtualChannelResponse), global::Dcv.Extensions.SetupVirtualChannelResponse.Parser, new[]{ "VirtualChannelName", "RelayPath", "RelayServerProcessId", "VirtualChannelAuthToken" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Dcv.Extensions.CloseVirtualChannelResponse), global::Dcv.Extensions.CloseVirtualChannelResponse.Parser, new[]{ "VirtualChannelName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Dcv.Extensions.VirtualChannelReadyEvent), global::Dcv.Extensions.VirtualChannelReadyEvent.Parser, new[]{ "VirtualChannelName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Dcv.Extensions.VirtualChannelClosedEvent), global::Dcv.Extensions.VirtualChannelClosedEvent.Parser, new[]{ "VirtualChannelName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Dcv.Extensions.Request), global::Dcv.Extensions.Request.Parser, new[]{ "RequestId", "GetDcvInfoRequest", "GetManifestRequest", "SetupVirtualChannelRequest", "CloseVirtualChannelRequest" }, new[]{ "Request" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Dcv.Extensions.Response), global::Dcv.Extensions.Response.Parser, new[]{ "RequestId", "Status", "GetDcvInfoResponse", "GetManifestResponse", "SetupVirtualChannelResponse", "CloseVirtualChannelResponse" }, new[]{ "Response" }, new[]{ typeof(global::Dcv.Extensions.Response.Types.Status) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Dcv.Extensions.Event), global::Dcv.Extensions.Event.Parser, new[]{ "VirtualChannelReadyEvent", "VirtualChannelClosedEvent" }, new[]{ "Event" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Dcv.Extensions.ExtensionMessage), global::Dcv.Extensions.ExtensionMessage.Parser, new[]{ "Request" }, new[]{ "Msg" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Dcv.Extensions.DcvMessage), global::Dcv.Extensions.DcvMessage.Parser, new[]{ "Response", "Event" }, new[]{ "Msg" }, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
