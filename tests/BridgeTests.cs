/*
 * Runs Program.Main in-process against a scripted Discord peer and checks its reply lines. Run
 * swaps the console streams for strings, while Peer serves discord-ipc-0 on its own thread,
 * records each frame and answers with the next queued reply. The tests fix the opcode 0 handshake
 * and opcode 1 commands, the error text of each failure, and a fresh handshake after a rejected
 * activity. Each Peer is disposed inside its test so its spare pipe instance is closed before the
 * next test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

// Every test serves or leaves free the one pipe discord-ipc-0.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReaderFlow.DiscordBridge.Tests {
    public sealed class BridgeTests {
        /// <summary>
        /// Scripted handshake answer; its user id 42 is what connect should return.
        /// </summary>
        private const string Ready = "{\"cmd\":\"DISPATCH\",\"evt\":\"READY\",\"data\":{\"user\":{\"id\":\"42\"}}}";
        private const string Done = "{\"cmd\":\"SET_ACTIVITY\",\"evt\":null}";
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        [Fact]
        public void ConnectHandshakesAndReturnsTheUserId() {
            using (Peer peer = new Peer(Ready)) {
                Assert.Equal(new[] { "{\"ok\":true,\"userId\":\"42\"}" }, Run("{\"command\":\"connect\"}"));
                // The handshake is the first frame: opcode 0, version 1 and the application id
                // that Run passes.
                Assert.Equal(0, peer.Opcodes[0]);
                Assert.Equal(1, peer.Payloads[0]["v"]);
                Assert.Equal("app-id", peer.Payloads[0]["client_id"]);
            }
        }

        [Fact]
        public void SetSendsTheActivityWithThePid() {
            using (Peer peer = new Peer(Ready, Done)) {
                Assert.Equal(new[] { "{\"ok\":true}" }, Run("{\"command\":\"set\",\"activity\":{\"details\":\"Reading\"}}"));
                // Set handshakes by itself, with no earlier connect command, then sends one
                // command frame.
                Assert.Equal(new[] { 0, 1 }, peer.Opcodes);
                Assert.Equal("SET_ACTIVITY", peer.Payloads[1]["cmd"]);
                Dictionary<string, object> arguments = (Dictionary<string, object>)peer.Payloads[1]["args"];
                Assert.Equal(Process.GetCurrentProcess().Id, arguments["pid"]);
                Assert.Equal("Reading", ((Dictionary<string, object>)arguments["activity"])["details"]);
            }
        }

        [Fact]
        public void ClearOpensNoConnectionButSendsANullActivityOnOne() {
            using (Peer peer = new Peer(Ready, Done)) {
                // The first clear, before any connection, succeeds without sending a frame; only
                // the clear after connect sends one, hence opcodes 0 and 1 alone.
                Assert.Equal(new[] { "{\"ok\":true}", "{\"ok\":true,\"userId\":\"42\"}", "{\"ok\":true}" },
                    Run("{\"command\":\"clear\"}", "{\"command\":\"connect\"}", "{\"command\":\"clear\"}"));
                Assert.Equal(new[] { 0, 1 }, peer.Opcodes);
                Dictionary<string, object> arguments = (Dictionary<string, object>)peer.Payloads[1]["args"];
                Assert.Null(arguments["activity"]);
            }
        }

        [Fact]
        public void ConnectFailsWhenNoPipeAnswers() {
            // No Peer is listening, so no pipe can be found.
            Assert.Equal(new[] { "{\"ok\":false,\"error\":\"Discord IPC was not found.\"}" }, Run("{\"command\":\"connect\"}"));
        }

        /// <summary>
        /// Rows: an ERROR event, a READY without a user, an empty body, and 1,048,577 spaces; the
        /// last two expect lengths of zero and one above 1 &lt;&lt; 20 to be refused.
        /// </summary>
        [Theory]
        [InlineData("{\"evt\":\"ERROR\"}", 0, "Discord rejected the Rich Presence handshake.")]
        [InlineData("{\"evt\":\"READY\",\"data\":{}}", 0, "Discord did not identify the signed-in user.")]
        [InlineData("", 0, "Discord IPC frame length was rejected.")]
        [InlineData("", (1 << 20) + 1, "Discord IPC frame length was rejected.")]
        public void ConnectFailsOnABadHandshakeReply(string reply, int padding, string error) {
            using (new Peer(reply + new string(' ', padding))) {
                Assert.Equal(new[] { "{\"ok\":false,\"error\":\"" + error + "\"}" }, Run("{\"command\":\"connect\"}"));
            }
        }

        [Fact]
        public void ConnectTimesOutWhenThePeerNeverAnswers() {
            // With no replies the Peer thread exits at once, leaving an unread pipe instance: the
            // handshake can be sent but is never answered.
            using (new Peer()) {
                Task<string[]> run = Task.Run(() => Run("{\"command\":\"connect\"}"));
                // The ten-second cap makes a missing timeout fail instead of hanging.
                Assert.True(run.Wait(10000));
                Assert.Equal(new[] { "{\"ok\":false,\"error\":\"Discord IPC response timed out.\"}" }, run.Result);
            }
        }

        [Fact]
        public void AnErrorReplyIsReportedAndTheNextCommandHandshakesAgain() {
            // Replies are used in order across connections: READY and ERROR for the first set,
            // READY and Done after the reconnect.
            using (Peer peer = new Peer(Ready, "{\"evt\":\"ERROR\"}", Ready, Done)) {
                Assert.Equal(new[] { "{\"ok\":false,\"error\":\"Discord rejected the activity.\"}", "{\"ok\":true}" },
                    Run("{\"command\":\"set\",\"activity\":{}}", "{\"command\":\"set\",\"activity\":{}}"));
                Assert.Equal(new[] { 0, 1, 0, 1 }, peer.Opcodes);
            }
        }

        [Fact]
        public void BadInputIsAnsweredWithAnErrorAndTheLoopGoesOn() {
            string[] replies = Run("{\"command\":\"jump\"}", "not json", "{\"command\":\"clear\"}");
            Assert.Equal("{\"ok\":false,\"error\":\"Unknown command: jump\"}", replies[0]);
            Assert.StartsWith("{\"ok\":false,\"error\":", replies[1]);
            Assert.Equal("{\"ok\":true}", replies[2]);
            // Runs outside Run with no arguments, so it must return 1 before reading the restored
            // console.
            Assert.Equal(1, Program.Main(new string[0]));
        }

        private static string[] Run(params string[] lines) {
            TextReader input = Console.In;
            TextWriter output = Console.Out;
            StringWriter written = new StringWriter();
            // No trailing newline is needed: ReadLine still returns the last line, and the end of
            // the string ends Main's loop.
            Console.SetIn(new StringReader(String.Join("\n", lines)));
            Console.SetOut(written);
            try {
                Assert.Equal(0, Program.Main(new[] { "app-id" }));
            } finally {
                // Restored in finally so a failed assertion leaves later tests on the real
                // console.
                Console.SetIn(input);
                Console.SetOut(output);
            }
            // WriteLine ends each reply with Environment.NewLine; dropping empty entries removes
            // the piece after the last one.
            return written.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        // Serves discord-ipc-0, records each frame it gets and answers it with the next reply, opcode 1.
        private sealed class Peer : IDisposable {
            internal readonly List<int> Opcodes = new List<int>();
            internal readonly List<Dictionary<string, object>> Payloads = new List<Dictionary<string, object>>();
            private readonly Queue<string> replies;
            private readonly Thread thread;
            private NamedPipeServerStream waiting;
            internal Peer(params string[] replies) {
                this.replies = new Queue<string>(replies);
                // The first instance is created before Run starts, so the bridge finds the pipe at
                // once.
                waiting = Listen();
                thread = new Thread(Serve);
                thread.Start();
            }
            private static NamedPipeServerStream Listen() {
                return new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
            }
            private void Serve() {
                // Checked only between connections: a connected client is served until it closes,
                // even past the last reply.
                while (replies.Count > 0) {
                    NamedPipeServerStream pipe = waiting;
                    pipe.WaitForConnection();
                    // A client that reconnects at once needs an instance already waiting.
                    waiting = Listen();
                    using (pipe) {
                        BinaryReader reader = new BinaryReader(pipe);
                        BinaryWriter writer = new BinaryWriter(pipe);
                        try {
                            while (true) {
                                // Each frame is a little-endian 4-byte opcode, a 4-byte length,
                                // then that many bytes of UTF-8 JSON.
                                Opcodes.Add(reader.ReadInt32());
                                Payloads.Add((Dictionary<string, object>)Json.DeserializeObject(Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()))));
                                byte[] reply = Encoding.UTF8.GetBytes(replies.Dequeue());
                                writer.Write(1);
                                writer.Write(reply.Length);
                                writer.Write(reply);
                            }
                        } catch (IOException) {
                            // The client closed the pipe.
                        }
                    }
                }
            }
            // The thread ends when the replies run out and the client is gone; left blocked in an
            // accept, it would take the next test's client.
            public void Dispose() {
                thread.Join(5000);
                // Closing the spare instance frees the pipe name for the next test.
                waiting.Dispose();
            }
        }
    }
}
