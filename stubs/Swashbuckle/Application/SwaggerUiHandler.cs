// Stand-in for the swagger-ui of Swashbuckle.Core 5.x (not served by the package registry; it has no embedded
// swagger-ui assets): swagger/ui/index is one plain HTML page, rendered on the server from the same documents
// as swagger/docs/{version}. For each version it lists the operations by tag: method, path, summary,
// parameters and responses, with a link to the JSON. Any other asset path answers 404.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Swashbuckle.Swagger;

namespace Swashbuckle.Application
{
    /// <summary>
    /// Serves one HTML page in place of the swagger-ui assets. For each configured version, it
    /// builds that version's document on the server through SwaggerDocsHandler.Generate, using the
    /// incoming request, and lays the operations out as one table per first tag. Opening the page
    /// therefore costs as much as generating every document. A version whose generation throws
    /// shows the exception text in a pre block, and the other versions still render. Unlike
    /// Swashbuckle, whose index page is the swagger-ui client that loads the JSON in the browser,
    /// no script runs here.
    /// </summary>
    internal class SwaggerUiHandler : HttpMessageHandler
    {
        private readonly HttpConfiguration _httpConfig;
        private readonly SwaggerDocsConfig _docsConfig;
        private readonly SwaggerUiConfig _uiConfig;

        public SwaggerUiHandler(HttpConfiguration httpConfig, SwaggerDocsConfig docsConfig, SwaggerUiConfig uiConfig)
        {
            _httpConfig = httpConfig;
            _docsConfig = docsConfig;
            _uiConfig = uiConfig;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var asset = ((request.GetRouteData()?.Values["assetPath"] as string) ?? "").Trim('/');
            if (asset.Length != 0 && asset != "index" && asset != "index.html")
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request });
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                RequestMessage = request,
                Content = new StringContent(Render(request), Encoding.UTF8, "text/html"),
            };
            return Task.FromResult(response);
        }

        private string Render(HttpRequestMessage request)
        {
            var versions = _docsConfig.Versions;
            var title = versions.Values.Select(v => v.title).FirstOrDefault(t => !string.IsNullOrEmpty(t)) ?? "API";
            var html = new StringBuilder();
            html.Append("<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n<title>").Append(E(title)).Append("</title>\n")
                .Append("<style>\nbody{font-family:sans-serif;margin:1.5em;color:#222}h2{border-bottom:1px solid #ccc;margin-top:1.5em}\n")
                .Append("table{border-collapse:collapse;width:100%}td,th{border:1px solid #ddd;padding:.3em .5em;text-align:left;vertical-align:top}\n")
                .Append(".m{font-weight:bold;width:4.5em}.get{color:#0a6}.post{color:#26c}.put{color:#c70}.patch{color:#a5a}.delete{color:#c22}\n")
                .Append("code{white-space:nowrap}.small{color:#666;font-size:90%}\n</style>\n</head>\n<body>\n");
            html.Append("<h1>").Append(E(title)).Append("</h1>\n");
            foreach (var version in versions.Keys)
            {
                html.Append("<p>Version <b>").Append(E(version)).Append("</b>: <a href=\"../docs/").Append(Uri.EscapeDataString(version))
                    .Append("\">swagger/docs/").Append(E(version)).Append("</a> (Swagger 2.0 JSON)</p>\n");
                SwaggerDocument doc;
                try
                {
                    doc = SwaggerDocsHandler.Generate(_httpConfig, _docsConfig, request, version);
                }
                catch (Exception e)
                {
                    html.Append("<pre>").Append(E(e.ToString())).Append("</pre>\n");
                    continue;
                }
                RenderOperations(html, doc);
            }
            html.Append("</body>\n</html>\n");
            return html.ToString();
        }

        private static void RenderOperations(StringBuilder html, SwaggerDocument doc)
        {
            var basePath = (doc.basePath ?? "/").TrimEnd('/');
            var rows = new List<Tuple<string, string, string, Operation>>();
            foreach (var path in doc.paths ?? new Dictionary<string, PathItem>())
                foreach (var op in SwaggerBuilder.OperationsByMethod(path.Value))
                    rows.Add(Tuple.Create(op.Value.tags?.FirstOrDefault() ?? "", op.Key, basePath + path.Key, op.Value));
            foreach (var group in rows.GroupBy(r => r.Item1))
            {
                html.Append("<h2>").Append(E(group.Key.Length == 0 ? "(no tag)" : group.Key)).Append("</h2>\n<table>\n")
                    .Append("<tr><th>Method</th><th>Path</th><th>Summary</th><th>Parameters</th><th>Responses</th></tr>\n");
                foreach (var row in group)
                {
                    var op = row.Item4;
                    html.Append("<tr><td class=\"m ").Append(row.Item2).Append("\">").Append(row.Item2.ToUpperInvariant()).Append("</td>")
                        .Append("<td><code>").Append(E(row.Item3)).Append("</code><div class=\"small\">").Append(E(op.operationId)).Append("</div></td>")
                        .Append("<td>").Append(E(op.summary)).Append("</td><td>");
                    foreach (var p in op.parameters ?? new List<Parameter>())
                        html.Append("<div><code>").Append(E(p.name)).Append("</code> <span class=\"small\">(").Append(E(p.@in))
                            .Append(p.required == true ? ", required" : "").Append(", ").Append(E(TypeText(p.schema) ?? p.type)).Append(")</span></div>");
                    html.Append("</td><td>");
                    foreach (var r in op.responses ?? new Dictionary<string, Response>())
                        html.Append("<div>").Append(E(r.Key)).Append(" <span class=\"small\">").Append(E(r.Value?.description))
                            .Append(r.Value?.schema != null ? " → " + E(TypeText(r.Value.schema)) : "").Append("</span></div>");
                    html.Append("</td></tr>\n");
                }
                html.Append("</table>\n");
            }
        }

        private static string TypeText(Schema schema)
        {
            if (schema == null) return null;
            if (schema.@ref != null) return schema.@ref.Replace("#/definitions/", "");
            if (schema.type == "array") return "array of " + (TypeText(schema.items) ?? "?");
            return schema.type;
        }

        private static string E(string s) => WebUtility.HtmlEncode(s ?? "");
    }
}
