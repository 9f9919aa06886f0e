using System;
using System.Linq;

namespace GalriMex.Office.Shared.Utilities
{
    /// <summary>
    /// Routes come as a key ("archive"), as a query ("?route=login&amp;postLogin=save-pending"), or
    /// null for the page's own start.
    /// </summary>
    public static class RouteResolver
    {
        public static string ResolveRouteUrl(string webAppUrl, string route, string theme)
        {
            if (string.IsNullOrWhiteSpace(webAppUrl)) return webAppUrl;

            string trimmed = route?.Trim();
            string routeQuery = string.IsNullOrEmpty(trimmed)
                ? null
                : trimmed.StartsWith("?") ? trimmed.Substring(1) : "route=" + Uri.EscapeDataString(trimmed);
            string themeQuery = string.IsNullOrEmpty(theme) ? null : "theme=" + Uri.EscapeDataString(theme);
            string query = string.Join("&", new[] { routeQuery, themeQuery }.Where(q => !string.IsNullOrEmpty(q)));
            if (query.Length == 0) return webAppUrl;

            int hash = webAppUrl.IndexOf('#');
            string address = hash < 0 ? webAppUrl : webAppUrl.Substring(0, hash);
            string fragment = hash < 0 ? string.Empty : webAppUrl.Substring(hash);
            string separator = address.Contains("?") ? "&" : "?";
            return address + separator + query + fragment;
        }

        /// <summary>
        /// The route name: the route parameter of a query, else the key itself; null for none.
        /// </summary>
        public static string ExtractRouteKey(string route)
        {
            string trimmed = route?.Trim();
            if (string.IsNullOrEmpty(trimmed)) return null;
            if (!trimmed.StartsWith("?")) return trimmed.Trim('/');

            foreach (string part in trimmed.Substring(1).Split('&'))
            {
                int equals = part.IndexOf('=');
                if (equals > 0 && string.Equals(part.Substring(0, equals), "route", StringComparison.OrdinalIgnoreCase))
                {
                    return Uri.UnescapeDataString(part.Substring(equals + 1));
                }
            }
            return null;
        }

        /// <summary>
        /// A page that sits beside the task-pane page (same folder of the web app).
        /// </summary>
        public static string ResolveHelpUrl(string webAppUrl, string page)
        {
            if (!Uri.TryCreate(webAppUrl, UriKind.Absolute, out Uri baseUri)) return page;
            return new Uri(baseUri, page).ToString();
        }
    }
}
