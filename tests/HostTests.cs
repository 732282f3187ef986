/*
 * Runs the built native host as a child process under Mono, feeds it length-prefixed JSON
 * requests, and checks its framed replies and exit code. Each test builds frames with Frame,
 * passes them to RunHost with an origin and an optional machine GUID, and inspects the replies
 * through ErrorCode. RunHost gives each run a fresh temporary registry folder, so the GUID the
 * host sees depends only on that run's argument.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Pelbelio.DeviceAccessNativeHost.Tests;

public class HostTests
{
    private const string AllowedOrigin = "chrome-extension://EXTENSION_ID_PLACEHOLDER/";
    private const string CheckGuid = "3F2504E0-4F89-11D3-9A0C-0305E82C3301";
    /// <summary>
    /// Expected machineHash for CheckGuid; the first test asserts this value verbatim on every
    /// reply.
    /// </summary>
    private const string CheckHash = "b3b3ccb53a0f27c8482ce04f0a4548aeacf905a5be9eede30df849a310c76022";
    private static readonly byte[] IdentityRequest = Frame("{\"action\":\"get-device-identity\"}");

    [Fact]
    public void AllowedOriginGetsTheHashForEachRequestThenExitsZero()
    {
        var (replies, exitCode) = RunHost(AllowedOrigin, CheckGuid, IdentityRequest, IdentityRequest);

        Assert.Equal(2, replies.Count);
        foreach (JsonElement reply in replies)
        {
            Assert.True(reply.GetProperty("success").GetBoolean());
            Assert.Equal(CheckHash, reply.GetProperty("machineHash").GetString());
        }
        Assert.Equal(0, exitCode);
    }

    [Fact]
    public void OtherOriginIsRefusedWithExitTwo()
    {
        var (replies, exitCode) = RunHost("chrome-extension://other/", CheckGuid, IdentityRequest);

        Assert.Equal(new[] { "ORIGIN_NOT_ALLOWED" }, replies.Select(ErrorCode));
        Assert.Equal(2, exitCode);
    }

    [Fact]
    public void MalformedBodiesAreAnsweredAndZeroLengthEndsWithExitThree()
    {
        var (replies, exitCode) = RunHost(
            AllowedOrigin,
            CheckGuid,
            Frame("not json"),
            Frame("{\"action\":\"something-else\"}"),
            IdentityRequest,
            new byte[4],
            IdentityRequest);

        // The fourth frame, new byte[4], has a length prefix of zero. It draws the last
        // INVALID_REQUEST and ends the host, so the final IdentityRequest is never answered and
        // only four replies arrive.
        Assert.Equal(new[] { "INVALID_REQUEST", "INVALID_REQUEST", null, "INVALID_REQUEST" }, replies.Select(ErrorCode));
        Assert.Equal(CheckHash, replies[2].GetProperty("machineHash").GetString());
        Assert.Equal(3, exitCode);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("not-a-guid")]
    public void MissingOrInvalidMachineGuidIsUnavailableAndTheHostGoesOn(string? machineGuid)
    {
        var (replies, exitCode) = RunHost(AllowedOrigin, machineGuid, IdentityRequest, IdentityRequest);

        Assert.Equal(new[] { "DEVICE_ID_UNAVAILABLE", "DEVICE_ID_UNAVAILABLE" }, replies.Select(ErrorCode));
        Assert.Equal(0, exitCode);
    }

    private static string? ErrorCode(JsonElement reply)
    {
        // Returns null for a reply without an error object, which marks the successful identity
        // reply within the expected code sequences.
        return reply.TryGetProperty("error", out JsonElement error) ? error.GetProperty("code").GetString() : null;
    }

    private static byte[] Frame(string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        // The prefix is the body length as four bytes in BitConverter's machine byte order; "not
        // json" yields a prefix encoding 8, followed by its 8 bytes.
        return BitConverter.GetBytes(body.Length).Concat(body).ToArray();
    }

    // Plays Chrome's part: starts the host under Mono with its own registry folder, sends the frames,
    // closes standard input and reads every framed reply and the exit code.
    private static (List<JsonElement> Replies, int ExitCode) RunHost(string origin, string? machineGuid, params byte[][] requests)
    {
        string registry = Directory.CreateTempSubdirectory("device-access-registry").FullName;
        try
        {
            // With a null GUID no key folder is written, so the host finds no MachineGuid value at
            // all.
            if (machineGuid != null)
            {
                string key = Directory.CreateDirectory(Path.Combine(registry, "LocalMachine", "software", "microsoft", "cryptography")).FullName;
                File.WriteAllText(
                    Path.Combine(key, "values.xml"),
                    $"<values><value name=\"MachineGuid\" type=\"string\">{machineGuid}</value></values>");
            }

            var start = new ProcessStartInfo("mono")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DeviceAccessNativeHost.exe"));
            start.ArgumentList.Add(origin);
            start.Environment["MONO_REGISTRY_PATH"] = registry;

            using Process host = Process.Start(start)!;
            foreach (byte[] request in requests)
            {
                host.StandardInput.BaseStream.Write(request);
            }
            // Closing input ends the stream, so the host reads no frame after the last one sent.
            host.StandardInput.Close();

            var output = new MemoryStream();
            // Output is drained before WaitForExit so a full pipe cannot stall the child while the
            // test waits on it.
            host.StandardOutput.BaseStream.CopyTo(output);
            host.WaitForExit();

            byte[] bytes = output.ToArray();
            var replies = new List<JsonElement>();
            for (int offset = 0; offset < bytes.Length;)
            {
                // Each reply is the same four-byte length prefix followed by that many JSON bytes;
                // the offset advances by 4 + length, so a 40-byte body moves it by 44.
                int length = BitConverter.ToInt32(bytes, offset);
                JsonElement reply = JsonDocument.Parse(bytes.AsMemory(offset + 4, length)).RootElement;
                Assert.Equal("windows-machine-guid-sha256-v1", reply.GetProperty("deviceIdVersion").GetString());
                replies.Add(reply);
                offset += 4 + length;
            }
            return (replies, host.ExitCode);
        }
        finally
        {
            // Removes the registry folder and everything in it even when an assertion inside the
            // try fails.
            Directory.Delete(registry, true);
        }
    }
}
