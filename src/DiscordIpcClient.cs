/*
 * Connects to a local chat client over a named pipe, performs a handshake that learns the
 * signed-in user id, and then sends SET_ACTIVITY commands that set or clear the status. Each
 * public call goes through EnsureConnected, which reuses a live pipe or scans for a new one and
 * repeats the handshake. Every message is a frame with a 4-byte opcode, a 4-byte body length and a
 * UTF-8 JSON body, and every request waits for one reply frame. Any failure during the handshake
 * or a command disposes the pipe and forgets the user id, so the next call starts over from a
 * fresh connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ReaderFlow.DiscordBridge {
    internal sealed class DiscordIpcClient : IDisposable {
        /// <summary>
        /// 1 &lt;&lt; 20 is 1,048,576 bytes. A reply whose header claims a longer body is rejected
        /// before its buffer is allocated.
        /// </summary>
        private const int MaximumMessageBytes = 1 << 20;
        private readonly string applicationId;
        private readonly JavaScriptSerializer json;
        private NamedPipeClientStream pipe;
        /// <summary>
        /// Set only after a handshake succeeds and cleared by ResetPipe, so while a pipe is kept
        /// this holds a non-empty id.
        /// </summary>
        private string connectedUserId;
        internal DiscordIpcClient(string applicationId, JavaScriptSerializer json) {
            this.applicationId = applicationId;
            this.json = json;
        }
        internal void SetActivity(Dictionary<string, object> activity) {
            EnsureConnected();
            SendCommand(activity);
        }
        internal string ConnectAndGetUserId() {
            EnsureConnected();
            if (String.IsNullOrEmpty(connectedUserId)) {
                throw new IOException("Discord did not identify the signed-in user.");
            }
            return connectedUserId;
        }
        /// <summary>
        /// Never opens a connection. With no live pipe there is no status to clear, so it returns
        /// quietly; otherwise it sends a null activity.
        /// </summary>
        internal void ClearActivity() {
            if (pipe == null || !pipe.IsConnected) {
                return;
            }
            SendCommand(null);
        }
        private void EnsureConnected() {
            if (pipe != null && pipe.IsConnected) {
                return;
            }
            if (pipe != null) {
                pipe.Dispose();
            }
            pipe = null;
            // Tries discord-ipc-0 through discord-ipc-9 in order and keeps the first one that
            // accepts within 250 ms. When none answers, the scan takes about 2.5 seconds before it
            // throws.
            for (int index = 0; index < 10; index++) {
                NamedPipeClientStream candidate = new NamedPipeClientStream(".", "discord-ipc-" + index, PipeDirection.InOut, PipeOptions.None);
                try {
                    candidate.Connect(250);
                    pipe = candidate;
                    break;
                } catch {
                    // A candidate that fails to connect is disposed here so its handle is not
                    // kept.
                    candidate.Dispose();
                }
            }
            if (pipe == null) {
                throw new IOException("Discord IPC was not found.");
            }
            try {
                // The handshake is opcode 0 with version 1 and the application id. The reply must
                // be opcode 1 with evt READY, and it must carry data.user.id.
                WriteFrame(0, new Dictionary<string, object> {
                    { "v", 1 },
                    { "client_id", applicationId }
                });
                DiscordFrame ready = ReadFrame();
                if (ready.Opcode != 1 || Program.StringValue(ready.Payload, "evt") != "READY") {
                    throw new IOException("Discord rejected the Rich Presence handshake.");
                }
                Dictionary<string, object> data = Program.ObjectValue(ready.Payload, "data");
                Dictionary<string, object> user = Program.ObjectValue(data, "user");
                connectedUserId = Program.StringValue(user, "id");
                if (String.IsNullOrEmpty(connectedUserId)) {
                    throw new IOException("Discord did not identify the signed-in user.");
                }
            } catch {
                // Drops the half-open pipe so that a later call does not skip the handshake
                // because IsConnected is still true.
                ResetPipe();
                throw;
            }
        }
        private void SendCommand(Dictionary<string, object> activity) {
            Dictionary<string, object> command = new Dictionary<string, object> {
                { "cmd", "SET_ACTIVITY" },
                { "args", new Dictionary<string, object> {
                    { "pid", Process.GetCurrentProcess().Id },
                    { "activity", activity }
                } },
                { "nonce", Guid.NewGuid().ToString() }
            };
            try {
                WriteFrame(1, command);
                DiscordFrame response = ReadFrame();
                // Only an evt of ERROR counts as a rejection; the opcode and any other reply
                // content are not checked.
                if (Program.StringValue(response.Payload, "evt") == "ERROR") {
                    throw new IOException("Discord rejected the activity.");
                }
            } catch {
                ResetPipe();
                throw;
            }
        }
        private void WriteFrame(int opcode, Dictionary<string, object> payload) {
            if (pipe == null || !pipe.IsConnected) {
                throw new IOException("Discord IPC is disconnected.");
            }
            byte[] body = Encoding.UTF8.GetBytes(json.Serialize(payload));
            // BitConverter writes in machine byte order. On a little-endian machine, opcode 1
            // becomes 01 00 00 00 and a 20-byte body gives a length of 14 00 00 00.
            byte[] header = BitConverter.GetBytes(opcode);
            byte[] length = BitConverter.GetBytes(body.Length);
            pipe.Write(header, 0, 4);
            pipe.Write(length, 0, 4);
            pipe.Write(body, 0, body.Length);
            pipe.Flush();
        }
        private DiscordFrame ReadFrame() {
            if (pipe == null || !pipe.IsConnected) {
                throw new IOException("Discord IPC is disconnected.");
            }
            // The opcode and the length are read together: bytes 0 to 3 hold the opcode and bytes
            // 4 to 7 hold the body length.
            byte[] header = new byte[8];
            ReadExactly(pipe, header, 3000);
            int opcode = BitConverter.ToInt32(header, 0);
            int length = BitConverter.ToInt32(header, 4);
            // A length of zero or below is also rejected, so a corrupt header never reaches the
            // array allocation.
            if (length <= 0 || length > MaximumMessageBytes) {
                throw new InvalidDataException("Discord IPC frame length was rejected.");
            }
            byte[] body = new byte[length];
            ReadExactly(pipe, body, 3000);
            Dictionary<string, object> payload = json.DeserializeObject(Encoding.UTF8.GetString(body)) as Dictionary<string, object>;
            if (payload == null) {
                throw new InvalidDataException("Discord IPC response was invalid.");
            }
            return new DiscordFrame(opcode, payload);
        }
        private static void ReadExactly(Stream input, byte[] buffer, int timeoutMilliseconds) {
            int offset = 0;
            // Records the stream's timeout so the finally block can put it back after this read.
            int originalTimeout = input.CanTimeout ? input.ReadTimeout : Timeout.Infinite;
            try {
                if (input.CanTimeout) {
                    input.ReadTimeout = timeoutMilliseconds;
                }
                while (offset < buffer.Length) {
                    // Waited on rather than read directly, since a pipe reports no timeout support
                    // and its read would otherwise block for good.
                    IAsyncResult pending = input.BeginRead(buffer, offset, buffer.Length - offset, null, null);
                    if (!pending.AsyncWaitHandle.WaitOne(timeoutMilliseconds)) {
                        throw new TimeoutException("Discord IPC response timed out.");
                    }
                    int read = input.EndRead(pending);
                    if (read <= 0) {
                        throw new EndOfStreamException("Discord IPC response ended early.");
                    }
                    offset += read;
                }
            } catch (IOException exception) {
                throw new TimeoutException("Discord IPC response timed out.", exception);
            } finally {
                if (input.CanTimeout) {
                    input.ReadTimeout = originalTimeout;
                }
            }
        }
        public void Dispose() {
            ResetPipe();
        }
        /// <summary>
        /// Can be called repeatedly or with no pipe open, and it always clears the stored user id
        /// as well.
        /// </summary>
        private void ResetPipe() {
            if (pipe != null) {
                pipe.Dispose();
            }
            pipe = null;
            connectedUserId = null;
        }
        private sealed class DiscordFrame {
            internal readonly int Opcode;
            internal readonly Dictionary<string, object> Payload;
            internal DiscordFrame(int opcode, Dictionary<string, object> payload) {
                Opcode = opcode;
                Payload = payload;
            }
        }
    }
}
