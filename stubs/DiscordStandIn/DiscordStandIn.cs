/*
 * A stand-in for the Discord desktop client, which these machines lack: only enough of its local
 * IPC on discord-ipc-0 to let the bridge run. READY carries the user id given as the first
 * argument, and an activity with an empty top-level string is answered with evt ERROR.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ReaderFlow.DiscordBridge.StandIn {
    internal static class DiscordStandIn {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static string userId;
        private static void Main(string[] args) {
            userId = args.Length > 0 ? args[0] : null;
            while (true) {
                // A client that reconnects at once needs an instance already waiting.
                NamedPipeServerStream pipe = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                pipe.WaitForConnection();
                new Thread(() => Serve(pipe)) { IsBackground = true }.Start();
            }
        }
        private static void Serve(NamedPipeServerStream pipe) {
            using (pipe) {
                BinaryReader reader = new BinaryReader(pipe);
                try {
                    while (true) {
                        int opcode = reader.ReadInt32();
                        byte[] body = reader.ReadBytes(reader.ReadInt32());
                        Dictionary<string, object> request = (Dictionary<string, object>)Json.DeserializeObject(Encoding.UTF8.GetString(body));
                        // Every opcode but 0 is handled as a command in this stub, unlike Discord,
                        // whose IPC also has close, ping and pong opcodes.
                        if (opcode == 0) {
                            // Any client_id is accepted here, unlike Discord, which closes on an
                            // unknown one.
                            Console.WriteLine("Handshake from client_id " + request["client_id"]);
                            Dictionary<string, object> user = new Dictionary<string, object>();
                            if (userId != null) {
                                user["id"] = userId;
                            }
                            WriteFrame(pipe, new Dictionary<string, object> {
                                { "cmd", "DISPATCH" },
                                { "evt", "READY" },
                                { "data", new Dictionary<string, object> { { "user", user } } }
                            });
                            continue;
                        }
                        Dictionary<string, object> arguments = (Dictionary<string, object>)request["args"];
                        Dictionary<string, object> activity = arguments["activity"] as Dictionary<string, object>;
                        Console.WriteLine(request["cmd"] + " from pid " + arguments["pid"] + ": " + Json.Serialize(activity));
                        bool rejected = activity != null && new List<object>(activity.Values).Contains("");
                        // Replies here carry no data, and ERROR no code or message, unlike
                        // Discord, which echoes data and reports both.
                        WriteFrame(pipe, new Dictionary<string, object> {
                            { "cmd", request["cmd"] },
                            { "nonce", request["nonce"] },
                            { "evt", rejected ? "ERROR" : null }
                        });
                    }
                } catch (IOException) {
                    Console.WriteLine("Client disconnected.");
                }
            }
        }
        private static void WriteFrame(Stream output, Dictionary<string, object> payload) {
            byte[] body = Encoding.UTF8.GetBytes(Json.Serialize(payload));
            BinaryWriter writer = new BinaryWriter(output);
            writer.Write(1);
            writer.Write(body.Length);
            writer.Write(body);
            writer.Flush();
        }
    }
}
