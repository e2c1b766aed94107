/*
 * The chat side of the AI agent: builds the prompt with the boundary and document context, sends
 * it to the provider (OpenAI-style chat completions, Anthropic messages or Gemini generateContent),
 * reads the reply text back, and parses the [CW_ACCION] blocks of a reply into actions for
 * RunJsonCommand. The address of the AI service (chat and model lists) is the provider's own, unless the setting
 * TORRINOR_AI_SERVER (environment variable) names another server, which then takes every request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadTools
{
    public static partial class AreaSplitter
    {
        /// <summary>
        /// Markers around each action block of a reply. ParseChatActions finds them without regard
        /// to case.
        /// </summary>
        private const string ActionStart = "[CW_ACCION]";
        private const string ActionEnd = "[/CW_ACCION]";

        /// <summary>The short prompt that a connection test sends.</summary>
        private static string DefaultModel => Resources.ResourceStrings.CX();

        private static string JoinPair(string first, string second) => first + ": " + second;

        /// <summary>
        /// Without TORRINOR_AI_SERVER the address is used as given. With it, only the path and
        /// query of the address are kept and appended to the server value, trailing slash trimmed,
        /// so "/v1/messages" and Gemini's key query string follow the server. A relative address
        /// such as "chat/completions" gets a leading slash.
        /// </summary>
        private static Uri AgentUri(string address)
        {
            string server = Environment.GetEnvironmentVariable("TORRINOR_AI_SERVER");
            if (string.IsNullOrWhiteSpace(server)) return new Uri(address);
            string path = Uri.TryCreate(address, UriKind.Absolute, out Uri given) ? given.PathAndQuery : "/" + address.TrimStart('/');
            return new Uri(server.TrimEnd('/') + path);
        }

        /// <summary>
        /// Reads the provider's error text (error.message, a string error, or message) from the
        /// body, or keeps the raw body, and adds where to get a key when the key was refused.
        /// </summary>
        private static string BuildApiErrorMessage(string body, int status, string provider, string keyPage, out string suggestedModel)
        {
            suggestedModel = null;
            // Starts from the raw body, which stays the detail when the body is not JSON or has
            // neither field.
            string detail = body;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(body);
                JsonElement root = doc.RootElement;
                // An object error yields its message, while a string or any other error value is
                // used as its own text.
                if (root.TryGetProperty("error", out JsonElement error))
                    detail = error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out JsonElement m) ? m.ToString() : error.ToString();
                else if (root.TryGetProperty("message", out JsonElement message))
                    detail = message.ToString();
            }
            catch (JsonException) { }
            string text = "❌ " + provider + " (" + status + "): " + detail;
            // Only the refused-key statuses 401 and 403 get the key page appended after an arrow.
            return status == 401 || status == 403 ? text + " → " + keyPage : text;
        }

        /// <summary>OpenAI-style chat completions at the given address.</summary>
        private static Task<(bool, string, string)> SendRequestAsync(string address, string provider, string apiKey, string model, List<ChatMessage> history, string prompt, CancellationToken cancellationToken)
        {
            // The system prompt goes first, then the earlier turns in order, then the new prompt
            // with the user-turn role from the resources.
            var messages = new List<object> { new { role = "system", content = AgentSystemPrompt } };
            messages.AddRange(history.Select(m => (object)new { role = m.Role, content = m.Content }));
            messages.Add(new { role = Resources.ResourceStrings.F(), content = prompt });
            var request = new HttpRequestMessage(HttpMethod.Post, AgentUri(address));
            // The bearer header is sent only when a key is given, so a blank key means no
            // Authorization header at all.
            if (!string.IsNullOrWhiteSpace(apiKey))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            // The members of the anonymous object become the JSON keys model, messages and
            // temperature.
            request.Content = JsonBody(new { model, messages, temperature = 0.7 });
            // The reply text is read from choices[0].message.content.
            return PostChatAsync(request, provider, root => root.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString(), cancellationToken);
        }

        /// <summary>Anthropic messages API.</summary>
        private static Task<(bool, string, string)> PostMessagesAsync(string apiKey, string model, List<ChatMessage> history, string prompt, CancellationToken cancellationToken)
        {
            // Anthropic takes the system prompt as its own field, so this list holds only the
            // history and the new prompt.
            var messages = history.Select(m => (object)new { role = m.Role, content = m.Content }).ToList();
            messages.Add(new { role = Resources.ResourceStrings.F(), content = prompt });
            var request = new HttpRequestMessage(HttpMethod.Post, AgentUri("https://api.anthropic.com/v1/messages"));
            request.Headers.Add("x-api-key", apiKey);
            request.Headers.Add("anthropic-version", "2023-06-01");
            // max_tokens is a required field of this API and caps the reply at 4096 tokens.
            request.Content = JsonBody(new { model, max_tokens = 4096, system = AgentSystemPrompt, messages });
            return PostChatAsync(request, "Anthropic", root => root.GetProperty("content")[0].GetProperty("text").GetString(), cancellationToken);
        }

        /// <summary>Gemini generateContent; the assistant's turns are sent with the model role.</summary>
        private static Task<(bool, string, string)> ExecuteActionsAsync(string apiKey, string model, List<ChatMessage> history, string prompt, CancellationToken cancellationToken)
        {
            // Gemini knows only the user and model roles. A history turn whose role equals
            // ResourceStrings.avi() becomes model, and every other turn becomes user.
            var contents = history.Select(m => (object)new { role = m.Role == Resources.ResourceStrings.avi() ? "model" : "user", parts = new[] { new { text = m.Content } } }).ToList();
            contents.Add(new { role = "user", parts = new[] { new { text = prompt } } });
            // The key travels escaped in the query string rather than in a header, and the model
            // name is part of the path.
            var request = new HttpRequestMessage(HttpMethod.Post, AgentUri("https://generativelanguage.googleapis.com/v1beta/models/" + model + ":generateContent?key=" + Uri.EscapeDataString(apiKey)));
            request.Content = JsonBody(new { systemInstruction = new { parts = new[] { new { text = AgentSystemPrompt } } }, contents });
            return PostChatAsync(request, "Gemini", root => root.GetProperty("candidates")[0].GetProperty("content").GetProperty("parts")[0].GetProperty("text").GetString(), cancellationToken);
        }

        /// <summary>
        /// Serialises the object to UTF-8 text with the application/json content type.
        /// </summary>
        private static StringContent JsonBody(object body) => new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        private static async Task<(bool, string, string)> PostChatAsync(HttpRequestMessage request, string provider, Func<JsonElement, string> readText, CancellationToken cancellationToken)
        {
            // Both the request and the response are disposed when the call ends, whichever way it
            // ends.
            using (request)
            using (HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                // The body is read before the status check so that a failed call can still report
                // the provider's error text.
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    return (false, BuildApiErrorMessage(body, (int)response.StatusCode, provider, "", out string suggested), suggested);
                using JsonDocument doc = JsonDocument.Parse(body);
                // The selector throws if the reply lacks the expected path, and that exception
                // reaches the caller. A null text becomes an empty string.
                return (true, readText(doc.RootElement) ?? "", null);
            }
        }

        /// <summary>Sends one chat turn and returns whether it worked and the reply or error text.</summary>
        public static async Task<(bool, string)> RunChatAsync(AgentSettings settings, string apiKey, List<ChatMessage> history, string prompt, BoundaryInfo boundary, DocumentMemory document, CancellationToken cancellationToken, bool includeContext)
        {
            (bool ok, string text, _) = await RunChatWithContextAsync(settings, apiKey, history, prompt, boundary, document, cancellationToken, includeContext);
            // Drops the third item of the tuple and keeps the success flag and the text.
            return (ok, text);
        }

        /// <summary>The boundary's report and the document's text, as the model reads them.</summary>
        private static string BuildContextText(BoundaryInfo boundary, DocumentMemory document)
        {
            // Returns an empty string when there is no boundary and no document with text. The
            // result is trimmed so that callers can test its length.
            var text = new StringBuilder();
            if (boundary != null)
                text.AppendLine("POLÍGONO / LAYOUT ACTIVO (capa " + boundary.Layer + "):").AppendLine(boundary.Summary).AppendLine(boundary.Details);
            // A document whose text is blank is left out entirely.
            if (document != null && !string.IsNullOrWhiteSpace(document.Text))
                text.AppendLine("MEMORIA CARGADA: " + document.FileName + " (" + document.ParagraphCount + " párrafos):").AppendLine(document.Text);
            return text.ToString().Trim();
        }

        /// <summary>The full prompt for a chat web page, which has no system prompt of its own.</summary>
        public static string BuildPromptText(string prompt, BoundaryInfo boundary, DocumentMemory document)
        {
            string context = BuildContextText(boundary, document);
            // The prompt is laid out as the system prompt, a blank line, the context and another
            // blank line when there is any context, then "SOLICITUD:" and the trimmed prompt. A
            // null prompt gives an empty request.
            return AgentSystemPrompt + "\n\n" + (context.Length > 0 ? context + "\n\n" : "") + "SOLICITUD:\n" + (prompt ?? "").Trim();
        }

        /// <summary>The task text of a template button, followed by the current context.</summary>
        public static string GetModeInstruction(string mode, BoundaryInfo boundary, DocumentMemory document)
        {
            // Three modes have their own task. Any other mode, null included, gets the
            // dimensioning and coordinate-table task.
            string task =
                mode == Resources.ResourceStrings.ck() ? "Revisa el layout activo (escalas, textos en mm, viewports, norte y colores de ploteo) y corrígelo con corregir_layout." :
                mode == Resources.ResourceStrings.cL() ? "Revisa la memoria descriptiva cargada y corrige sus textos con editar_memoria_docx." :
                mode == Resources.ResourceStrings.cK() ? "Analiza el polígono seleccionado (área, perímetro, lados y rumbos) y divídelo con dividir_poligono." :
                "Acota el polígono seleccionado e inserta su cuadro de coordenadas.";
            string context = BuildContextText(boundary, document);
            // The context follows the task after a blank line, but only when there is some.
            return context.Length > 0 ? task + "\n\n" + context : task;
        }

        /// <summary>Every [CW_ACCION] block of a reply that holds a valid action, in order.</summary>
        public static List<ChatAction> ParseChatActions(string text)
        {
            var actions = new List<ChatAction>();
            // A null reply is searched as an empty string, so it yields an empty list without
            // reaching the text below.
            int start = (text ?? "").IndexOf(ActionStart, StringComparison.OrdinalIgnoreCase);
            while (start >= 0)
            {
                int end = text.IndexOf(ActionEnd, start, StringComparison.OrdinalIgnoreCase);
                // A start marker with no end marker ends the scan, and the blocks found before it
                // are kept.
                if (end < 0) break;
                // Only the text between the markers is parsed. A block that fails to parse is
                // skipped without any message.
                if (TryParseAction(text.Substring(start + ActionStart.Length, end - start - ActionStart.Length), out ChatAction action, out _))
                    actions.Add(action);
                // The next search starts at the end marker, so blocks never overlap.
                start = text.IndexOf(ActionStart, end, StringComparison.OrdinalIgnoreCase);
            }
            return actions;
        }

        /// <summary>One action: the JSON object in the text, whose tipo names the tool.</summary>
        public static bool TryParseAction(string text, out ChatAction action, out string error)
        {
            action = null;
            text = text ?? "";
            // Takes the span from the first opening brace to the last closing brace, so prose or
            // code fences around the object are ignored. For Ok: {"tipo":"x"} fin, the span is
            // {"tipo":"x"}.
            int open = text.IndexOf('{'), close = text.LastIndexOf('}');
            if (open < 0 || close < open) { error = "No hay un objeto JSON en el texto."; return false; }
            string json = text.Substring(open, close - open + 1);
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                JsonElement root = doc.RootElement;
                // The tipo field must be a non-blank string. A missing field or a value of any
                // other kind rejects the action.
                if (!root.TryGetProperty("tipo", out JsonElement type) || type.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(type.GetString()))
                {
                    error = "La acción no indica su tipo.";
                    return false;
                }
                string name = type.GetString().Trim();
                // Without a string descripcion, the title falls back to the tool name.
                string title = root.TryGetProperty("descripcion", out JsonElement d) && d.ValueKind == JsonValueKind.String ? d.GetString() : name;
                // Json keeps the whole object text, tipo included, so the tool can read its own
                // fields.
                action = new ChatAction { Name = name, Title = title, Json = json };
                error = "";
                return true;
            }
            catch (JsonException ex)
            {
                // Malformed JSON returns the parser's message instead of throwing.
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Draws an area table of the given rooms (closed polylines found by handle, each with its
        /// label) beside them in model space, and writes the same table as an SVG file, whose path
        /// is returned. The plan text gives the table its title.
        /// </summary>
        private static bool InsertAreaTable(string planText, List<(string Handle, string Label)> rooms, out string svgPath, out string message)
        {
            svgPath = null;
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { message = "No hay dibujo activo."; return false; }
            // The title is the first line of the plan text, so an empty plan text gives an empty
            // title.
            string title = planText.Trim().Split('\n')[0].Trim();
            var rows = new List<string[]>();
            // The maximums start at double.MinValue so that the first room sets them.
            double total = 0, maxX = double.MinValue, maxY = double.MinValue;
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var (handle, label) in rooms)
                {
                    // Handles are hexadecimal text. A handle is skipped when it does not parse, is
                    // not in the drawing, or names something other than a closed polyline.
                    if (!long.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value) ||
                        !doc.Database.TryGetObjectId(new Handle(value), out ObjectId id) ||
                        !(tr.GetObject(id, OpenMode.ForRead) is Polyline room) || !room.Closed)
                        continue;
                    total += room.Area;
                    rows.Add(new[] { string.IsNullOrWhiteSpace(label) ? handle : label, room.Area.ToString("0.00", CultureInfo.InvariantCulture) });
                    // The top-right corner of the extents over all rooms fixes the table's place:
                    // 2 drawing units right of the rightmost room, level with the highest.
                    maxX = Math.Max(maxX, room.GeometricExtents.MaxPoint.X);
                    maxY = Math.Max(maxY, room.GeometricExtents.MaxPoint.Y);
                }
                // Returning here leaves the transaction without a commit, so nothing is added to
                // the drawing.
                if (rows.Count == 0) { message = "No se encontraron ambientes cerrados para el cuadro de áreas."; return false; }
                string footer = "TOTAL: " + total.ToString("0.00", CultureInfo.InvariantCulture) + " m²";
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                PolygonReport.DrawTableInModel(doc.Database, tr, ms, new Point3d(maxX + 2.0, maxY, 0.0), "CW_TEST_LAYER", 0.25, title, new List<string> { "AMBIENTE", "ÁREA (m²)" }, rows, footer);
                // Committing before the SVG is written keeps the drawn table even if the file
                // write throws.
                tr.Commit();

                // The height allows 20 units per room plus one for the total row, with a 40-unit
                // margin. Three rooms give 40 + 20 × 4 = 120.
                var svg = new StringBuilder("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"360\" height=\"" + (40 + 20 * (rows.Count + 1)) + "\" font-family=\"Arial\" font-size=\"12\">\n");
                // The title and labels are escaped for XML. The area column holds only formatted
                // numbers.
                svg.AppendLine("<text x=\"10\" y=\"20\" font-weight=\"bold\">" + System.Security.SecurityElement.Escape(title) + "</text>");
                // The loop runs one pass past the last room, and that pass writes the total row at
                // y = 45 + 20 × rows.Count.
                for (int i = 0; i <= rows.Count; i++)
                {
                    string[] row = i < rows.Count ? rows[i] : new[] { "TOTAL", total.ToString("0.00", CultureInfo.InvariantCulture) };
                    svg.AppendLine("<text x=\"10\" y=\"" + (45 + 20 * i) + "\">" + System.Security.SecurityElement.Escape(row[0]) + "</text><text x=\"250\" y=\"" + (45 + 20 * i) + "\">" + row[1] + "</text>");
                }
                // The timestamp in the file name keeps each export from overwriting the previous
                // one, unless two exports run within the same second.
                svgPath = Path.Combine(Path.GetTempPath(), "cuadro_areas_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".svg");
                File.WriteAllText(svgPath, svg.Append("</svg>\n").ToString(), Encoding.UTF8);
                // Substring(7) drops the "TOTAL: " prefix, which leaves a value such as "12.50
                // m²".
                message = "Cuadro de áreas insertado: " + rows.Count + " ambientes, total " + footer.Substring(7) + ".";
                return true;
            }
        }

        /// <summary>Surveyor's bearing of the side from one point to the next.</summary>
        internal static string FormatBearing(Point2d from, Point2d to) => PolygonReport.Bearing(to.X - from.X, to.Y - from.Y);
    }
}
