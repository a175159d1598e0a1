/*
 * Another program keeps the bridge running, since Discord keeps a status only while the pipe that
 * set it stays open. One JSON request a line comes in on standard input, one reply a line goes out.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ReaderFlow.DiscordBridge {
    internal static class Program {
        /// <summary>
        /// One client serves every request line and is disposed only when standard input ends.
        /// </summary>
        internal static int Main(string[] args) {
            // Without an application id it exits with code 1 before reading any input.
            if (args.Length < 1) {
                Console.Error.WriteLine("Usage: DiscordBridge <application-id>");
                return 1;
            }
            JavaScriptSerializer json = new JavaScriptSerializer();
            using (DiscordIpcClient client = new DiscordIpcClient(args[0], json)) {
                string line;
                while ((line = Console.In.ReadLine()) != null) {
                    Dictionary<string, object> reply;
                    // Any exception, such as malformed JSON or an unknown command, becomes an ok
                    // false reply with its message, so one bad line never ends the loop.
                    try {
                        // Valid JSON that is not an object arrives as null; StringValue then gives
                        // null and Handle throws "Unknown command: " with nothing after it.
                        reply = Handle(client, json.DeserializeObject(line) as Dictionary<string, object>);
                    } catch (Exception exception) {
                        reply = new Dictionary<string, object> { { "ok", false }, { "error", exception.Message } };
                    }
                    Console.Out.WriteLine(json.Serialize(reply));
                    // Flushing after each reply lets the driving process read it at once instead
                    // of when a buffer fills.
                    Console.Out.Flush();
                }
            }
            return 0;
        }
        private static Dictionary<string, object> Handle(DiscordIpcClient client, Dictionary<string, object> request) {
            // Success is the default; any failure leaves as an exception caught in Main.
            Dictionary<string, object> reply = new Dictionary<string, object> { { "ok", true } };
            string command = StringValue(request, "command");
            if (command == "connect") {
                reply["userId"] = client.ConnectAndGetUserId();
            } else if (command == "set") {
                // A missing or non-object activity is passed on as null.
                client.SetActivity(ObjectValue(request, "activity"));
            } else if (command == "clear") {
                client.ClearActivity();
            } else {
                throw new InvalidOperationException("Unknown command: " + command);
            }
            return reply;
        }
        /// <summary>
        /// Null for a null dictionary, an absent key or a non-string value, so {"command":5} yields
        /// null.
        /// </summary>
        internal static string StringValue(Dictionary<string, object> values, string name) {
            object value;
            return values != null && values.TryGetValue(name, out value) ? value as string : null;
        }
        internal static Dictionary<string, object> ObjectValue(Dictionary<string, object> values, string name) {
            object value;
            return values != null && values.TryGetValue(name, out value) ? value as Dictionary<string, object> : null;
        }
    }
}
