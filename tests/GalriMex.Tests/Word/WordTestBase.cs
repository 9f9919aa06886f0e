using System;
using System.Collections.Generic;
using System.Linq;
using GalriMex.Tests.Shared;
using GalriMex.Word.VSTO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using WordApplication = Microsoft.Office.Interop.Word.Application;

namespace GalriMex.Tests.Word
{
    /// <summary>Drives the Word add-in through the host: host commands, and page messages by action.</summary>
    public abstract class WordTestBase : SharedTestBase
    {
        private static int _nextId;

        /// <summary>Word started with the pane shown on a document: the file at <paramref name="path"/>, else a new one.</summary>
        protected static HostSession StartWithPane(string path = null)
        {
            var word = new HostSession("word");
            if (path != null) word.Command("open " + path);
            word.Command("ribbon OnOpenGalriMexClick");
            return word;
        }

        /// <summary>A message from the page; returns the add-in's answer.</summary>
        protected static JObject Ask(HostSession word, string action, object payload = null) => word.Page(Message(action, payload));

        /// <summary>A message from the page; returns all the host printed meanwhile.</summary>
        protected static IReadOnlyList<string> Send(HostSession word, string action, object payload = null) => word.Command("page " + Message(action, payload));

        private static string Message(string action, object payload)
        {
            var message = new JObject { ["id"] = "m" + ++_nextId, ["action"] = action };
            if (payload != null) message["payload"] = JToken.FromObject(payload);
            return message.ToString(Formatting.None);
        }

        protected static JToken Ok(JObject reply)
        {
            Assert.True((bool)reply["success"], reply.ToString(Formatting.None));
            return reply["data"];
        }

        protected static void Fails(JObject reply, string code, string messagePart = "")
        {
            Assert.False((bool)reply["success"], reply.ToString(Formatting.None));
            Assert.Equal(code, (string)reply["error"]["code"]);
            Assert.Contains(messagePart, (string)reply["error"]["message"]);
        }

        protected static WordApplication App(HostSession word) => ((ThisAddIn)word.App.AddIn).Application;

        /// <summary>The active document's text, paragraphs separated by '\r' as Word gives them.</summary>
        protected static string Text(HostSession word) => HostSession.OnUi(() => App(word).ActiveDocument.Content.Text);

        /// <summary>The `state` line of each open document.</summary>
        protected static List<string> Documents(HostSession word) =>
            word.Command("state").Where(l => l.StartsWith("document ")).ToList();

        /// <summary>The URLs the add-in navigated a page to, from a command's output.</summary>
        protected static List<string> Navigations(IEnumerable<string> lines) =>
            lines.Where(l => l.StartsWith("navigate< ")).Select(l => l.Substring(10)).ToList();

        protected static string NewDocumentBase64(HostSession word, string text)
        {
            word.Command("new");
            word.Command("type " + text);
            return (string)Ok(Ask(word, "GET_ACTIVE_DOCUMENT_BYTES"))["base64"];
        }
    }
}
