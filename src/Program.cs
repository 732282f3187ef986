/*
 * Serves a browser extension over standard input and output as a native messaging host, returning
 * a salted SHA-256 hash of the Windows machine GUID. Main first checks the caller origin in the
 * first argument, then loops: it reads a 4-byte little-endian length, reads that many bytes of
 * JSON, deserializes a HostRequest and answers with a HostResponse written in the same framed
 * form. Each request is answered with either a success carrying a 64-character hex hash, or a
 * failure carrying a code and a user-facing message. The session ends with exit code 0 when the
 * input closes or a write fails. Fatal conditions return 2, 3 or 4.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Pelbelio.DeviceAccessNativeHost
{
    internal static class Program
    {
        /// <summary>
        /// Compared ordinally against only the first command-line argument. Any other value is
        /// answered with one failure and exit code 2 before any input is read.
        /// </summary>
        private const string AllowedOrigin = "chrome-extension://EXTENSION_ID_PLACEHOLDER/";
        private const string ExpectedAction = "get-device-identity";
        private const string MachineGuidSubKey = @"SOFTWARE\Microsoft\Cryptography";
        private const string MachineGuidValueName = "MachineGuid";
        /// <summary>
        /// Prepended to the GUID before hashing, so the resulting identifier differs from a plain
        /// SHA-256 of the GUID.
        /// </summary>
        private const string ProductNamespace = "cn.pelbelio.device-access:v1";
        /// <summary>
        /// Sent in every response, successful or not, so the caller can tell which derivation
        /// produced machineHash.
        /// </summary>
        internal const string DeviceIdVersion = "windows-machine-guid-sha256-v1";
        /// <summary>
        /// This 64 KiB cap applies both to incoming request lengths and to serialized outgoing
        /// responses.
        /// </summary>
        private const int MaximumMessageBytes = 64 * 1024;

        private static int Main(string[] args)
        {
            Stream input = null;
            Stream output = null;

            try
            {
                input = Console.OpenStandardInput();
                output = Console.OpenStandardOutput();

                if (args == null || args.Length < 1 || !string.Equals(args[0], AllowedOrigin, StringComparison.Ordinal))
                {
                    TryWriteResponse(
                        output,
                        HostResponse.Failure(
                            "ORIGIN_NOT_ALLOWED",
                            "当前调用来源未获云雀设备识别服务授权。"));
                    return 2;
                }

                // One process handles any number of requests in one session. A bad request or an
                // unreadable GUID is answered and the loop continues.
                while (true)
                {
                    int payloadLength;
                    if (!TryReadMessageLength(input, out payloadLength))
                    {
                        return 0;
                    }

                    // The prefix is read as a signed int, so bytes 00 00 00 80 give int.MinValue
                    // and are rejected here. Bytes 00 00 01 00 give 65536, exactly the cap, and
                    // are accepted. A rejected length ends the process with code 3, because the
                    // stream can no longer be framed.
                    if (payloadLength <= 0 || payloadLength > MaximumMessageBytes)
                    {
                        TryWriteResponse(
                            output,
                            HostResponse.Failure("INVALID_REQUEST", "设备识别请求格式不正确，请重新打开云雀后再试。"));
                        return 3;
                    }

                    byte[] payload = ReadExactly(input, payloadLength);
                    // A null result means the input ended partway through a message, which is
                    // treated as a normal shutdown.
                    if (payload == null)
                    {
                        return 0;
                    }

                    HostRequest request = TryDeserializeRequest(payload);
                    Array.Clear(payload, 0, payload.Length);

                    // This covers unparsable JSON, a missing action and any action other than
                    // ExpectedAction. All of them get the same failure reply.
                    if (request == null || !string.Equals(request.Action, ExpectedAction, StringComparison.Ordinal))
                    {
                        if (!TryWriteResponse(
                            output,
                            HostResponse.Failure("INVALID_REQUEST", "设备识别请求格式不正确，请重新打开云雀后再试。")))
                        {
                            return 0;
                        }
                        continue;
                    }

                    string machineHash;
                    if (!TryCreateDeviceHash(out machineHash))
                    {
                        if (!TryWriteResponse(
                            output,
                            HostResponse.Failure(
                                "DEVICE_ID_UNAVAILABLE",
                                "无法读取本机设备标识。请重新启动云雀并重试；如仍失败，请联系云雀客服修复。")))
                        {
                            return 0;
                        }
                        continue;
                    }

                    // Breaking here falls through to return 0, the same result as a closed input.
                    if (!TryWriteResponse(output, HostResponse.Success(machineHash)))
                    {
                        break;
                    }
                }

                return 0;
            }
            catch (IOException)
            {
                return 0;
            }
            catch (ObjectDisposedException)
            {
                return 0;
            }
            catch
            {
                if (output != null)
                {
                    TryWriteResponse(
                        output,
                        HostResponse.Failure(
                            "DEVICE_ID_UNAVAILABLE",
                            "无法读取本机设备标识。请重新启动云雀并重试；如仍失败，请联系云雀客服修复。"));
                }

                return 4;
            }
        }

        /// <summary>
        /// Returns false when the input ends before the first byte or partway through the prefix.
        /// Main treats both cases as end of session. The four bytes are combined little-endian: 10
        /// 00 00 00 gives 16.
        /// </summary>
        private static bool TryReadMessageLength(Stream input, out int messageLength)
        {
            messageLength = 0;
            byte[] prefix = new byte[4];
            int first = input.ReadByte();
            if (first < 0)
            {
                return false;
            }

            prefix[0] = (byte)first;
            for (int index = 1; index < prefix.Length; index++)
            {
                int value = input.ReadByte();
                if (value < 0)
                {
                    return false;
                }
                prefix[index] = (byte)value;
            }

            messageLength =
                prefix[0] |
                (prefix[1] << 8) |
                (prefix[2] << 16) |
                (prefix[3] << 24);
            return true;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than requested, so reading repeats until length bytes
        /// have arrived. If the stream ends first, the partial buffer is zeroed and null is
        /// returned.
        /// </summary>
        private static byte[] ReadExactly(Stream input, int length)
        {
            byte[] buffer = new byte[length];
            int offset = 0;

            while (offset < length)
            {
                int read = input.Read(buffer, offset, length - offset);
                if (read <= 0)
                {
                    Array.Clear(buffer, 0, buffer.Length);
                    return null;
                }
                offset += read;
            }

            return buffer;
        }

        /// <summary>
        /// Any deserialization exception, or an object that is not a HostRequest, yields null
        /// instead of throwing.
        /// </summary>
        private static HostRequest TryDeserializeRequest(byte[] payload)
        {
            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(HostRequest));
                using (MemoryStream memory = new MemoryStream(payload, false))
                {
                    return serializer.ReadObject(memory) as HostRequest;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true only with a 64-character lowercase hex string. Any missing key, bad value
        /// or exception gives false and a null hash.
        /// </summary>
        private static bool TryCreateDeviceHash(out string machineHash)
        {
            machineHash = null;
            string rawGuid = null;

            try
            {
                // The 64-bit registry view is opened explicitly so a 32-bit build reads the same
                // Cryptography key that a 64-bit process would.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine,
                    RegistryView.Registry64))
                using (RegistryKey cryptographyKey = baseKey.OpenSubKey(MachineGuidSubKey, false))
                {
                    if (cryptographyKey == null)
                    {
                        return false;
                    }

                    rawGuid = cryptographyKey.GetValue(
                        MachineGuidValueName,
                        null,
                        RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                }

                Guid parsedGuid;
                // A value that is absent, not a string (the as cast gives null), blank or not
                // parseable as a GUID is rejected. Surrounding whitespace is trimmed before
                // parsing.
                if (string.IsNullOrWhiteSpace(rawGuid) ||
                    !Guid.TryParse(rawGuid.Trim(), out parsedGuid))
                {
                    return false;
                }

                // Normalizing to lowercase hyphenated form means inputs such as a braced or
                // uppercase GUID hash to the same result.
                string canonicalGuid = parsedGuid.ToString("D").ToLowerInvariant();
                // The NUL byte separates the namespace from the GUID in the hashed input.
                byte[] material = Encoding.UTF8.GetBytes(ProductNamespace + "\0" + canonicalGuid);
                try
                {
                    using (SHA256 sha256 = SHA256.Create())
                    {
                        byte[] digest = sha256.ComputeHash(material);
                        try
                        {
                            StringBuilder builder = new StringBuilder(digest.Length * 2);
                            for (int index = 0; index < digest.Length; index++)
                            {
                                // Each byte becomes two lowercase hex digits, with leading zero
                                // padding, so 0x0A becomes 0a. The 32 digest bytes give 64
                                // characters.
                                builder.Append(digest[index].ToString("x2"));
                            }
                            machineHash = builder.ToString();
                        }
                        finally
                        {
                            Array.Clear(digest, 0, digest.Length);
                        }
                    }
                }
                finally
                {
                    Array.Clear(material, 0, material.Length);
                }

                return machineHash != null && machineHash.Length == 64;
            }
            catch
            {
                machineHash = null;
                return false;
            }
            finally
            {
                rawGuid = null;
            }
        }

        /// <summary>
        /// Returns false when the serialized response is empty or over the cap, or when the output
        /// stream is closed or broken. Other exceptions propagate to the caller.
        /// </summary>
        private static bool TryWriteResponse(Stream output, HostResponse response)
        {
            try
            {
                byte[] payload;
                DataContractJsonSerializer serializer =
                    new DataContractJsonSerializer(typeof(HostResponse));
                using (MemoryStream memory = new MemoryStream())
                {
                    serializer.WriteObject(memory, response);
                    payload = memory.ToArray();
                }

                if (payload.Length <= 0 || payload.Length > MaximumMessageBytes)
                {
                    return false;
                }

                byte[] prefix = new byte[4];
                // The length is written little-endian, mirroring TryReadMessageLength. For
                // example, 300 bytes become 2C 01 00 00.
                prefix[0] = unchecked((byte)(payload.Length & 0xff));
                prefix[1] = unchecked((byte)((payload.Length >> 8) & 0xff));
                prefix[2] = unchecked((byte)((payload.Length >> 16) & 0xff));
                prefix[3] = unchecked((byte)((payload.Length >> 24) & 0xff));

                output.Write(prefix, 0, prefix.Length);
                output.Write(payload, 0, payload.Length);
                // Flushing after each message lets the reader receive the complete frame without
                // waiting for more output.
                output.Flush();
                Array.Clear(payload, 0, payload.Length);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Only the action field of the incoming JSON is mapped.
    /// </summary>
    [DataContract]
    internal sealed class HostRequest
    {
        [DataMember(Name = "action", EmitDefaultValue = false)]
        public string Action { get; set; }
    }

    /// <summary>
    /// On failure, MachineHash is null and EmitDefaultValue is false, so machineHash is left out of
    /// the JSON. On success, the error field is left out the same way. success and deviceIdVersion
    /// are always written.
    /// </summary>
    [DataContract]
    internal sealed class HostResponse
    {
        [DataMember(Name = "success")]
        public bool IsSuccess { get; set; }

        [DataMember(Name = "machineHash", EmitDefaultValue = false)]
        public string MachineHash { get; set; }

        [DataMember(Name = "deviceIdVersion")]
        public string DeviceIdVersion { get; set; }

        [DataMember(Name = "error", EmitDefaultValue = false)]
        public HostError Error { get; set; }

        /// <summary>
        /// Pairs the hash with the current DeviceIdVersion and leaves Error unset.
        /// </summary>
        public static HostResponse Success(string machineHash)
        {
            return new HostResponse
            {
                IsSuccess = true,
                MachineHash = machineHash,
                DeviceIdVersion = Program.DeviceIdVersion
            };
        }

        /// <summary>
        /// Builds a failure that still carries DeviceIdVersion, with the code and message wrapped
        /// in a HostError.
        /// </summary>
        public static HostResponse Failure(string code, string message)
        {
            return new HostResponse
            {
                IsSuccess = false,
                DeviceIdVersion = Program.DeviceIdVersion,
                Error = new HostError
                {
                    Code = code,
                    Message = message
                }
            };
        }
    }

    /// <summary>
    /// Both members are always serialized, even when null.
    /// </summary>
    [DataContract]
    internal sealed class HostError
    {
        [DataMember(Name = "code")]
        public string Code { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }
    }
}
