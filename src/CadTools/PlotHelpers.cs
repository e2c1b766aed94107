/*
 * Turns survey boundary data into drawing geometry and printable output through one static helper
 * class. PDF import scans the raw file bytes for stream bodies and inflates compressed ones. It
 * gathers the ToUnicode maps from all streams before it rebuilds text lines from the content
 * streams by page position. That text then goes to the same coordinate-line parser used for pasted
 * text. Parsed vertices feed ParsePreview, whose area, perimeter and vertex mean are reused by
 * both the drawing routine and the table routine. For output, entities inside a picked window are
 * flattened into simple path, fill and text records, which are then written as a one-page vector
 * PDF; alternatively, the window is sent to the plot command line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using App;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using ResourceStrings = Resources.ResourceStrings;

namespace CadTools
{
    /// <summary>
    /// All members are static, and the only fields are constants, so no state carries over between
    /// calls. Each public method reads its arguments or the active document afresh. WritePdfFile
    /// and PlotSelectionViaCommand take the Panel2 that SelectRegionInDrawing fills.
    /// </summary>
    public static class PlotHelpers
    {
        /// <summary>
        /// Layer names used when drawing the outline. ParsePreview also stamps PolygonLayerName as
        /// the preview's name, and the success message of DrawPointsInDrawing reports it.
        /// </summary>
        public const string PolygonLayerName = "CYLAVEL_PDF_POLIGONO";
        public const string VerticesLayerName = "CYLAVEL_PDF_VERTICES";
        public const string BoundaryLayerName = "CYLAVEL_PDF_ACOTADO";
        public const string TableLayerName = "CYLAVEL_PDF_TABLA";

        /// <summary>
        /// Returns the sheet size in millimetres as (width, height). Recognised names give fixed
        /// landscape sizes; anything else, including an empty string, falls back to 420 × 297, and
        /// null is read as "A3". HORIZONTAL keeps landscape, VERTICAL swaps to portrait, and any
        /// other value picks landscape when lengthM ≥ widthM, ties included. Example: "a2", "auto",
        /// 50, 80 gives 594 × 420 swapped to (420, 594).
        /// </summary>
        public static (double wmm, double hmm) PageSizeFor(string tamano, string orientacion, double lengthM, double widthM)
        {
            double w;
            double h;
            var ts = (tamano ?? "A3").Trim().ToUpperInvariant();
            if (ts == "A3")
            {
                w = 420.0;
                h = 297.0;
            }
            else if (ts == "A2")
            {
                w = 594.0;
                h = 420.0;
            }
            else if (ts == "A1")
            {
                w = 841.0;
                h = 594.0;
            }
            else if (ts == "A0")
            {
                w = 1189.0;
                h = 841.0;
            }
            else
            {
                w = 420.0;
                h = 297.0;
            }

            var ori = (orientacion ?? "AUTO").Trim().ToUpperInvariant();
            bool landscape;
            if (ori == "HORIZONTAL")
            {
                landscape = true;
            }
            else if (ori == "VERTICAL")
            {
                landscape = false;
            }
            else
            {
                landscape = lengthM >= widthM;
            }

            if (!landscape)
            {
                return (h, w);
            }

            return (w, h);
        }

        /// <summary>
        /// Reads a PDF without a PDF library. It searches the bytes for stream keywords, decodes
        /// each body and sorts decoded streams into ToUnicode maps or page content. It then turns
        /// the content into text lines and parses those lines for vertices. result is always
        /// assigned, with the path as title, even on failure. The method returns false only when
        /// the file is missing or an exception escapes; a readable PDF with no coordinates still
        /// returns true, with the explanation in mensaje.
        /// </summary>
        public static bool ImportPointFile(string filePath, out Node result, out string mensaje)
        {
            var info = new Node();
            info.SetTitle(filePath);
            result = info;
            mensaje = string.Empty;
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                mensaje = "PDF no encontrado.";
                return false;
            }

            try
            {
                var bytes = File.ReadAllBytes(filePath);
                // Decoding one byte per character keeps every index found in latin equal to a byte
                // offset in bytes. The loop below relies on this whenever it switches between the
                // string and the array.
                var latin = Utilities.GetLatin1Encoding().GetString(bytes);
                var streamStarts = Regex.Matches(latin, @"stream\r?\n");
                // The level is the number of stream openings followed by a line break, with a
                // floor of 1. The messages below report it as their first number.
                result.SetLevel(Math.Max(1, streamStarts.Count));
                var relatos = new List<string>();
                // One code-to-text map is shared by every font in the file; a later entry for the
                // same code replaces an earlier one.
                var cmap = new Dictionary<int, string>();

                // sp only moves forward, either past a non-stream match or past endstream after
                // each body, so the scan always ends.
                int sp = 0;
                while (sp < bytes.Length)
                {
                    var hit = latin.IndexOf("stream", sp, StringComparison.Ordinal);
                    if (hit < 0)
                    {
                        break;
                    }

                    // 6 is the length of "stream". The body starts after the CRLF, LF or lone CR
                    // that must follow the keyword.
                    var a = hit + 6;
                    if (a >= bytes.Length)
                    {
                        break;
                    }

                    var bodyStart = -1;
                    if (bytes[a] == 13 && a + 1 < bytes.Length && bytes[a + 1] == 10)
                    {
                        bodyStart = a + 2;
                    }
                    else if (bytes[a] == 10)
                    {
                        bodyStart = a + 1;
                    }
                    else if (bytes[a] == 13)
                    {
                        bodyStart = a + 1;
                    }

                    // Without a line break after the word it is not a stream keyword, so the
                    // search resumes right after it.
                    if (bodyStart < 0)
                    {
                        sp = a;
                        continue;
                    }

                    // A missing endstream ends the whole scan, so a truncated last stream is
                    // ignored.
                    var e = latin.IndexOf("endstream", bodyStart, StringComparison.Ordinal);
                    if (e < 0)
                    {
                        break;
                    }

                    var contentEnd = e;
                    // Line breaks just before endstream are not body data; trimming them keeps a
                    // compressed payload exact.
                    while (contentEnd > bodyStart && (bytes[contentEnd - 1] == 10 || bytes[contentEnd - 1] == 13))
                    {
                        contentEnd--;
                    }

                    // The stream dictionary is not parsed. Instead, the up to 500 characters
                    // before the keyword are searched for the filter and type names.
                    var prefix = latin.Substring(Math.Max(0, hit - 500), hit - Math.Max(0, hit - 500));
                    var flate = StringExtensions.ContainsWithComparison(prefix, "FlateDecode", StringComparison.OrdinalIgnoreCase);
                    // Cross-reference and object streams carry no page text and are skipped.
                    var xref = StringExtensions.ContainsWithComparison(prefix, "/XRef", StringComparison.OrdinalIgnoreCase)
                               || StringExtensions.ContainsWithComparison(prefix, "/Type /ObjStm", StringComparison.OrdinalIgnoreCase);
                    // 9 is the length of "endstream". Advancing here, before any continue below,
                    // guarantees progress.
                    sp = e + 9;
                    if (xref || contentEnd <= bodyStart)
                    {
                        continue;
                    }

                    // The payload is copied out of the file array so that inflation and decoding
                    // work on the body alone.
                    var payload = new byte[contentEnd - bodyStart];
                    Array.Copy(bytes, bodyStart, payload, 0, payload.Length);
                    // Compressed bodies that fail to inflate yield null and are dropped;
                    // uncompressed bodies are used as they are.
                    var decoded = flate ? TryFlateRaw(payload) : payload;
                    if (decoded == null || decoded.Length == 0)
                    {
                        continue;
                    }

                    var txt = Utilities.GetLatin1Encoding().GetString(decoded);
                    // A stream with bfchar or bfrange sections is taken as a ToUnicode map.
                    // Otherwise, a stream with BT and a Tj or TJ operator is kept as page content.
                    // Streams that match neither, such as fonts or images, are ignored.
                    if (StringExtensions.ContainsWithComparison(txt, "beginbfchar", StringComparison.Ordinal) ||
                        StringExtensions.ContainsWithComparison(txt, "beginbfrange", StringComparison.Ordinal))
                    {
                        ParseToUnicodeCMap(txt, cmap);
                    }
                    else if (StringExtensions.ContainsWithComparison(txt, "BT", StringComparison.Ordinal) &&
                             (StringExtensions.ContainsWithComparison(txt, "Tj", StringComparison.Ordinal) ||
                              StringExtensions.ContainsWithComparison(txt, "TJ", StringComparison.Ordinal)))
                    {
                        relatos.Add(txt);
                    }
                }

                // Content is converted only after the whole file has been scanned, so a map stored
                // after a content stream still applies to it. Each content stream contributes its
                // lines in file order, and blank results are left out.
                var sbv = new StringBuilder();
                foreach (var r in relatos)
                {
                    var tline = TextFromPdfContent(r, cmap);
                    if (!string.IsNullOrWhiteSpace(tline))
                    {
                        sbv.AppendLine(tline);
                    }
                }

                var raw = sbv.ToString();
                // The extracted text, the parsed vertices and the closed flag are all stored on
                // the result, whatever the outcome of parsing.
                result.SetKind(raw);
                var (vertices, cerrado) = ParsePointText(raw);
                result.SetChildren(vertices);
                result.SetVisible(cerrado);
                // Three outcomes give three tags: vertices were found; no text could be extracted
                // at all; or text exists but has no usable coordinates. In each case the tag is
                // also copied into mensaje.
                if (vertices.Count > 0)
                {
                    result.SetTag(string.Format("{0} hojas. {1} vértices con COORDS. {2}.",
                        result.GetLevel(), vertices.Count,
                        cerrado ? "Incluye plano léxico Polyline ENTITY/LAYER/POINTS" : "El PDF incluye resumen textual con puntos en coordenadas"));
                    mensaje = result.GetTag();
                }
                else if (string.IsNullOrWhiteSpace(raw))
                {
                    result.SetTag(string.Format(ResourceStrings.PdfNoTextFormat(), result.GetLevel()));
                    mensaje = result.GetTag();
                }
                else
                {
                    result.SetTag(string.Format("El PDF no se pudo leer porque en lugar de coordenadas incrustó objetos/objetosstream. " +
                                                "Solución: use ACCARTO o exporte reducido desde Autodesk Viewer con la marca 'COORDS' en cada vértice.",
                        result.GetLevel()));
                    mensaje = result.GetTag();
                }

                return true;
            }
            catch (Exception ex)
            {
                mensaje = "Error al leer el PDF: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Entry point for pasted text. A null text is treated as empty, which gives an empty list
        /// with cerrado set to true.
        /// </summary>
        public static List<Frame> ParsePoints(string texto, out bool cerrado)
        {
            var (lista, esCerrado) = ParsePointText(texto ?? string.Empty);
            cerrado = esCerrado;
            return lista;
        }

        /// <summary>
        /// Skips the two zlib header bytes and inflates the rest as a raw deflate stream; the
        /// trailing checksum is never verified. Input of two bytes or fewer, or any decompression
        /// failure, returns null.
        /// </summary>
        private static byte[] TryFlateRaw(byte[] data)
        {
            try
            {
                if (data.Length > 2)
                {
                    using (var input = new MemoryStream(data, 2, data.Length - 2))
                    using (var inflater = new DeflateStream(input, CompressionMode.Decompress))
                    using (var output = new MemoryStream())
                    {
                        inflater.CopyTo(output);
                        return output.ToArray();
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Fills into from bfchar pairs &lt;code&gt;&lt;text&gt;, then from bfrange triples
        /// &lt;first&gt;&lt;last&gt;&lt;start&gt;, mapping each code in the range to the start code
        /// plus the offset. Example: &lt;0041&gt;&lt;0043&gt;&lt;0061&gt; maps 0x41, 0x42 and 0x43
        /// to "a", "b" and "c". Ranges that run backwards or span more than 257 codes are skipped.
        /// </summary>
        private static void ParseToUnicodeCMap(string c, Dictionary<int, string> into)
        {
            try
            {
                foreach (Match m in Regex.Matches(c, @"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>"))
                {
                    // The source code is read as one integer however many hex digits it has; the
                    // target goes through StrategyHexFromPdf.
                    var cod = Convert.ToInt32(m.Groups[1].Value, 16);
                    var hexVal = StrategyHexFromPdf(m.Groups[2].Value);
                    if (!string.IsNullOrEmpty(hexVal))
                    {
                        into[cod] = hexVal;
                    }
                }

                // This pass runs after the pair pass. Its entries therefore replace whatever the
                // pair pattern produced from the first two values of each range line.
                foreach (Match m in Regex.Matches(c, @"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>"))
                {
                    var ini = Convert.ToInt32(m.Groups[1].Value, 16);
                    var fin = Convert.ToInt32(m.Groups[2].Value, 16);
                    var ini2 = Convert.ToInt32(m.Groups[3].Value, 16);
                    if (fin < ini || fin - ini > 256)
                    {
                        continue;
                    }

                    for (var m0 = 0; m0 <= fin - ini; m0++)
                    {
                        // char.ConvertFromUtf32 throws for surrogate or out-of-range values. The
                        // catch below then ends the parse, and entries already stored are kept.
                        into[ini + m0] = char.ConvertFromUtf32(ini2 + m0);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns a hex target into text. An odd digit count gets a leading zero. Two or more whole
        /// byte pairs are read as UTF-16 big-endian, and a single byte goes through the one-byte
        /// encoding. Examples: "0041" gives "A", "41" gives "A", and "00410042" gives "AB".
        /// </summary>
        private static string StrategyHexFromPdf(string hx)
        {
            if (hx.Length % 2 != 0)
            {
                hx = "0" + hx;
            }

            var b = new byte[hx.Length / 2];
            for (var i = 0; i < b.Length; i++)
            {
                b[i] = Convert.ToByte(hx.Substring(i * 2, 2), 16);
            }

            if (b.Length >= 2 && b.Length % 2 == 0)
            {
                return Encoding.BigEndianUnicode.GetString(b);
            }

            return Utilities.GetLatin1Encoding().GetString(b);
        }

        /// <summary>
        /// Resolves PDF literal-string escapes in text already cut out between the outer
        /// parentheses. A backslash before a line break is a continuation and adds nothing. \n, \r,
        /// \t, \b, \f, \(, \) and \\ give their characters. One to three octal digits give one
        /// character code, for example \101 gives 65, which is 'A'. Any other escaped character is
        /// kept without its backslash, and a lone backslash at the very end is kept as is.
        /// </summary>
        private static string Unescape(string inner)
        {
            var sb = new StringBuilder(inner.Length);
            for (var i = 0; i < inner.Length; i++)
            {
                var k = inner[i];
                if (k == '\\' && i + 1 < inner.Length)
                {
                    var n = inner[++i];
                    switch (n)
                    {
                        case '\n': continue;

                        case 'n': sb.Append('\n'); continue;
                        case 'r': sb.Append('\r'); continue;
                        case 't': sb.Append('\t'); continue;
                        case 'b': sb.Append('\b'); continue;
                        case 'f': sb.Append('\f'); continue;
                        case '(': sb.Append('('); continue;
                        case ')': sb.Append(')'); continue;
                        case '\\': sb.Append('\\'); continue;
                        // A backslash followed by CR or CRLF is also a continuation; the LF of a
                        // CRLF pair is consumed so it does not reappear.
                        case '\r':
                            if (i + 1 < inner.Length && inner[i + 1] == '\n')
                            {
                                i++;
                            }

                            continue;
                        default:
                            // Octal escapes take at most three digits, so \1012 yields 'A'
                            // followed by the literal '2'.
                            if (n >= '0' && n <= '7')
                            {
                                var g = n.ToString();
                                if (i + 1 < inner.Length && inner[i + 1] >= '0' && inner[i + 1] <= '7')
                                {
                                    g += inner[++i];
                                }

                                if (i + 1 < inner.Length && inner[i + 1] >= '0' && inner[i + 1] <= '7')
                                {
                                    g += inner[++i];
                                }

                                sb.Append((char)Convert.ToInt32(g, 8));
                                continue;
                            }

                            sb.Append(n);
                            continue;
                    }
                }

                sb.Append(k);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Decodes a hex string operand. Non-hex characters such as spaces are dropped, and an odd
        /// digit count is padded with a trailing 0. With a map present and a length divisible by
        /// four, two-byte codes are tried first. That reading is kept when at least one code, and
        /// at least half of the codes by integer division, were in the map; for example, 3 codes
        /// need 1 hit. Otherwise the string is read as one-byte codes.
        /// </summary>
        private static string HexCadenaIfSmall(string data, Dictionary<int, string> cmap)
        {
            var p = new StringBuilder(data.Length);
            foreach (var ch in data)
            {
                if ((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F'))
                {
                    p.Append(ch);
                }
            }

            var h = p.ToString();
            // An empty or all-whitespace hex string yields empty text, which the show operators
            // then ignore.
            if (h.Length == 0)
            {
                return string.Empty;
            }

            if (h.Length % 2 != 0)
            {
                h += "0";
            }

            if (cmap.Count > 0 && h.Length >= 4 && h.Length % 4 == 0)
            {
                var sb = new StringBuilder();
                var found = 0;
                var t = h.Length / 4;
                for (var i = 0; i < h.Length; i += 4)
                {
                    var code = Convert.ToInt32(h.Substring(i, 4), 16);
                    string gl;
                    if (cmap.TryGetValue(code, out gl))
                    {
                        sb.Append(gl);
                        found++;
                        continue;
                    }

                    // In the two-byte reading, unmapped codes survive only as printable ASCII; all
                    // others are dropped.
                    if (code >= 32 && code <= 126)
                    {
                        sb.Append((char)code);
                    }
                }

                if (found >= 1 && found >= t / 2)
                {
                    return sb.ToString();
                }
            }

            // One-byte fallback: each byte uses the map when it has an entry, or else becomes its
            // own character when between 32 and 255; control bytes are dropped.
            var o = new StringBuilder();
            for (var i = 0; i < h.Length; i += 2)
            {
                var co = Convert.ToInt32(h.Substring(i, 2), 16);
                string gl;
                if (cmap.TryGetValue(co, out gl))
                {
                    o.Append(gl);
                }
                else if (co >= 32 && co <= 255)
                {
                    o.Append((char)co);
                }
            }

            return o.ToString();
        }

        /// <summary>
        /// A small tokenizer over one content stream. It tracks the current text position and
        /// records each shown string with its x and y. Operands wait for their operator: numbers in
        /// nums (the last 12 only), the latest string in sc, and an open array's strings in arrp.
        /// The recorded strings are finally grouped into rows of similar y and joined top to bottom
        /// and left to right, giving one output line per visual row.
        /// </summary>
        private static string TextFromPdfContent(string g, Dictionary<int, string> cmap)
        {
            var a = new List<(double x, double y, string s)>();
            double tx = 0;
            double ty = 0;
            // fs works as the line leading. T*, ' and " move down by it, TL sets it, and TD sets
            // it from its vertical offset. It starts at 12.
            double fs = 12.0;
            var i = 0;
            var n = g.Length;
            var nums = new List<double>();
            string sc = null;
            List<string> arrp = null;
            while (i < n)
            {
                var c = g[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }

                // A comment runs to the end of the line and is skipped.
                if (c == '%')
                {
                    for (; i < n && g[i] != '\n' && g[i] != '\r'; i++)
                    {
                    }

                    continue;
                }

                // Balanced nested parentheses belong to the string. Escaped characters are copied
                // with their backslash, so Unescape can resolve them and an escaped parenthesis
                // does not change the depth.
                if (c == '(')
                {
                    var dep = 1;
                    i++;
                    var bld = new StringBuilder();
                    while (i < n && dep > 0)
                    {
                        var k = g[i];
                        if (k == '\\' && i + 1 < n)
                        {
                            bld.Append(k);
                            bld.Append(g[i + 1]);
                            i += 2;
                            continue;
                        }

                        if (k == '(')
                        {
                            dep++;
                        }
                        else if (k == ')')
                        {
                            dep--;
                            if (dep == 0)
                            {
                                i++;
                                break;
                            }
                        }

                        bld.Append(k);
                        i++;
                    }

                    var unw = Unescape(bld.ToString());
                    // Inside a TJ array the string is collected; outside one, it waits in sc for
                    // Tj, ' or ".
                    if (arrp != null)
                    {
                        arrp.Add(unw);
                    }
                    else
                    {
                        sc = unw;
                    }

                    continue;
                }

                if (c == '<')
                {
                    // << opens a dictionary, not a hex string, so both characters are skipped and
                    // its contents go through the generic token path. The closing > characters are
                    // skipped one by one as empty tokens.
                    if (i + 1 < n && g[i + 1] == '<')
                    {
                        i += 2;
                        continue;
                    }

                    // An unclosed hex string ends the scan of this stream; positions recorded so
                    // far are still used.
                    var en = g.IndexOf('>', i + 1);
                    if (en < 0)
                    {
                        break;
                    }

                    var ubn = HexCadenaIfSmall(g.Substring(i + 1, en - i - 1), cmap);
                    if (arrp != null)
                    {
                        arrp.Add(ubn);
                    }
                    else
                    {
                        sc = ubn;
                    }

                    i = en + 1;
                    continue;
                }

                // [ starts collecting strings for TJ. ] only advances, so the array stays open
                // until TJ consumes it or BT/ET resets it.
                if (c == '[')
                {
                    arrp = new List<string>();
                    i++;
                    continue;
                }

                if (c == ']')
                {
                    i++;
                    continue;
                }

                // Any other run of non-delimiter characters is a token, either a number or an
                // operator name. A lone delimiter not handled above is skipped.
                var tk0 = i;
                while (i < n && !char.IsWhiteSpace(g[i]) && !StringExtensions.ContainsChar("()[]<>%", g[i]))
                {
                    i++;
                }

                if (i == tk0)
                {
                    i++;
                    continue;
                }

                var s = g.Substring(tk0, i - tk0);
                double u;
                if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out u))
                {
                    // Inside TJ arrays, numbers are spacing adjustments in thousandths of a text
                    // unit, and a value below -120 is treated as a word gap. Example:
                    // [(LOTE)-250(A)] TJ yields "LOTE A", while -50 in its place yields "LOTEA".
                    if (arrp != null)
                    {
                        if (u < -120)
                        {
                            arrp.Add(" ");
                        }
                    }
                    else
                    {
                        nums.Add(u);
                        // Only the last 12 operands are kept, which is enough for the six that Tm
                        // needs.
                        if (nums.Count > 12)
                        {
                            nums.RemoveAt(0);
                        }
                    }

                    continue;
                }

                // Every recognised operator consumes the pending operands, and unknown operators
                // such as Tf simply clear them.
                switch (s)
                {
                    // BT resets the position to the origin and drops any pending string or array,
                    // so text objects do not leak state into each other.
                    case "BT":
                        tx = 0;
                        ty = 0;
                        nums.Clear();
                        sc = null;
                        arrp = null;
                        continue;
                    case "ET":
                        nums.Clear();
                        sc = null;
                        arrp = null;
                        continue;
                    // Only the last two matrix entries, the translation, are used. Scale and
                    // rotation are ignored, so positions stay in the stream's own units.
                    case "Tm":
                        if (nums.Count >= 6)
                        {
                            tx = nums[nums.Count - 2];
                            ty = nums[nums.Count - 1];
                        }

                        nums.Clear();
                        continue;
                    // Td and TD move relative to the current position. TD with a vertical move
                    // also sets the leading to the negated offset. Example: 0 -14 TD moves down 14
                    // and sets fs to 14.
                    case "Td":
                    case "TD":
                        if (nums.Count >= 2)
                        {
                            var ax = nums[nums.Count - 2];
                            var by = nums[nums.Count - 1];
                            tx += ax;
                            ty += by;
                            if (s == "TD" && Math.Abs(by) > 0.1)
                            {
                                fs = -by;
                            }
                        }

                        nums.Clear();
                        continue;
                    case "TL":
                        if (nums.Count >= 1)
                        {
                            fs = nums[nums.Count - 1];
                        }

                        nums.Clear();
                        continue;
                    // T* moves to the next line by the current leading without showing text.
                    case "T*":
                        ty -= fs;
                        nums.Clear();
                        continue;
                    // ' and " first move down one line. The string is then recorded at the current
                    // point, and x advances by 4 units per character as a rough width, so later
                    // strings on the same line record larger x values.
                    case "Tj":
                    case "'":
                    case "\"":
                        if (s != "Tj")
                        {
                            ty -= fs;
                        }

                        if (!string.IsNullOrWhiteSpace(sc))
                        {
                            a.Add((tx, ty, sc.Trim()));
                            tx += sc.Length * 4.0;
                        }

                        sc = null;
                        nums.Clear();
                        continue;
                    // The array's strings, with any inserted gap spaces, are joined and recorded
                    // as one item, and x advances the same rough way.
                    case "TJ":
                        if (arrp != null && arrp.Count > 0)
                        {
                            var t = string.Concat(arrp).Trim();
                            if (!string.IsNullOrWhiteSpace(t))
                            {
                                a.Add((tx, ty, t));
                                tx += t.Length * 4.0;
                            }
                        }

                        arrp = null;
                        nums.Clear();
                        continue;
                    default:
                        nums.Clear();
                        break;
                }
            }

            // A stream with no shown text contributes nothing to the import.
            if (a.Count == 0)
            {
                return string.Empty;
            }

            // Items within 3.2 units of height compare by x; otherwise higher y comes first, since
            // PDF y grows upward.
            a.Sort((b, j) =>
            {
                var r = j.Item2.CompareTo(b.Item2);
                if (Math.Abs(b.Item2 - j.Item2) <= 3.2)
                {
                    return b.Item1.CompareTo(j.Item1);
                }

                return r;
            });
            // Each item joins the first row whose first item lies within 3.2 of its y, or else
            // opens a new row. Example: strings at y 700.0, 698.5 and 690.0 give two rows, the
            // first holding the two upper strings.
            var rows = new List<List<(double x, double y, string s)>>();
            foreach (var t in a)
            {
                var g2 = rows.FirstOrDefault(f => Math.Abs(f[0].Item2 - t.Item2) <= 3.2);
                if (g2 == null)
                {
                    g2 = new List<(double x, double y, string s)>();
                    rows.Add(g2);
                }

                g2.Add(t);
            }

            // Rows are ordered by the y of their first item, top first, and each row is then
            // ordered by x before its strings are joined with single spaces.
            rows.Sort((b, j) => j[0].Item2.CompareTo(b[0].Item2));
            var o2 = new StringBuilder();
            foreach (var r in rows)
            {
                r.Sort((b, j) => b.Item1.CompareTo(j.Item1));
                o2.AppendLine(string.Join(" ", r.Select(x => x.s)));
            }

            return o2.ToString();
        }

        /// <summary>
        /// Scans text line by line for vertices. A line with one value between 100000 and 900000
        /// and another between 1000000 and 10000000 becomes a strong vertex. Failing that, a
        /// labelled line with at least two decimal numbers becomes a fallback point. With two or
        /// more strong vertices those win and the result is marked closed; otherwise the fallback
        /// list is returned with closed false. Empty text gives an empty list marked closed.
        /// </summary>
        private static (List<Frame> points, bool closed) ParsePointText(string texto)
        {
            var vertices = new List<Frame>();
            var antPt = new List<Frame>();
            if (string.IsNullOrWhiteSpace(texto))
            {
                return (vertices, true);
            }

            // Empty lines are dropped by the split, so CRLF, LF and CR endings all work.
            var lineas = texto.Split(new[] {'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries);
            // Only numbers written with a decimal point are collected, so plain integers on a line
            // never count as coordinates.
            var rx = new Regex(@"-?\d+\.\d+", RegexOptions.Compiled);
            var rxN = new Regex(@"^\s*([\w\.\-]+)\s+", RegexOptions.Compiled);
            foreach (var ln in lineas)
            {
                var t = ln.Trim();
                // Lines under five characters cannot hold two decimal numbers and are skipped.
                if (t.Length < 5)
                {
                    continue;
                }

                var up = t.ToUpperInvariant();
                // Lines naming a UTM zone, titles starting with CUADRO, scale lines and lines with
                // "N° " are skipped even when they hold numbers.
                if (up.Contains("UTM") && up.Contains("ZONA"))
                {
                    continue;
                }

                if (up.StartsWith("CUADRO") || up.Contains("ESCALA") || up.Contains("N° "))
                {
                    continue;
                }

                var vals = new List<double>();
                foreach (Match m in rx.Matches(t))
                {
                    if (double.TryParse(m.Value.Replace(",", string.Empty), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                    {
                        vals.Add(v);
                    }
                }

                // Lines need at least two decimal values to be considered at all.
                if (vals.Count < 2)
                {
                    continue;
                }

                // A label is taken only when the trimmed line starts with a token of letters,
                // digits, dots and dashes followed by whitespace, and that token is at most five
                // characters long and neither NORTE nor ESTE.
                var lab = string.Empty;
                var mt = rxN.Match(t);
                if (mt.Success)
                {
                    var clv = mt.Groups[1].Value.Trim();
                    if (clv.Length <= 5 && !clv.Equals("NORTE", StringComparison.OrdinalIgnoreCase) && !clv.Equals("ESTE", StringComparison.OrdinalIgnoreCase))
                    {
                        lab = clv.ToUpperInvariant();
                    }
                }

                // The first value in 100000–900000 becomes x, and the first other value in
                // 1000000–10000000 becomes y, whatever their order on the line.
                double? x = null;
                double? y = null;
                double rot = 0;
                var iN = -1;
                var iE = -1;
                for (var k = 0; k < vals.Count; k++)
                {
                    var av = vals[k];
                    if (!x.HasValue && av >= 100000 && av <= 900000)
                    {
                        x = av;
                        iN = k;
                        continue;
                    }

                    if (!y.HasValue && av >= 1000000 && av <= 10000000)
                    {
                        y = av;
                        iE = k;
                    }
                }

                if (x.HasValue && y.HasValue)
                {
                    // The value right after the later of the two coordinates becomes the third
                    // value, stored with SetDepth, when it lies in −500…7000; otherwise the third
                    // value is 0. Example: "512345.678 8654321.123 12.5" gives x 512345.678, y
                    // 8654321.123 and third value 12.5.
                    var last = Math.Max(iN, iE) + 1;
                    if (last < vals.Count && vals[last] >= -500 && vals[last] <= 7000)
                    {
                        rot = vals[last];
                    }

                    // Without a label, strong vertices are named by position, V1, V2 and so on.
                    var id = string.IsNullOrWhiteSpace(lab) ? "V" + (vertices.Count + 1).ToString(CultureInfo.InvariantCulture) : lab;
                    var punto = new Frame();
                    punto.SetLabel(id);
                    punto.SetWidth(x.Value);
                    punto.SetHeight(y.Value);
                    punto.SetDepth(rot);
                    vertices.Add(punto);
                    continue;
                }

                // For the fallback, whole numbers under 50 are removed. The last two remaining
                // values become x and y. With three or more values, if the last is under 6500 in
                // magnitude and the two before it both exceed 10, the last three become x, y and
                // the third value. Example: values 12.0, 100.25, 200.5 lose 12.0 and give x
                // 100.25, y 200.5.
                var nums = vals.Where(v => Math.Abs(v - Math.Truncate(v)) > 0.000001 || Math.Abs(v) >= 50).ToList();
                if (nums.Count >= 2 && !string.IsNullOrWhiteSpace(lab))
                {
                    var e0 = nums[nums.Count - 2];
                    var n0 = nums[nums.Count - 1];
                    var g = 0.0;
                    if (nums.Count >= 3 && Math.Abs(nums[nums.Count - 1]) < 6500 &&
                        Math.Abs(nums[nums.Count - 3]) > 10 && Math.Abs(nums[nums.Count - 2]) > 10)
                    {
                        e0 = nums[nums.Count - 3];
                        n0 = nums[nums.Count - 2];
                        g = nums[nums.Count - 1];
                    }

                    var punto = new Frame();
                    punto.SetLabel(lab);
                    punto.SetWidth(e0);
                    punto.SetHeight(n0);
                    punto.SetDepth(g);
                    antPt.Add(punto);
                }
            }

            // The closed flag reflects only which list was chosen, not whether the points actually
            // close.
            var lista = vertices.Count >= 2 ? vertices : antPt;
            var cerrado = vertices.Count >= 2;
            // When more than three points remain and the last lies within 0.005 of the first, the
            // last is a repeated closing point and is dropped. A five-line listing that ends on
            // its start therefore gives four vertices.
            if (lista.Count > 3)
            {
                var p0 = lista[0];
                var p1 = lista[lista.Count - 1];
                var dx = p0.GetWidth() - p1.GetWidth();
                var dy = p0.GetHeight() - p1.GetHeight();
                if (Math.Sqrt(dx * dx + dy * dy) < 0.005)
                {
                    lista.RemoveAt(lista.Count - 1);
                }
            }

            return (lista, cerrado);
        }

        /// <summary>
        /// Builds the summary used for drawing and tables: the points with the third value as Z,
        /// the area via SetLength, the perimeter via SetRadius and the plain vertex average via
        /// SetOrigin, named after the polygon layer. Area comes from the shoelace sum and only when
        /// closed with at least three points. Open lists sum one segment fewer. Example: closed
        /// (0,0),(10,0),(10,10),(0,10) gives area 100, perimeter 40, origin (5,5).
        /// </summary>
        public static GeometryEntry ParsePreview(List<Frame> pts, bool cerrado)
        {
            var v = pts.Select(p => new Point3d(p.GetWidth(), p.GetHeight(), p.GetDepth())).ToList();
            var perim = 0.0;
            var area = 0.0;
            double cx = 0;
            double cy = 0;
            if (v.Count >= 2)
            {
                // Closed outlines add the side from the last point back to the first, through the
                // modulo index; with fewer than two points all three values stay 0.
                var nSeg = cerrado && v.Count >= 3 ? v.Count : v.Count - 1;
                for (var i = 0; i < nSeg; i++)
                {
                    var a = v[i];
                    var b = v[(i + 1) % v.Count];
                    perim += Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                    if (cerrado && v.Count >= 3)
                    {
                        area += (a.X * b.Y - b.X * a.Y) * 0.5;
                    }
                }

                // The absolute value makes the area independent of clockwise or counterclockwise
                // vertex order.
                area = Math.Abs(area);
                foreach (var vv in v)
                {
                    cx += vv.X;
                    cy += vv.Y;
                }

                // The origin is the mean of the vertices, not the area centroid; it is used only
                // as an inside reference point for placing labels.
                cx /= v.Count;
                cy /= v.Count;
            }

            var preview = new GeometryEntry();
            preview.SetPoints(v);
            preview.SetClosed(cerrado && v.Count >= 3);
            preview.SetName(PolygonLayerName);
            preview.SetLength(area);
            preview.SetRadius(perim);
            preview.SetOrigin(new Point3d(cx, cy, 0));
            return preview;
        }

        /// <summary>
        /// Draws the outline into model space in one transaction: a polyline, optional vertex dots
        /// and labels, optional side lengths and an optional area block, then zooms to the points.
        /// All sizes derive from one unit u. It returns false with a message when fewer than two
        /// points are given, no document is active, or a step throws. A throw before Commit leaves
        /// the transaction uncommitted, so nothing is added.
        /// </summary>
        public static bool DrawPointsInDrawing(
            List<Frame> pts,
            bool cerrado,
            bool incluirVertices,
            bool incluirCotas,
            bool numerarInterior,
            out string msg)
        {
            msg = string.Empty;
            if (pts == null || pts.Count < 2)
            {
                msg = "Se requieren al menos dos vértices.";
                return false;
            }

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                msg = "No hay documento activo de AutoCAD.";
                return false;
            }

            try
            {
                var prev = ParsePreview(pts, cerrado);
                var minX = pts.Min(p => p.GetWidth());
                var maxX = pts.Max(p => p.GetWidth());
                var minY = pts.Min(p => p.GetHeight());
                var maxY = pts.Max(p => p.GetHeight());
                // u scales with the diagonal of the bounding box: 1.2% of it, with the diagonal
                // floored at 5 and the result clamped to 0.25…3.2. Examples: a diagonal of 100
                // gives 1.2, 10 gives 0.25, and 1000 gives 3.2.
                var ext = Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY));
                var u = Utilities.Clamp(Math.Max(5.0, ext) * 0.012, 0.25, 3.2);
                using (doc.LockDocument())
                {
                    var db = doc.Database;
                    var ed = doc.Editor;
                    // Switching to the Model layout makes the final view change and regen apply to
                    // model space, where the entities are appended.
                    if (!LayoutManager.Current.CurrentLayout.Equals("Model", StringComparison.OrdinalIgnoreCase))
                    {
                        LayoutManager.Current.CurrentLayout = "Model";
                    }

                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        // The three layers are created if missing, with colour indices 3, 1 and 5,
                        // and ApplyCwLayerFilter then runs on the database.
                        LayerFilterTools.GetOrCreateLayer(db, tr, PolygonLayerName, 3, true);
                        LayerFilterTools.GetOrCreateLayer(db, tr, VerticesLayerName, 1, true);
                        LayerFilterTools.GetOrCreateLayer(db, tr, BoundaryLayerName, 5, true);
                        LayerFilterTools.ApplyCwLayerFilter(db);
                        // A null style id leaves the texts on their database default style, as the
                        // checks below show.
                        var textId = StandardsManager.EnsureTextStyle(db, tr, "CW_PDF_TEXTO", "Standard", true, false);
                        var annotId = StandardsManager.EnsureTextStyle(db, tr, "CW_PDF_COTAS", "Standard", false, false);
                        var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                        // Closed follows the preview, which requires the closed flag and at least
                        // three points. All bulges and widths are zero, so every side is straight.
                        var fig = new Polyline(pts.Count)
                                  {
                                      Closed = prev.IsClosed()
                                  };
                        fig.Layer = PolygonLayerName;
                        fig.Color = Color.FromRgb(12, 42, 92);
                        for (var i = 0; i < pts.Count; i++)
                        {
                            fig.AddVertexAt(i, new Point2d(pts[i].GetWidth(), pts[i].GetHeight()), 0, 0, 0);
                        }

                        space.AppendEntity(fig);
                        tr.AddNewlyCreatedDBObject(fig, true);
                        // The vertex mean serves as the inside reference point for pushing labels
                        // outward.
                        var center = prev.Origin();
                        var count = pts.Count;
                        for (var i = 0; i < count; i++)
                        {
                            var p = pts[i];
                            var v = new Point3d(p.GetWidth(), p.GetHeight(), 0);
                            if (incluirVertices)
                            {
                                // The dot radius is 0.28u, in colour 1 on the vertices layer.
                                var dot = new Circle(v, Vector3d.ZAxis, u * 0.28) {Layer = VerticesLayerName, ColorIndex = 1};
                                space.AppendEntity(dot);
                                tr.AddNewlyCreatedDBObject(dot, true);
                                // Labels are pushed outward along the line from the vertex mean
                                // through the vertex, 1.35u beyond the vertex. le has a tiny
                                // floor, so a vertex lying on the mean causes no division by zero,
                                // and its label then sits on the vertex.
                                var dx = v.X - center.X;
                                var dy = v.Y - center.Y;
                                var le = Math.Max(0.000001, Math.Sqrt(dx * dx + dy * dy));
                                var al = new Point3d(v.X + (dx / le) * u * 1.35, v.Y + (dy / le) * u * 1.35, 0);
                                var t = new DBText();
                                t.SetDatabaseDefaults(db);
                                t.Position = al;
                                t.HorizontalMode = TextHorizontalMode.TextCenter;
                                t.VerticalMode = TextVerticalMode.TextVerticalMid;
                                t.AlignmentPoint = al;
                                t.Height = u;
                                t.Layer = VerticesLayerName;
                                t.ColorIndex = 1;
                                if (!textId.IsNull)
                                {
                                    t.TextStyleId = textId;
                                }

                                // Unnamed points are numbered by position, V1, V2 and so on.
                                t.TextString = string.IsNullOrWhiteSpace(p.GetLabel()) ? "V" + (i + 1).ToString() : p.GetLabel();
                                space.AppendEntity(t);
                                tr.AddNewlyCreatedDBObject(t, true);
                                // AdjustAlignment recomputes the position from the alignment point
                                // for centred text. A failure is ignored and the text stays where
                                // it was set.
                                try
                                {
                                    t.AdjustAlignment(db);
                                }
                                catch
                                {
                                }
                            }

                            // Sides run from each vertex to the next. On open outlines the side
                            // from the last vertex back to the first is left out, and sides
                            // shorter than 0.0001 get no label.
                            if (incluirCotas && (prev.IsClosed() || i < count - 1))
                            {
                                var b = pts[(i + 1) % count];
                                var dxS = b.GetWidth() - p.GetWidth();
                                var dyS = b.GetHeight() - p.GetHeight();
                                var L = Math.Sqrt(dxS * dxS + dyS * dyS);
                                if (L <= 0.0001)
                                {
                                    continue;
                                }

                                // The angle is folded into −90°…90° so the text never reads upside
                                // down. Example: a side pointing west at 180° gets rotation 0.
                                var ang = Math.Atan2(dyS, dxS);
                                if (ang > Math.PI / 2)
                                {
                                    ang -= Math.PI;
                                }
                                else if (ang < -Math.PI / 2)
                                {
                                    ang += Math.PI;
                                }

                                // (nx, ny) is the unit left normal of the side. Whichever of
                                // midpoint plus normal and midpoint minus normal lies farther from
                                // the vertex mean is kept, so the length lands outside the
                                // outline, 1.1u from the side.
                                var nx = -dyS / L;
                                var ny = dxS / L;
                                var mx = (p.GetWidth() + b.GetWidth()) * 0.5;
                                var my = (p.GetHeight() + b.GetHeight()) * 0.5;
                                if ((mx + nx - center.X) * (mx + nx - center.X) + (my + ny - center.Y) * (my + ny - center.Y) <
                                    (mx - nx - center.X) * (mx - nx - center.X) + (my - ny - center.Y) * (my - ny - center.Y))
                                {
                                    nx = -nx;
                                    ny = -ny;
                                }

                                var pb = new Point3d(mx + nx * u * 1.1, my + ny * u * 1.1, 0);
                                var d = new DBText();
                                d.SetDatabaseDefaults(db);
                                d.Position = pb;
                                d.HorizontalMode = TextHorizontalMode.TextCenter;
                                d.VerticalMode = TextVerticalMode.TextVerticalMid;
                                d.AlignmentPoint = pb;
                                d.Rotation = ang;
                                // Lengths are slightly smaller than vertex labels (0.85u) and sit
                                // on the boundary layer in colour 5.
                                d.Height = u * 0.85;
                                d.Layer = BoundaryLayerName;
                                d.ColorIndex = 5;
                                if (!annotId.IsNull)
                                {
                                    d.TextStyleId = annotId;
                                }

                                // Lengths show three decimals with a dot separator, whatever the
                                // user's culture.
                                d.TextString = L.ToString("F3", CultureInfo.InvariantCulture);
                                space.AppendEntity(d);
                                tr.AddNewlyCreatedDBObject(d, true);
                                try
                                {
                                    d.AdjustAlignment(db);
                                }
                                catch
                                {
                                }
                            }
                        }

                        // The area block needs a closed outline with at least three points. Its
                        // centre, rotation and usable width and height come from
                        // LotTools.ComputeLotFrame. Text height is the smallest of 1.05u, 72% of
                        // the width over 14 and 68% of the height over 4.2, clamped to 0.15…1.05u.
                        // Example: u 1.2, width 20, height 8 gives min(1.26, 1.029, 1.295) =
                        // 1.029.
                        if (numerarInterior && prev.IsClosed() && pts.Count >= 3)
                        {
                            var (c, maxW, maxH, rotM) = LotTools.ComputeLotFrame(pts.Select(v => new Point2d(v.GetWidth(), v.GetHeight())).ToList(),
                                new Extents3d(new Point3d(minX, minY, 0), new Point3d(maxX, maxY, 0)));
                            var textH = Utilities.Clamp(Math.Min(u * 1.05, Math.Min(maxW * 0.72 / 14.0, maxH * 0.68 / 4.2)), 0.15, u * 1.05);

                            var m = new MText
                                    {
                                        Location = c,
                                        Rotation = rotM,
                                        Width = 0,
                                        Attachment = AttachmentPoint.MiddleCenter,
                                        TextHeight = textH
                                    };
                            m.Layer = BoundaryLayerName;
                            m.Color = Color.FromRgb(12, 42, 92);
                            // Length holds the area and Radius the perimeter, as set in
                            // ParsePreview. Dividing the area by 10000 gives hectares when the
                            // units are metres, and \P is the MText paragraph break.
                            m.Contents = string.Format(CultureInfo.InvariantCulture,
                                "CONTORNO\\PÁREA: {0:F4} m²\\P{1:F4} ha\\P{2:F2} m",
                                prev.Length(),
                                prev.Length() / 10000.0,
                                prev.Radius()
                            );
                            if (!textId.IsNull)
                            {
                                m.TextStyleId = textId;
                            }

                            space.AppendEntity(m);
                            tr.AddNewlyCreatedDBObject(m, true);
                        }

                        tr.Commit();
                        // After committing, the view looks straight down with no twist and is
                        // centred on the points' box, at 1.45 times its size and at least 15 units
                        // each way.
                        using (var vt = ed.GetCurrentView())
                        {
                            vt.Target = Point3d.Origin;
                            vt.ViewDirection = Vector3d.ZAxis;
                            vt.ViewTwist = 0;
                            vt.CenterPoint = new Point2d((minX + maxX) * 0.5, (minY + maxY) * 0.5);
                            vt.Width = Math.Max(15.0, (maxX - minX) * 1.45);
                            vt.Height = Math.Max(15.0, (maxY - minY) * 1.45);
                            ed.SetCurrentView(vt);
                        }

                        ed.Regen();
                    }
                }

                // The message reports area only for closed outlines; open ones report the vertex
                // count and perimeter.
                msg = prev.IsClosed()
                    ? string.Format("Se dibujó en capa {0}: {1} vértices, área {2:F4} m², perímetro {3:F2} m.", PolygonLayerName, pts.Count, prev.Length(), prev.Radius())
                    : string.Format("Se dibujó polilínea abierta en capa {0}: {1} vértices, perímetro {2:F2} m.", PolygonLayerName, pts.Count, prev.Radius());
                return true;
            }
            catch (Exception ex)
            {
                msg = "Error al crear la polilínea en CAD: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Draws a coordinate table, not a file. It loads the report settings, fills the owner and
        /// description with defaults when blank, and sets fixed column and unit labels. It turns
        /// off the elevation, bearing, distance and angle columns and CSV export, and asks for
        /// drawing in model space. It then hands the preview to PolygonReport.DrawTable and returns
        /// that call's result and message.
        /// </summary>
        public static bool PlotPointsToPdf(List<Frame> pts, bool cerrado, string nombrePropietario, string paragrafo, out string msg)
        {
            msg = string.Empty;
            if (pts == null || pts.Count < 2)
            {
                msg = "No hay vértices validados para tabular (mínimo 2 puntos).";
                return false;
            }

            var prev = ParsePreview(pts, cerrado);
            var settings = PolygonReport.LoadSettings();
            settings.SetOwner(string.IsNullOrWhiteSpace(nombrePropietario) ? "PROPIETARIO" : nombrePropietario);
            settings.SetDescription(string.IsNullOrWhiteSpace(paragrafo) ? "CONTORNO CW PLAN" : paragrafo);
            settings.SetFirstColumn(ResourceStrings.DefaultColumnLabel());
            settings.SetSecondColumn(ResourceStrings.DefaultColumnLabel());
            settings.SetUnit(ResourceStrings.DefaultUnitLabel());
            settings.SetShowElevation(false);
            settings.SetShowBearing(false);
            settings.SetShowDistance(false);
            settings.SetShowAngle(false);
            settings.SetExportCsv(false);
            settings.SetDrawInModel(true);
            return PolygonReport.DrawTable(prev, settings, out msg);
        }

        /// <summary>
        /// Queues a batch or single command built from resource format strings with the file path
        /// and copy count; a count below 1 becomes 1. SendStringToExecute only queues the text, so
        /// a true result means the command was sent, not that it ran. Errors inside the command are
        /// not seen here.
        /// </summary>
        public static bool SendPlotCommand(string path, int count, bool batch, out string message)
        {
            message = string.Empty;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                message = ResourceStrings.PlotFileNotFound();
                return false;
            }

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                message = "No hay documento activo de AutoCAD.";
                return false;
            }

            try
            {
                LabelTools.FocusAutoCad();
                var copies = Math.Max(1, count);
                // Path separators are swapped according to the resource strings before the path is
                // placed into the command text.
                var cleanPath = path.Replace(ResourceStrings.PathSeparatorFrom(), ResourceStrings.PathSeparatorTo());
                var command = batch
                    ? string.Format(ResourceStrings.BatchCommandFormat(), cleanPath, copies)
                    : string.Format(ResourceStrings.SingleCommandFormat(), cleanPath, copies);
                doc.SendStringToExecute(command, true, false, false);
                message = batch
                    ? string.Format(ResourceStrings.BatchSentFormat(), copies)
                    : string.Format(ResourceStrings.SingleSentFormat(), copies);
                return true;
            }
            catch (Exception ex)
            {
                message = ResourceStrings.SendCommandErrorPrefix() + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Asks for two corners and collects every plottable entity touching that window as simple
        /// shapes. In model space the corners are first converted to world coordinates. On a layout
        /// it also finds the viewports overlapping the window and collects the model-space entities
        /// each one shows, mapped into paper coordinates. The returned Panel2 holds the window, the
        /// layout name, the model flag via SetEnabled, and the shapes.
        /// </summary>
        public static bool SelectRegionInDrawing(out Panel2 area, out string message)
        {
            area = null;
            message = string.Empty;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                message = "No hay documento activo de AutoCAD.";
                return false;
            }

            try
            {
                LabelTools.FocusAutoCad();
                var ed = doc.Editor;
                var db = doc.Database;
                var shapes = new List<Curve2>();
                using (doc.LockDocument())
                {
                    var firstOptions = new PromptPointOptions(ResourceStrings.FirstCornerPrompt()) {AllowNone = false};
                    // Cancelling either corner prompt returns false with the cancellation message
                    // and collects nothing.
                    var first = ed.GetPoint(firstOptions);
                    if (first.Status != PromptStatus.OK)
                    {
                        message = ResourceStrings.OperationCancelled();
                        return false;
                    }

                    PromptPointResult second;
                    try
                    {
                        // GetCorner shows a rubber-band rectangle. If it reports an error or
                        // throws, a plain point prompt with a dashed line from the first corner is
                        // used instead.
                        var cornerOptions = new PromptCornerOptions(ResourceStrings.OppositeCornerPrompt(), first.Value) {UseDashedLine = true, AllowNone = false};
                        second = ed.GetCorner(cornerOptions);
                        if (second.Status == PromptStatus.Error)
                        {
                            var pointOptions = new PromptPointOptions(ResourceStrings.SecondPointPrompt()) {UseBasePoint = true, BasePoint = first.Value, UseDashedLine = true};
                            second = ed.GetPoint(pointOptions);
                        }
                    }
                    catch
                    {
                        var pointOptions = new PromptPointOptions(ResourceStrings.SecondPointPrompt()) {UseBasePoint = true, BasePoint = first.Value, UseDashedLine = true};
                        second = ed.GetPoint(pointOptions);
                    }

                    if (second.Status != PromptStatus.OK)
                    {
                        message = ResourceStrings.OperationCancelled();
                        return false;
                    }

                    var layoutName = LayoutManager.Current.CurrentLayout;
                    // TileMode true means model space is active, whatever the layout tab name.
                    var isModel = db.TileMode || layoutName.Equals("Model", StringComparison.OrdinalIgnoreCase);
                    var p1 = first.Value;
                    var p2 = second.Value;
                    try
                    {
                        // Picked points come back in the current UCS. In model space they are
                        // moved to world coordinates so the window matches entity extents; on a
                        // layout they are left as picked, and a failure also leaves them
                        // unchanged.
                        var ucs = ed.CurrentUserCoordinateSystem;
                        if (isModel && !ucs.Equals(Matrix3d.Identity))
                        {
                            p1 = p1.TransformBy(ucs);
                            p2 = p2.TransformBy(ucs);
                        }
                    }
                    catch
                    {
                    }

                    var minX = Math.Min(p1.X, p2.X);
                    var maxX = Math.Max(p1.X, p2.X);
                    var minY = Math.Min(p1.Y, p2.Y);
                    var maxY = Math.Max(p1.Y, p2.Y);
                    // A window thinner than 0.0001 in either direction is refused.
                    if (maxX - minX < 0.0001 || maxY - minY < 0.0001)
                    {
                        message = ResourceStrings.InvalidWindowMessage();
                        return false;
                    }

                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                        var currentSpace = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                        var viewports = new List<Viewport>();
                        // Entities of the current space are read one by one. Unreadable or erased
                        // ones are skipped, and a failure on one entity does not stop the rest.
                        foreach (ObjectId id in currentSpace)
                        {
                            if (id.IsNull || id.IsErased)
                            {
                                continue;
                            }

                            Entity ent;
                            try
                            {
                                ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            }
                            catch
                            {
                                continue;
                            }

                            if (ent == null || ent.IsErased)
                            {
                                continue;
                            }

                            // Viewport entities themselves never become shapes; they are only
                            // gathered for the model-space pass below.
                            if (!isModel && ent is Viewport vp)
                            {
                                try
                                {
                                    // Viewport number 1 is the layout's own paper viewport and is
                                    // excluded. So are viewports that are off, at most 5 units
                                    // wide or high, or without a view height. Only those whose
                                    // rectangle overlaps the window are kept.
                                    if (vp.Number != 1 && vp.On && vp.Width > 5 && vp.Height > 5 && vp.ViewHeight > 0.000001)
                                    {
                                        var vpMinX = vp.CenterPoint.X - vp.Width * 0.5;
                                        var vpMaxX = vp.CenterPoint.X + vp.Width * 0.5;
                                        var vpMinY = vp.CenterPoint.Y - vp.Height * 0.5;
                                        var vpMaxY = vp.CenterPoint.Y + vp.Height * 0.5;
                                        if (!(vpMaxX < minX || vpMinX > maxX || vpMaxY < minY || vpMinY > maxY))
                                        {
                                            viewports.Add(vp);
                                        }
                                    }
                                }
                                catch
                                {
                                }

                                continue;
                            }

                            // Entities on layers that are off, frozen, not plottable or DEFPOINTS,
                            // and entities whose extents miss the window, are left out.
                            if (!IsLayerPlottable(ent.Layer, layers, tr) || !IntersectsWindow(ent, minX, minY, maxX, maxY))
                            {
                                continue;
                            }

                            try
                            {
                                CollectEntity(ent, tr, layers, Matrix3d.Identity, shapes, 0);
                            }
                            catch
                            {
                            }
                        }

                        if (!isModel && viewports.Count > 0)
                        {
                            try
                            {
                                var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                                foreach (var vp in viewports)
                                {
                                    try
                                    {
                                        // scale is paper units per model unit, the viewport height
                                        // over the view height. Example: a 200-unit-high viewport
                                        // showing 1000 model units gives 0.2.
                                        var scale = vp.Height / vp.ViewHeight;
                                        if (scale <= 0.000000001 || double.IsNaN(scale) || double.IsInfinity(scale))
                                        {
                                            continue;
                                        }

                                        // mapToPaper takes a model point onto the sheet. It
                                        // translates by the negative target, projects along the
                                        // view direction, applies the twist, shifts the view
                                        // centre to the origin, scales, and moves to the viewport
                                        // centre. Matrices apply from right to left.
                                        var viewWorld = Matrix3d.Rotation(vp.TwistAngle, Vector3d.ZAxis, Point3d.Origin)
                                                        * Matrix3d.WorldToPlane(vp.ViewDirection)
                                                        * Matrix3d.Displacement(Point3d.Origin - vp.ViewTarget);
                                        var mapToPaper = Matrix3d.Displacement(vp.CenterPoint.GetAsVector())
                                                         * Matrix3d.Scaling(scale, Point3d.Origin)
                                                         * Matrix3d.Displacement(new Vector3d(-vp.ViewCenter.X, -vp.ViewCenter.Y, 0))
                                                         * viewWorld;
                                        // The inverse takes the four viewport corners back into
                                        // model space, and their bounding box is the model window
                                        // used to pick candidates. With a twisted view this box is
                                        // larger than the visible area.
                                        var invMap = mapToPaper.Inverse();
                                        var halfW = vp.Width * 0.5;
                                        var halfH = vp.Height * 0.5;
                                        Point3d[] vpCorners =
                                        {
                                            new Point3d(vp.CenterPoint.X - halfW, vp.CenterPoint.Y - halfH, 0),
                                            new Point3d(vp.CenterPoint.X + halfW, vp.CenterPoint.Y - halfH, 0),
                                            new Point3d(vp.CenterPoint.X + halfW, vp.CenterPoint.Y + halfH, 0),
                                            new Point3d(vp.CenterPoint.X - halfW, vp.CenterPoint.Y + halfH, 0)
                                        };
                                        var wMinX = double.MaxValue;
                                        var wMinY = double.MaxValue;
                                        var wMaxX = double.MinValue;
                                        var wMaxY = double.MinValue;
                                        foreach (var corner in vpCorners)
                                        {
                                            var worldPt = corner.TransformBy(invMap);
                                            if (worldPt.X < wMinX)
                                            {
                                                wMinX = worldPt.X;
                                            }

                                            if (worldPt.X > wMaxX)
                                            {
                                                wMaxX = worldPt.X;
                                            }

                                            if (worldPt.Y < wMinY)
                                            {
                                                wMinY = worldPt.Y;
                                            }

                                            if (worldPt.Y > wMaxY)
                                            {
                                                wMaxY = worldPt.Y;
                                            }
                                        }

                                        foreach (ObjectId id in modelSpace)
                                        {
                                            if (id.IsNull || id.IsErased)
                                            {
                                                continue;
                                            }

                                            Entity ent;
                                            try
                                            {
                                                ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                                            }
                                            catch
                                            {
                                                continue;
                                            }

                                            if (ent == null || ent.IsErased)
                                            {
                                                continue;
                                            }

                                            if (!IsLayerPlottable(ent.Layer, layers, tr) || !IntersectsWindow(ent, wMinX, wMinY, wMaxX, wMaxY))
                                            {
                                                continue;
                                            }

                                            try
                                            {
                                                // Model entities are collected through mapToPaper,
                                                // so their shapes share the layout's coordinates
                                                // with the paper-space shapes.
                                                CollectEntity(ent, tr, layers, mapToPaper, shapes, 0);
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }

                        // Everything was opened for read, so committing only ends the transaction.
                        tr.Commit();
                        var region = new Panel2();
                        region.SetStartX(minX);
                        region.SetStartY(minY);
                        region.SetEndX(maxX);
                        region.SetEndY(maxY);
                        region.SetName(layoutName);
                        // The model flag later selects the fixed-scale formula in WritePdfFile and
                        // the space option in PlotSelectionViaCommand.
                        region.SetEnabled(isModel);
                        region.SetCurves(shapes);
                        area = region;
                        message = string.Format(ResourceStrings.RegionSelectedFormat(), layoutName, maxX - minX, maxY - minY, shapes.Count);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                message = ResourceStrings.RegionErrorPrefix() + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Layers that are unnamed, unknown or unreadable count as plottable. A layer is excluded
        /// when it is off, frozen, named DEFPOINTS in any case, or marked not plottable.
        /// </summary>
        private static bool IsLayerPlottable(string layerName, LayerTable layers, Transaction tr)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(layerName) || !layers.Has(layerName))
                {
                    return true;
                }

                if (tr.GetObject(layers[layerName], OpenMode.ForRead) is LayerTableRecord ltr)
                {
                    if (ltr.IsOff || ltr.IsFrozen)
                    {
                        return false;
                    }

                    if (layerName.Equals("DEFPOINTS", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    if (!ltr.IsPlottable)
                    {
                        return false;
                    }
                }
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// An axis-aligned box overlap test against the entity's extents; touching edges count as
        /// overlap. Entities whose extents cannot be computed are included rather than dropped.
        /// </summary>
        private static bool IntersectsWindow(Entity entity, double minX, double minY, double maxX, double maxY)
        {
            try
            {
                var e = entity.GeometricExtents;
                return !(e.MaxPoint.X < minX || e.MinPoint.X > maxX || e.MaxPoint.Y < minY || e.MinPoint.Y > maxY);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Returns the entity colour as RGB bytes, with ByLayer resolved to the layer's colour
        /// first. True colours are returned as stored. ACI 7, and any ACI colour resolving to pure
        /// white, become a dark (15,20,28) so they stay visible on white paper. Any error gives
        /// (20,25,35).
        /// </summary>
        private static (byte r, byte g, byte b) GetEntityColor(Entity entity, LayerTable layers, Transaction tr)
        {
            try
            {
                var col = entity.Color;
                if (col.IsByLayer && !string.IsNullOrWhiteSpace(entity.Layer) && layers.Has(entity.Layer) &&
                    tr.GetObject(layers[entity.Layer], OpenMode.ForRead) is LayerTableRecord ltr)
                {
                    col = ltr.Color;
                }

                if (col.ColorMethod == ColorMethod.ByColor)
                {
                    return (col.Red, col.Green, col.Blue);
                }

                System.Drawing.Color c = col.ColorValue;
                if (col.ColorIndex == 7 || (c.R == 255 && c.G == 255 && c.B == 255 && col.ColorMethod == ColorMethod.ByAci))
                {
                    return (15, 20, 28);
                }

                return (c.R, c.G, c.B);
            }
            catch
            {
                return (20, 25, 35);
            }
        }

        /// <summary>
        /// The length of the transformed X unit vector, used as a uniform scale for text heights
        /// and line widths. Example: a block inserted at scale 2 seen through a 0.2 viewport gives
        /// 0.4. Zero, NaN or infinite results fall back to 1.
        /// </summary>
        private static double GetMatrixScale(Matrix3d transform)
        {
            if (transform.Equals(Matrix3d.Identity))
            {
                return 1.0;
            }

            try
            {
                var scale = Vector3d.XAxis.TransformBy(transform).Length;
                return scale > 0.000000001 && !double.IsNaN(scale) && !double.IsInfinity(scale) ? scale : 1.0;
            }
            catch
            {
                return 1.0;
            }
        }

        /// <summary>
        /// The angle of the transformed X axis. It is added to text rotations so text inside
        /// rotated blocks or twisted views keeps its on-paper direction.
        /// </summary>
        private static double GetMatrixRotation(Matrix3d transform)
        {
            if (transform.Equals(Matrix3d.Identity))
            {
                return 0.0;
            }

            try
            {
                var axis = Vector3d.XAxis.TransformBy(transform);
                return Math.Atan2(axis.Y, axis.X);
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Flattens one entity into Curve2 records in the coordinates given by transform: paths for
        /// lines and curves, fills for solids, and anchors for text. Curves are approximated by
        /// fixed numbers of straight segments. Tables and dimensions are exploded and blocks are
        /// entered, each recursion adding one to depth, and anything deeper than 2 is dropped. The
        /// RGB is stored through SetOpacity (red), SetLayer (green) and SetOrder (blue), which
        /// WritePdfFile reads back as colour.
        /// </summary>
        private static void CollectEntity(Entity entity, Transaction tr, LayerTable layers, Matrix3d transform, List<Curve2> shapes, int depth)
        {
            if (depth > 2 || entity == null || entity.IsErased)
            {
                return;
            }

            var (red, green, blue) = GetEntityColor(entity, layers, tr);
            var scale = GetMatrixScale(transform);
            var angle = GetMatrixRotation(transform);
            if (entity is Line line)
            {
                var start = TransformPoint(line.StartPoint);
                var end = TransformPoint(line.EndPoint);
                var shape = new Curve2();
                shape.SetSource(ShapeKind.Path);
                shape.Points = new List<(double, double)> {(start.X, start.Y), (end.X, end.Y)};
                shape.SetOpacity(red);
                shape.SetLayer(green);
                shape.SetOrder(blue);
                shapes.Add(shape);
                return;
            }

            if (entity is Polyline poly && poly.NumberOfVertices >= 2)
            {
                var pts = new List<(double, double)>();
                var segCount = poly.Closed ? poly.NumberOfVertices : poly.NumberOfVertices - 1;
                for (var i = 0; i < segCount; i++)
                {
                    var p0 = poly.GetPoint2dAt(i);
                    var bulge = poly.GetBulgeAt(i);
                    var w0 = TransformPoint(new Point3d(p0.X, p0.Y, 0));
                    if (i == 0)
                    {
                        pts.Add((w0.X, w0.Y));
                    }

                    var emitted = false;
                    // Bulged arc segments are sampled in 12 steps whose last point is the
                    // segment's end, so no separate end vertex is needed.
                    if (Math.Abs(bulge) > 0.0001 && poly.GetSegmentType(i) == SegmentType.Arc)
                    {
                        try
                        {
                            var arc = poly.GetArcSegment2dAt(i);
                            if (arc.Radius > 0.000001)
                            {
                                const int steps = 12;
                                // The sweep is forced to match the arc's direction by adding or
                                // removing a full turn: negative for clockwise, positive
                                // otherwise. Example: start 350°, end 10°, counterclockwise gives
                                // −340°, corrected to +20°.
                                var delta = arc.EndAngle - arc.StartAngle;
                                if (arc.IsClockWise && delta > 0)
                                {
                                    delta -= Math.PI * 2;
                                }

                                if (!arc.IsClockWise && delta < 0)
                                {
                                    delta += Math.PI * 2;
                                }

                                for (var s = 1; s <= steps; s++)
                                {
                                    var a = arc.StartAngle + delta * s / steps;
                                    var ap = TransformPoint(new Point3d(arc.Center.X + arc.Radius * Math.Cos(a), arc.Center.Y + arc.Radius * Math.Sin(a), 0));
                                    pts.Add((ap.X, ap.Y));
                                }

                                emitted = true;
                            }
                        }
                        catch
                        {
                        }
                    }

                    // When the arc could not be sampled, the segment falls back to a straight line
                    // to the next vertex.
                    if (!emitted)
                    {
                        var p1 = poly.GetPoint2dAt((i + 1) % poly.NumberOfVertices);
                        var w1 = TransformPoint(new Point3d(p1.X, p1.Y, 0));
                        pts.Add((w1.X, w1.Y));
                    }
                }

                if (pts.Count >= 2)
                {
                    var shape = new Curve2();
                    shape.SetSource(ShapeKind.Path);
                    shape.Points = pts;
                    shape.SetClosed(poly.Closed);
                    shape.SetOpacity(red);
                    shape.SetLayer(green);
                    shape.SetOrder(blue);
                    // Tension carries a line width in millimetres, which WritePdfFile converts to
                    // points. It is the constant width times the transform scale times 0.4,
                    // clamped to 0.22…1.0, or 0.25 when there is no constant width. Example: width
                    // 1 at scale 1 gives 0.4.
                    shape.SetTension(poly.ConstantWidth > 0 ? Utilities.Clamp(poly.ConstantWidth * scale * 0.4, 0.22, 1.0) : 0.25);
                    shapes.Add(shape);
                }
            }
            else if (entity is Polyline2d poly2d)
            {
                var pts = new List<(double, double)>();
                // For these polyline types only the vertex positions are used; each is transformed
                // and appended in order.
                foreach (ObjectId vid in poly2d)
                {
                    if (tr.GetObject(vid, OpenMode.ForRead) is Vertex2d vert)
                    {
                        var wp = TransformPoint(vert.Position);
                        pts.Add((wp.X, wp.Y));
                    }
                }

                if (pts.Count >= 2)
                {
                    var shape = new Curve2();
                    shape.SetSource(ShapeKind.Path);
                    shape.Points = pts;
                    shape.SetClosed(poly2d.Closed);
                    shape.SetOpacity(red);
                    shape.SetLayer(green);
                    shape.SetOrder(blue);
                    shapes.Add(shape);
                }
            }
            else if (entity is Polyline3d poly3d)
            {
                var pts = new List<(double, double)>();
                foreach (ObjectId vid in poly3d)
                {
                    if (tr.GetObject(vid, OpenMode.ForRead) is PolylineVertex3d vert)
                    {
                        var wp = TransformPoint(vert.Position);
                        pts.Add((wp.X, wp.Y));
                    }
                }

                if (pts.Count >= 2)
                {
                    var shape = new Curve2();
                    shape.SetSource(ShapeKind.Path);
                    shape.Points = pts;
                    shape.SetClosed(poly3d.Closed);
                    shape.SetOpacity(red);
                    shape.SetLayer(green);
                    shape.SetOrder(blue);
                    shapes.Add(shape);
                }
            }
            else if (entity is Circle circ)
            {
                // 37 points: 36 steps, with the first point repeated at 360°.
                var pts = new List<(double, double)>(37);
                for (var i = 0; i <= 36; i++)
                {
                    var a = Math.PI * 2 * i / 36.0;
                    var cp = TransformPoint(new Point3d(circ.Center.X + circ.Radius * Math.Cos(a), circ.Center.Y + circ.Radius * Math.Sin(a), 0));
                    pts.Add((cp.X, cp.Y));
                }

                var shape = new Curve2();
                shape.SetSource(ShapeKind.Path);
                shape.Points = pts;
                shape.SetClosed(true);
                shape.SetOpacity(red);
                shape.SetLayer(green);
                shape.SetOrder(blue);
                shapes.Add(shape);
            }
            else if (entity is Arc arcEnt)
            {
                var pts = new List<(double, double)>(25);
                // Arcs run counterclockwise from the start angle to the end angle. A non-positive
                // difference gets a full turn added, so start 300° and end 30° sweep 90°, sampled
                // by 25 points.
                var sweep = arcEnt.EndAngle - arcEnt.StartAngle;
                if (sweep <= 0)
                {
                    sweep += Math.PI * 2;
                }

                for (var i = 0; i <= 24; i++)
                {
                    var a = arcEnt.StartAngle + sweep * i / 24.0;
                    var cp = TransformPoint(new Point3d(arcEnt.Center.X + arcEnt.Radius * Math.Cos(a), arcEnt.Center.Y + arcEnt.Radius * Math.Sin(a), 0));
                    pts.Add((cp.X, cp.Y));
                }

                var shape = new Curve2();
                shape.SetSource(ShapeKind.Path);
                shape.Points = pts;
                shape.SetClosed(false);
                shape.SetOpacity(red);
                shape.SetLayer(green);
                shape.SetOrder(blue);
                shapes.Add(shape);
            }
            else if (entity is Spline spline)
            {
                try
                {
                    var pts = new List<(double, double)>();
                    var p0 = spline.StartParam;
                    var p1 = spline.EndParam;
                    // 33 points spaced evenly in parameter, not in length.
                    for (var s = 0; s <= 32; s++)
                    {
                        var cp = TransformPoint(spline.GetPointAtParameter(p0 + (p1 - p0) * s / 32.0));
                        pts.Add((cp.X, cp.Y));
                    }

                    var shape = new Curve2();
                    shape.SetSource(ShapeKind.Path);
                    shape.Points = pts;
                    shape.SetClosed(spline.Closed);
                    shape.SetOpacity(red);
                    shape.SetLayer(green);
                    shape.SetOrder(blue);
                    shapes.Add(shape);
                }
                catch
                {
                }
            }
            else if (entity is Solid solid)
            {
                try
                {
                    var p0 = TransformPoint(solid.GetPointAt(0));
                    var p1 = TransformPoint(solid.GetPointAt(1));
                    var p2 = TransformPoint(solid.GetPointAt(2));
                    var p3 = TransformPoint(solid.GetPointAt(3));
                    var shape = new Curve2();
                    shape.SetSource(ShapeKind.Fill);
                    // Solid corners are stored in zig-zag order, so the third and fourth points
                    // are swapped to make a simple outline.
                    shape.Points = new List<(double, double)> {(p0.X, p0.Y), (p1.X, p1.Y), (p3.X, p3.Y), (p2.X, p2.Y)};
                    shape.SetClosed(true);
                    shape.SetOpacity(red);
                    shape.SetLayer(green);
                    shape.SetOrder(blue);
                    shapes.Add(shape);
                }
                catch
                {
                }
            }
            else if (entity is DBText txt && !string.IsNullOrWhiteSpace(txt.TextString))
            {
                // Text with non-default justification is anchored at AlignmentPoint, otherwise at
                // Position. The height times the transform scale (at least 0.05) is stored with
                // SetSpeed, and the rotation plus the transform's rotation with SetScale.
                // WritePdfFile reads these back as text size and angle.
                var pos = txt.HorizontalMode != TextHorizontalMode.TextLeft || txt.VerticalMode != TextVerticalMode.TextBase ? txt.AlignmentPoint : txt.Position;
                var wp = TransformPoint(pos);
                var shape = new Curve2();
                shape.SetSource(ShapeKind.Text);
                shape.Points = new List<(double, double)> {(wp.X, wp.Y)};
                shape.SetCaption(txt.TextString.Trim());
                shape.SetSpeed(Math.Max(0.05, txt.Height * scale));
                shape.SetScale(txt.Rotation + angle);
                shape.SetOpacity(red);
                shape.SetLayer(green);
                shape.SetOrder(blue);
                shapes.Add(shape);
            }
            else if (entity is MText mt && !string.IsNullOrWhiteSpace(mt.Text))
            {
                var wp = TransformPoint(mt.Location);
                // A fixed resource string is removed from the plain text, and the result is
                // skipped if nothing but whitespace is left.
                var s = mt.Text.Replace(ResourceStrings.MTextStripText(), string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(s))
                {
                    var shape = new Curve2();
                    shape.SetSource(ShapeKind.Text);
                    shape.Points = new List<(double, double)> {(wp.X, wp.Y)};
                    shape.SetCaption(s);
                    shape.SetSpeed(Math.Max(0.05, mt.TextHeight * scale));
                    shape.SetScale(mt.Rotation + angle);
                    shape.SetOpacity(red);
                    shape.SetLayer(green);
                    shape.SetOrder(blue);
                    shapes.Add(shape);
                }
            }
            else if (entity is Table || entity is Dimension)
            {
                // Tables and dimensions are exploded into temporary entities. These are collected
                // with the same transform and then disposed, since they never enter the database.
                try
                {
                    using (var explodedObjects = new DBObjectCollection())
                    {
                        entity.Explode(explodedObjects);
                        foreach (DBObject exploded in explodedObjects)
                        {
                            if (exploded is Entity explEnt)
                            {
                                try
                                {
                                    CollectEntity(explEnt, tr, layers, transform, shapes, depth + 1);
                                }
                                catch
                                {
                                }
                            }

                            exploded.Dispose();
                        }
                    }
                }
                catch
                {
                }
            }
            else if (entity is BlockReference br)
            {
                try
                {
                    // Block contents are in block coordinates. Composing the incoming transform
                    // with BlockTransform maps them into the caller's space, and nested blocks
                    // compose further.
                    if (!br.BlockTableRecord.IsNull && !br.BlockTableRecord.IsErased)
                    {
                        var btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                        var m = transform * br.BlockTransform;
                        foreach (ObjectId id in btr)
                        {
                            if (id.IsNull || id.IsErased)
                            {
                                continue;
                            }

                            try
                            {
                                if (tr.GetObject(id, OpenMode.ForRead) is Entity child && !child.IsErased)
                                {
                                    CollectEntity(child, tr, layers, m, shapes, depth + 1);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            // Skips the multiplication when the matrix is the identity.
            Point3d TransformPoint(Point3d point)
            {
                if (!transform.Equals(Matrix3d.Identity))
                {
                    return point.TransformBy(transform);
                }

                return point;
            }
        }

        /// <summary>
        /// Writes the region's shapes as a one-page PDF. The page size comes from the options, and
        /// the scale either fits the window inside the margins or follows a fixed ratio. The
        /// drawing is centred on the page, then fills, strokes and text are written in that order,
        /// so text lies on top. It returns false with a message when there are no shapes or
        /// anything throws.
        /// </summary>
        public static bool WritePdfFile(Panel2 area, Options options, string path, out string message)
        {
            message = string.Empty;
            if (area == null || area.GetCurves().Count == 0)
            {
                message = ResourceStrings.NoShapesMessage();
                return false;
            }

            double scale = 0;
            double offsetX = 0;
            double offsetY = 0;
            try
            {
                // The target folder is created if needed; Directory.CreateDirectory does nothing
                // when the folder already exists.
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // The window's width and height decide the orientation when the orientation option
                // is neither HORIZONTAL nor VERTICAL.
                var (pw, ph) = PageSizeFor(options.GetTitle(), options.GetSubtitle(), area.Width, area.Height);
                // 2.834645669291339 is 72/25.4, points per millimetre. Page and drawing sizes are
                // worked out in millimetres and converted when written.
                var paperW = pw * 2.834645669291339;
                var paperH = ph * 2.834645669291339;
                // The margin is clamped to 2…40 mm, and the usable area never drops below 20 mm in
                // either direction.
                var marginMm = Utilities.Clamp(options.GetMargin(), 2.0, 40.0);
                var availMm = Math.Max(20.0, pw - 2.0 * marginMm);
                var availMmH = Math.Max(20.0, ph - 2.0 * marginMm);
                // scale is millimetres of paper per drawing unit. Fit mode uses the tighter of the
                // two ratios. Fixed model scale is 1000/GetTimeout, so 500 gives 2 mm per unit.
                // Fixed layout scale is 100/GetTimeout, so 100 gives 1. Fit example: A2 landscape
                // 594 × 420 with a 10 mm margin leaves 574 × 400, and a 200 × 100 window gives
                // min(2.87, 4.0) = 2.87.
                scale = options.GetShowGrid()
                    ? Math.Min(availMm / area.Width, availMmH / area.Height)
                    : area.GetEnabled()
                        ? 1000.0 / Math.Max(1.0, options.GetTimeout())
                        : 1.0 / Math.Max(0.01, options.GetTimeout() / 100.0);
                var usedW = area.Width * scale;
                var usedH = area.Height * scale;
                // The drawing is centred on the page. Continuing the fit example, the used size is
                // 574 × 287, so the offsets are 10 and 66.5 mm. At a fixed scale a larger drawing
                // gets negative offsets and is cut by the clip rectangle.
                offsetX = (pw - usedW) * 0.5;
                offsetY = (ph - usedH) * 0.5;
                var inv = CultureInfo.InvariantCulture;
                var content = new StringBuilder();
                content.AppendLine(ResourceStrings.PdfContentStart());
                var marginPt = marginMm * 2.834645669291339;
                var availPtW = availMm * 2.834645669291339;
                var availPtH = availMmH * 2.834645669291339;
                if (options.GetShowLegend())
                {
                    content.AppendLine(string.Format(inv, ResourceStrings.PdfFrameFormat(), marginPt, marginPt, availPtW, availPtH));
                }

                // The clip rectangle matches the margins and is always set; the visible frame on
                // the same rectangle is drawn only when the legend option is on.
                content.AppendLine(string.Format(inv, ResourceStrings.PdfClipFormat(), marginPt, marginPt, availPtW, availPtH));
                foreach (var shape in area.GetCurves().Where(s => s.GetSource() == ShapeKind.Fill && s.Points.Count >= 3))
                {
                    var (r, g, b) = ColorFor(shape.GetOpacity(), shape.GetLayer(), shape.GetOrder());
                    // In BN mode, fills use a light grey of 0.9 instead of the near-black that
                    // ColorFor returns.
                    if ((options.GetFooter() ?? string.Empty).Equals("BN", StringComparison.OrdinalIgnoreCase))
                    {
                        r = 0.9;
                        g = 0.9;
                        b = 0.9;
                    }

                    content.AppendFormat(inv, ResourceStrings.PdfFillColorFormat(), r, g, b);
                    content.AppendFormat(inv, ResourceStrings.PdfMoveToFormat(), ToPdfX(shape.Points[0].Item1), ToPdfY(shape.Points[0].Item2));
                    for (var i = 1; i < shape.Points.Count; i++)
                    {
                        content.AppendFormat(inv, ResourceStrings.PdfLineToFormat(), ToPdfX(shape.Points[i].Item1), ToPdfY(shape.Points[i].Item2));
                    }

                    content.AppendLine(ResourceStrings.PdfFillEnd());
                }

                // Every path with at least two points is stroked, and closed shapes get a closing
                // segment back to their first point.
                foreach (var shape in area.GetCurves().Where(s => s.GetSource() == ShapeKind.Path && s.Points.Count >= 2))
                {
                    var (r, g, b) = ColorFor(shape.GetOpacity(), shape.GetLayer(), shape.GetOrder());
                    // The stroke width is the tension in millimetres converted to points and
                    // clamped to 0.35…2.5. The default 0.25 gives about 0.71 pt.
                    var lw = Utilities.Clamp(shape.GetTension() * 2.834645669291339, 0.35, 2.5);
                    content.AppendFormat(inv, ResourceStrings.PdfStrokeStyleFormat(), r, g, b, lw);
                    content.AppendFormat(inv, ResourceStrings.PdfMoveToFormat(), ToPdfX(shape.Points[0].Item1), ToPdfY(shape.Points[0].Item2));
                    for (var i = 1; i < shape.Points.Count; i++)
                    {
                        content.AppendFormat(inv, ResourceStrings.PdfLineToFormat(), ToPdfX(shape.Points[i].Item1), ToPdfY(shape.Points[i].Item2));
                    }

                    content.AppendLine(shape.GetClosed() ? ResourceStrings.PdfCloseStroke() : ResourceStrings.PdfStroke());
                }

                foreach (var shape in area.GetCurves().Where(s => s.GetSource() == ShapeKind.Text && s.Points.Count > 0 && !string.IsNullOrWhiteSpace(s.GetCaption())))
                {
                    var (r, g, b) = ColorFor(shape.GetOpacity(), shape.GetLayer(), shape.GetOrder());
                    // Text size in points is the stored height times the scale (millimetres on
                    // paper) times points per millimetre, enlarged by 1.15 and clamped to 3…72.
                    // Example: height 2.5 at scale 1 gives about 8.15 pt.
                    var txtSize = Utilities.Clamp(shape.GetSpeed() * scale * 2.834645669291339 * 1.15, 3.0, 72.0);
                    var txtX = ToPdfX(shape.Points[0].Item1);
                    var txtY = ToPdfY(shape.Points[0].Item2);
                    // The text matrix rotates by the stored angle around the anchor point.
                    var cosA = Math.Cos(shape.GetScale());
                    var sinA = Math.Sin(shape.GetScale());
                    var parts = shape.GetCaption().Split('\n');
                    for (var pi = 0; pi < parts.Length; pi++)
                    {
                        var line = EscapePdfText(parts[pi].Trim());
                        if (string.IsNullOrEmpty(line))
                        {
                            continue;
                        }

                        // Caption lines split on '\n' step down by 1.25 times the size along the
                        // page's y axis, not along the rotated direction.
                        var lineY = txtY - pi * txtSize * 1.25;
                        content.AppendFormat(inv, ResourceStrings.PdfTextFormat(), r, g, b, txtSize, cosA, sinA, -sinA, cosA, txtX, lineY, line);
                    }
                }

                content.AppendLine(ResourceStrings.PdfContentEnd());
                // The content is encoded one byte per character, matching EscapePdfText's limit of
                // codes up to 255. Its byte length is what the stream header declares.
                var contentBytes = Utilities.GetLatin1Encoding().GetBytes(content.ToString());
                WritePdfDocument(path, paperW, paperH, contentBytes);
                message = string.Format(ResourceStrings.PdfWrittenFormat(), options.GetTitle(), pw, ph, path);
                return true;
            }
            catch (Exception ex)
            {
                message = ResourceStrings.PdfWriteErrorPrefix() + ex.Message;
                return false;
            }

            // Maps drawing x to points: offset from the window's left edge, scaled to millimetres,
            // shifted by the centring offset and converted. Example: scale 2, offset 10, start
            // 1000 and x 1050 give (10 + 100) × 2.8346 ≈ 311.8 pt.
            double ToPdfX(double x)
            {
                return (offsetX + (x - area.GetStartX()) * scale) * 2.834645669291339;
            }

            // Same mapping for y, measured from the window's bottom edge; drawing y and PDF y both
            // grow upward, so nothing is flipped.
            double ToPdfY(double y)
            {
                return (offsetY + (y - area.GetStartY()) * scale) * 2.834645669291339;
            }

            (double r, double g, double b) ColorFor(byte red, byte green, byte blue)
            {
                // The colour mode comes from GetFooter and is BN when null. BN makes everything
                // near-black (0.05). GRIS gives a luminance grey, (0.299R + 0.587G + 0.114B)/255
                // capped at 0.85, so pure red becomes 0.299. Any other mode keeps the colours,
                // except that bright yellows become a darker yellow for contrast on white.
                var mode = (options.GetFooter() ?? "BN").Trim().ToUpperInvariant();
                if (mode == "BN")
                {
                    return (0.05, 0.05, 0.05);
                }

                if (mode == "GRIS")
                {
                    var lum = Math.Min(0.85, (0.299 * red + 0.587 * green + 0.114 * blue) / 255.0);
                    return (lum, lum, lum);
                }

                if (red > 230 && green > 230 && blue < 80)
                {
                    return (0.72, 0.54, 0.0);
                }

                return (red / 255.0, green / 255.0, blue / 255.0);
            }
        }

        /// <summary>
        /// Escapes backslashes and parentheses, which would otherwise break the literal string. The
        /// squared sign gets its own resource replacement. Other characters up to code 255 pass
        /// through, and anything beyond becomes a space, since the content is written one byte per
        /// character.
        /// </summary>
        private static string EscapePdfText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            var sb = new StringBuilder(text.Length + 8);
            foreach (var ch in text)
            {
                if (ch == '\\')
                {
                    sb.Append(ResourceStrings.PdfEscapedBackslash());
                }
                else if (ch == '(')
                {
                    sb.Append(ResourceStrings.PdfEscapedOpenParen());
                }
                else if (ch == ')')
                {
                    sb.Append(ResourceStrings.PdfEscapedCloseParen());
                }
                else if (ch == '\u00B2')
                {
                    sb.Append(ResourceStrings.PdfEscapedSquared());
                }
                else if (ch <= 255)
                {
                    sb.Append(ch);
                }
                else
                {
                    sb.Append(' ');
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Assembles the whole file in memory and writes it with one call. Objects are written in a
        /// fixed order, and each start position is recorded. offsets[0] stands for the free xref
        /// entry, so offsets.Count is the object count plus one and serves as both the xref size
        /// and the trailer size. The xref lists offsets in write order, so the k-th object written
        /// must be object k.
        /// </summary>
        private static void WritePdfDocument(string path, double width, double height, byte[] content)
        {
            var inv = CultureInfo.InvariantCulture;
            using (var stream = new MemoryStream())
            {
                Write(ResourceStrings.PdfHeader());
                var offsets = new List<long> {0};
                offsets.Add(stream.Position);
                Write(ResourceStrings.PdfCatalogObject());
                offsets.Add(stream.Position);
                Write(ResourceStrings.PdfPagesObject());
                offsets.Add(stream.Position);
                Write(string.Format(inv, ResourceStrings.PdfPageObjectFormat(), width, height));
                offsets.Add(stream.Position);
                Write(ResourceStrings.PdfFontObject());
                offsets.Add(stream.Position);
                // The declared stream length is the exact byte count of content, which is written
                // raw between the stream header and its end marker.
                Write(string.Format(ResourceStrings.PdfContentStreamFormat(), content.Length));
                stream.Write(content, 0, content.Length);
                Write(ResourceStrings.PdfContentStreamEnd());
                // The xref position is taken before the table is written; the trailer reports it
                // as the start of the cross-reference.
                var xref = stream.Position;
                Write(string.Format(ResourceStrings.PdfXrefFormat(), offsets.Count));
                Write(ResourceStrings.PdfXrefFreeEntry());
                for (var i = 1; i < offsets.Count; i++)
                {
                    Write(string.Format(ResourceStrings.PdfXrefEntryFormat(), offsets[i]));
                }

                Write(string.Format(ResourceStrings.PdfTrailerFormat(), offsets.Count, xref));
                File.WriteAllBytes(path, stream.ToArray());

                // Writes text through the same one-byte encoding as the content, so header text
                // lengths match their byte counts.
                void Write(string text)
                {
                    var bytes = Utilities.GetLatin1Encoding().GetBytes(text);
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
        }

        /// <summary>
        /// Builds one command line that plots the selected window to a file, and queues it. The
        /// paper name follows the size option and the orientation that PageSizeFor derives. The
        /// scale is fit or a fixed value from GetTimeout, the plot style is monochrome for BN and
        /// colour otherwise, and the space option follows the area's model flag. A true result
        /// means the text was queued; the plot itself runs afterwards.
        /// </summary>
        public static bool PlotSelectionViaCommand(Panel2 area, Options options, string path, out string message)
        {
            message = string.Empty;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                message = "No hay documento activo de AutoCAD.";
                return false;
            }

            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // An existing file at the path is deleted before the command is queued.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                var (pw, ph) = PageSizeFor(options.GetTitle(), options.GetSubtitle(), area.Width, area.Height);
                // Landscape when the returned width is at least the height, the same rule
                // PageSizeFor applies.
                var land = pw >= ph;
                var sz = (options.GetTitle() ?? "A3").Trim().ToUpperInvariant();
                string psz;
                if (sz == "A3")
                {
                    psz = land ? ResourceStrings.PaperA3Landscape() : ResourceStrings.PaperA3Portrait();
                }
                else if (sz == "A2")
                {
                    psz = land ? ResourceStrings.PaperA2Landscape() : ResourceStrings.PaperA2Portrait();
                }
                else if (sz == "A1")
                {
                    psz = land ? ResourceStrings.PaperA1Landscape() : ResourceStrings.PaperA1Portrait();
                }
                else if (sz == "A0")
                {
                    psz = land ? ResourceStrings.PaperA0Landscape() : ResourceStrings.PaperA0Portrait();
                }
                else
                {
                    psz = land ? ResourceStrings.PaperDefaultLandscape() : ResourceStrings.PaperDefaultPortrait();
                }

                var orient = land ? ResourceStrings.LandscapeKeyword() : ResourceStrings.PortraitKeyword();
                // Fit mode sends the fit keyword; otherwise the scale number is formatted with the
                // invariant culture so its decimal separator is a dot.
                var escalaPart = options.GetShowGrid()
                    ? ResourceStrings.FitScaleKeyword()
                    : ResourceStrings.ScalePrefix() + options.GetTimeout().ToString(ResourceStrings.ScaleNumberFormat(), CultureInfo.InvariantCulture);
                var colCad = (options.GetFooter() ?? string.Empty).Equals("BN", StringComparison.OrdinalIgnoreCase)
                    ? ResourceStrings.MonochromeStyle()
                    : ResourceStrings.ColorStyle();
                // The window corners are the stored world or paper coordinates, formatted with the
                // invariant culture so commas only ever separate x from y.
                var mCad = area.GetStartX().ToString(ResourceStrings.CoordinateFormat(), CultureInfo.InvariantCulture) + "," +
                           area.GetStartY().ToString(ResourceStrings.CoordinateFormat(), CultureInfo.InvariantCulture);
                var tCad = area.GetEndX().ToString(ResourceStrings.CoordinateFormat(), CultureInfo.InvariantCulture) + "," +
                           area.GetEndY().ToString(ResourceStrings.CoordinateFormat(), CultureInfo.InvariantCulture);
                var cmd = ResourceStrings.PlotCommandStart() + psz + ResourceStrings.PlotOrientationPrefix() + orient +
                          ResourceStrings.PlotWindowPrefix() + mCad + ResourceStrings.PlotFieldSeparator() + tCad +
                          ResourceStrings.PlotFieldSeparator() + escalaPart + ResourceStrings.PlotStylePrefix() + colCad +
                          ResourceStrings.PlotLineweightPrefix() +
                          (area.GetEnabled() ? ResourceStrings.PlotModelSpaceOption() : ResourceStrings.PlotLayoutOption()) +
                          ResourceStrings.PlotFilePrefix() + path + ResourceStrings.PlotCommandEnd();
                LabelTools.FocusAutoCad();
                // The command is queued after focus moves to the application window.
                doc.SendStringToExecute(cmd, true, false, false);
                message = ResourceStrings.PlotSentPrefix() + path;
                return true;
            }
            catch (Exception ex)
            {
                message = ResourceStrings.PlotErrorPrefix() + ex.Message;
                return false;
            }
        }
    }
}
