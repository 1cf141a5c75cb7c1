/*
 * Builds the protobuf file descriptor for the NewRRS proto file once, in a static constructor,
 * from serialized descriptor bytes embedded as Base64 text. The runtime runs that constructor
 * before the Descriptor getter is first used, so callers get the built descriptor. The descriptor
 * also registers the Box message type, its parser and four property names, which lets the protobuf
 * reflection APIs reach Box.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using sc = global::System.Collections;
using scg = global::System.Collections.Generic;
namespace NewRRS {

  /// <summary>Holder for reflection information generated from protos/NewRRS.proto</summary>
  public static partial class NewRRSReflection {
    #region Descriptor
    /// <summary>File descriptor for protos/NewRRS.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // The static constructor has already assigned this field by the time the getter runs.
      get { return descriptor; }
    }
    private static pbr::FileDescriptor descriptor;

    static NewRRSReflection() {
      // The Base64 pieces are joined and decoded into the serialized descriptor bytes used below.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChNwcm90b3MvTmV3UlJTLnByb3RvEgZOZXdSUlMijQMKA0JveBIvCgpwYXJh",
            "bWV0ZXJzGAEgAygLMhsuTmV3UlJTLkJveC5QYXJhbWV0ZXJzRW50cnkSIwoE",
            "ZGF0YRgCIAMoCzIVLk5ld1JSUy5Cb3guRGF0YUVudHJ5EiUKBWNvZGVzGAMg",
            "AygLMhYuTmV3UlJTLkJveC5Db2Rlc0VudHJ5EkAKE2Z1bmN0aW9uX3BhcmFt",
            "ZXRlcnMYBCADKAsyIy5OZXdSUlMuQm94LkZ1bmN0aW9uUGFyYW1ldGVyc0Vu",
            "dHJ5GjEKD1BhcmFtZXRlcnNFbnRyeRILCgNrZXkYASABKAkSDQoFdmFsdWUY",
            "AiABKAk6AjgBGisKCURhdGFFbnRyeRILCgNrZXkYASABKAkSDQoFdmFsdWUY",
            "AiABKAw6AjgBGiwKCkNvZGVzRW50cnkSCwoDa2V5GAEgASgJEg0KBXZhbHVl",
            "GAIgASgJOgI4ARo5ChdGdW5jdGlvblBhcmFtZXRlcnNFbnRyeRILCgNrZXkY",
            "ASABKAkSDQoFdmFsdWUYAiABKAk6AjgBQgmqAgZOZXdSUlNiBnByb3RvMw=="));
      // No dependency descriptors are passed. Box's four property names are matched to its fields
      // by position, with null entries for its nested types.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::NewRRS.Box), global::NewRRS.Box.Parser, new[]{ "Parameters", "Data", "Codes", "FunctionParameters" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { null, null, null, null})
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
