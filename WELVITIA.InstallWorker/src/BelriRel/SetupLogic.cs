/*
 * Data contracts for an install manifest, in which each file has a path, a sha256 string and a
 * size, grouped under a version, two hashes and an optional sequence number. Also an exception
 * that carries a numeric result code.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace BelriRel
{
    [DataContract]
    public sealed class FileRecord
    {
        [DataMember(Order = 0)] public string path;
        [DataMember(Order = 1)] public string sha256;
        [DataMember(Order = 2)] public long size;
    }

    [DataContract]
    public sealed class PayloadInfo
    {
        [DataMember(Order = 0)] public string version;
        [DataMember(Order = 1)] public string payloadSha256;
        [DataMember(Order = 2)] public string runtimeSha256;
        [DataMember(Order = 3)] public FileRecord[] files;
        /// <summary>
        /// With EmitDefaultValue false, a releaseSequence of 0 is left out when the contract is
        /// serialized.
        /// </summary>
        [DataMember(Order = 4, EmitDefaultValue = false)] public int releaseSequence;
    }

    public sealed class SetupFailure : Exception
    {
        /// <summary>
        /// WorkerProgram.Main returns this value as the process exit code. Any other exception
        /// gives 1.
        /// </summary>
        public readonly int Code;
        public SetupFailure(int code, string message) : base(message) { Code = code; }
    }
}
