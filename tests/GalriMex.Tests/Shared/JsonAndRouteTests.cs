/*
 * Parses pane messages, serialises handler replies, and builds or reads task-pane URLs through
 * static helpers, with no files or session state involved. Each case pins one input shape to the
 * exact output expected from it.
 */
using System.Collections.Generic;
using GalriMex.Office.Shared.Models;
using GalriMex.Office.Shared.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalriMex.Tests.Shared
{
    public class JsonAndRouteTests
    {
        /// <summary>
        /// A message may arrive as a JSON object or as that same object JSON-encoded inside a
        /// string. Both forms must give the same Id, Action and payload.
        /// </summary>
        [Theory]
        [InlineData("{\"id\":\"7\",\"action\":\"PING\",\"payload\":{\"recordId\":\"R1\"}}")]
        [InlineData("\"{\\\"id\\\":\\\"7\\\",\\\"action\\\":\\\"PING\\\",\\\"payload\\\":{\\\"recordId\\\":\\\"R1\\\"}}\"")] // posted as a string
        public void ParseBridgeMessage_ReadsObjectOrStringForm(string json)
        {
            var message = JsonUtility.ParseBridgeMessage(json);

            Assert.Equal("7", message.Id);
            Assert.Equal("PING", message.Action);
            Assert.Equal("R1", message.Payload.Value<string>("recordId"));
        }

        /// <summary>
        /// Null, plain text, a JSON string that holds no object, and an array each give null rather
        /// than an exception.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("retry")]
        [InlineData("\"retry\"")]
        [InlineData("[1,2]")]
        public void ParseBridgeMessage_ReturnsNullForNonMessages(string? json)
        {
            Assert.Null(JsonUtility.ParseBridgeMessage(json));
        }

        [Fact]
        public void Response_IsCamelCaseButKeepsDictionaryKeys()
        {
            // Reply fields come out as camel-case id, success, action, data and error, and a
            // successful reply carries error as null. Keys inside the data dictionary keep their
            // own case.
            var json = BridgeResponse.Ok("7", "GET_PROPS", new Dictionary<string, string> { ["GalriMex_RecordId"] = "R1" }).ToJson();
            var failed = JObject.Parse(BridgeResponse.Fail("8", "X", "INVALID_PARAMETERS", "bad").ToJson());

            Assert.True(JToken.DeepEquals(JObject.Parse("{\"id\":\"7\",\"success\":true,\"action\":\"GET_PROPS\",\"data\":{\"GalriMex_RecordId\":\"R1\"},\"error\":null}"), JObject.Parse(json)));
            Assert.Equal("INVALID_PARAMETERS", (string)failed["error"]["code"]);
        }

        /// <summary>
        /// The route is joined to an existing query with &amp; or starts one with ?. A route that
        /// begins with ? is used as ready query text, and spaces are percent-encoded. Theme follows
        /// the route, the #fragment stays last, and a blank route leaves the URL as it was.
        /// </summary>
        [Theory]
        [InlineData("https://h/p.html", "archive", null, "https://h/p.html?route=archive")]
        [InlineData("https://h/p.html", "?route=login&postLogin=save-pending", "dark", "https://h/p.html?route=login&postLogin=save-pending&theme=dark")]
        [InlineData("https://h/p.html?v=2#/start", "my docs", null, "https://h/p.html?v=2&route=my%20docs#/start")]
        [InlineData("https://h/p.html", "  ", null, "https://h/p.html")]
        public void ResolveRouteUrl_AddsRouteAndThemeBeforeFragment(string webAppUrl, string route, string? theme, string expected)
        {
            Assert.Equal(expected, RouteResolver.ResolveRouteUrl(webAppUrl, route, theme));
        }

        /// <summary>
        /// A bare key loses its slashes. Query text yields its route parameter, matched regardless
        /// of case and URL-decoded. Query text without a route parameter, or null input, gives
        /// null.
        /// </summary>
        [Theory]
        [InlineData("/archive/", "archive")]
        [InlineData("?postLogin=x&Route=login%20now", "login now")]
        [InlineData("?postLogin=x", null)]
        [InlineData(null, null)]
        public void ExtractRouteKey_FromKeyOrQuery(string? route, string? expected)
        {
            Assert.Equal(expected, RouteResolver.ExtractRouteKey(route));
        }

        /// <summary>
        /// The page takes the place of the last path segment. Input that is not an absolute URL
        /// gives the page name back unchanged.
        /// </summary>
        [Theory]
        [InlineData("https://h/app/vsto-taskpane.html", "help.html", "https://h/app/help.html")]
        [InlineData("not a url", "help.html", "help.html")]
        public void ResolveHelpUrl_BesideTheTaskPanePage(string webAppUrl, string page, string expected)
        {
            Assert.Equal(expected, RouteResolver.ResolveHelpUrl(webAppUrl, page));
        }
    }
}
