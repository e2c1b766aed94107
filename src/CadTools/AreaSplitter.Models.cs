/*
 * Asks an AI provider which models an API key may use, and returns a success flag, an ordered
 * model list and a message for the user; it also has a small connection test that runs one chat
 * turn. FetchModelsAsync first normalises the provider name. For GEMINI it queries a models
 * endpoint with the key in the query string. For ANTHROPIC, OPENAI, XAI and GROQ it queries a
 * models endpoint with a bearer header. For any other provider it returns the GetModelsFor
 * defaults without a request. Once inside the try block, HTTP failures and exceptions become a
 * message in the tuple rather than a thrown exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App;

namespace CadTools {
    public static partial class AreaSplitter {
        /// <summary>
        /// Success is false for a missing key, an HTTP failure, an exception, or a GEMINI reply
        /// with no usable models; Success true means fetched ids or the defaults were loaded.
        /// </summary>
        public static async Task<(bool Success, List<string> Models, string Message)> FetchModelsAsync(string provider, string apiKey, string model, CancellationToken cancellationToken)
        {
            List<string> models = new List<string>();
            // A null provider is treated as GEMINI, and trimming plus upper-casing lets " gemini "
            // match the mode checks below.
            string mode = (provider ?? "GEMINI").Trim().ToUpperInvariant();
            string key = (apiKey ?? "").Trim();
            // OLLAMA is the only mode allowed without a key; it later reaches the defaults branch
            // because it is not one of the fetched providers.
            if (mode != "OLLAMA" && string.IsNullOrWhiteSpace(key))
            {
                return (false, models, "❌ Error: " + mode + " API key is required to fetch latest " + mode + " models.");
            }

            // Any exception inside this block, including JSON parse errors and cancellation, lands
            // in the catch and is reported with Success false.
            try
            {
                if (mode == "GEMINI")
                {
                    // The key is escaped because it travels in the query string rather than in a
                    // header.
                    string url = "https://generativelanguage.googleapis.com/v1beta/models?key=" + Uri.EscapeDataString(key);
                    using (HttpResponseMessage response = await httpClient.GetAsync(AgentUri(url), cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
                    {
                        // The body is read before the status check so that an error response can
                        // be passed to BuildApiErrorMessage.
                        string body = await StringExtensions.ReadStringAsync(response.Content, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                        if (!response.IsSuccessStatusCode)
                        {
                            return (Success: false, Models: models, Message: BuildApiErrorMessage(body, (int)response.StatusCode, "Gemini", "https://aistudio.google.com/apikey", out _));
                        }

                        using (JsonDocument jsonDocument = JsonDocument.Parse(body))
                        {
                            JsonElement rootElement = jsonDocument.RootElement;
                            // A missing or non-array models property leaves the list empty, which
                            // is then reported as no compatible models.
                            if (rootElement.TryGetProperty("models", out JsonElement value) && value.ValueKind == JsonValueKind.Array)
                            {
                                List<string> proModels = new List<string>();
                                List<string> flashModels = new List<string>();
                                List<string> otherModels = new List<string>();
                                // Models are sorted into buckets so the final order is pro, then
                                // flash, then the rest; for example gemini-1.5-flash, gemini-1.0
                                // and gemini-1.5-pro come out as gemini-1.5-pro, gemini-1.5-flash,
                                // gemini-1.0.
                                foreach (JsonElement current in value.EnumerateArray())
                                {
                                    // An entry is kept only if its supportedGenerationMethods
                                    // array lists generateContent; an entry without that array is
                                    // skipped.
                                    bool supportsGenerate = false;
                                    if (current.TryGetProperty("supportedGenerationMethods", out JsonElement methods) && methods.ValueKind == JsonValueKind.Array)
                                    {
                                        foreach (JsonElement method in methods.EnumerateArray())
                                        {
                                            if (string.Equals(method.GetString(), "generateContent", StringComparison.OrdinalIgnoreCase))
                                            {
                                                supportsGenerate = true;
                                                break;
                                            }
                                        }
                                    }

                                    if (!supportsGenerate)
                                    {
                                        continue;
                                    }

                                    string name = current.TryGetProperty("name", out JsonElement nameElement) ? (nameElement.GetString() ?? "") : "";
                                    // Names arrive as models/<id>, so removing the seven-character
                                    // prefix leaves the bare id.
                                    if (name.StartsWith("models/", StringComparison.OrdinalIgnoreCase))
                                    {
                                        name = name.Substring(7);
                                    }

                                    // Only ids containing gemini are kept, and any id that also
                                    // contains vision or robot is dropped.
                                    if (!string.IsNullOrWhiteSpace(name) && StringExtensions.ContainsWithComparison(name, "gemini", StringComparison.OrdinalIgnoreCase) && !StringExtensions.ContainsWithComparison(name, "vision", StringComparison.OrdinalIgnoreCase) && !StringExtensions.ContainsWithComparison(name, "robot", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // This is a substring match checked before flash, so an id
                                        // containing both pro and flash goes into the pro bucket.
                                        if (StringExtensions.ContainsWithComparison(name, "pro", StringComparison.OrdinalIgnoreCase))
                                        {
                                            proModels.Add(name);
                                        }
                                        else if (StringExtensions.ContainsWithComparison(name, "flash", StringComparison.OrdinalIgnoreCase))
                                        {
                                            flashModels.Add(name);
                                        }
                                        else
                                        {
                                            otherModels.Add(name);
                                        }
                                    }
                                }

                                // Only the pro and flash buckets are sorted alphabetically;
                                // otherModels keeps the order of the response.
                                proModels.Sort(StringComparer.OrdinalIgnoreCase);
                                flashModels.Sort(StringComparer.OrdinalIgnoreCase);
                                models.AddRange(proModels);
                                models.AddRange(flashModels);
                                models.AddRange(otherModels);
                            }

                            if (models.Count == 0)
                            {
                                return (Success: false, Models: models, Message: "⚠️ No compatible models found for this API key.");
                            }

                            // models[0] is the first pro model when one exists, and the message
                            // reports it as the selected model.
                            return (Success: true, Models: models, Message: $"📥 Fetched {models.Count} latest models. (Selected: {models[0]})");
                        }
                    }
                }

                // Any provider other than these four, including OLLAMA, gets the built-in list and
                // a Success true warning with no network call.
                if (!(mode == "ANTHROPIC") && !(mode == "OPENAI") && !(mode == "XAI") && !(mode == "GROQ"))
                {
                    models.AddRange(GetModelsFor(mode));
                    return (Success: true, Models: models, Message: "⚠️ No model list fetching implemented for " + mode + ". Loaded defaults.");
                }

                string endpoint;
                switch (mode)
                {
                case "ANTHROPIC":
                    endpoint = "https://api.anthropic.com/v1/models";
                    break;
                case "XAI":
                    endpoint = "https://api.x.ai/v1/models";
                    break;
                case "GROQ":
                    endpoint = "https://api.groq.com/openai/v1/models";
                    break;
                // The default case covers OPENAI, the only mode left after the check above.
                default:
                    endpoint = "https://api.openai.com/v1/models";
                    break;
                }

                using (HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, AgentUri(endpoint)))
                {
                    // These endpoints take the key as a bearer token.
                    httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
                    using (HttpResponseMessage response = await httpClient.SendAsync(httpRequestMessage, cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
                    {
                        string body = await StringExtensions.ReadStringAsync(response.Content, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                        if (!response.IsSuccessStatusCode)
                        {
                            return (Success: false, Models: models, Message: BuildApiErrorMessage(body, (int)response.StatusCode, mode, "https://aistudio.google.com/apikey", out _));
                        }

                        using (JsonDocument jsonDocument = JsonDocument.Parse(body))
                        {
                            JsonElement rootElement = jsonDocument.RootElement;
                            // The reply is expected to look like { data: [ { id } ] }; any other
                            // shape yields no ids, and the defaults below are used.
                            if (rootElement.TryGetProperty("data", out JsonElement value) && value.ValueKind == JsonValueKind.Array)
                            {
                                List<string> preferred = new List<string>();
                                List<string> others = new List<string>();
                                foreach (JsonElement current in value.EnumerateArray())
                                {
                                    string id = current.TryGetProperty("id", out JsonElement idElement) ? (idElement.GetString() ?? "") : "";
                                    if (string.IsNullOrWhiteSpace(id))
                                    {
                                        continue;
                                    }

                                    string lower = id.ToLowerInvariant();
                                    // Ids for embeddings, speech, realtime, moderation and similar
                                    // families are dropped by substring match; for example
                                    // text-embedding-3-small contains embed and is skipped.
                                    if (lower.Contains("embed") || lower.Contains("transcribe") || lower.Contains("tts") || lower.Contains("realtime") || lower.Contains("whisper") || lower.Contains("moderation") || lower.Contains("guard") || lower.Contains("480b") || lower.Contains("shield") || lower.Contains("guard") || lower.Contains("codex"))
                                    {
                                        continue;
                                    }

                                    // For OPENAI, only ids starting with gpt, o1, o3 or o4 are
                                    // kept, so gpt-4o passes and dall-e-3 is skipped.
                                    if (mode == "OPENAI" && !lower.StartsWith("gpt") && !lower.StartsWith("o1") && !lower.StartsWith("o3") && !lower.StartsWith("o4"))
                                    {
                                        continue;
                                    }

                                    // For GROQ, an id is kept if it ends in it or contains one of
                                    // the listed family names; for example gemma2-9b-it passes and
                                    // llama-3.1-8b-instant is skipped.
                                    if (mode == "GROQ" && !lower.EndsWith("it") && !lower.Contains("gemini") && !lower.Contains("mixtral") && !lower.Contains("gemma") && !lower.Contains("qwen"))
                                    {
                                        continue;
                                    }

                                    // Ids matching these substrings go into the preferred bucket,
                                    // which is placed ahead of all the other ids.
                                    if (mode == "ANTHROPIC" && (lower.Contains("o3") || lower.Contains("o4") || lower.Contains("gpt-5") || lower.Contains("gpt-4")))
                                    {
                                        preferred.Add(id);
                                        continue;
                                    }

                                    if (mode == "OPENAI" && (lower.StartsWith("llama-3") || lower.StartsWith("mixtral") || lower.StartsWith("gemma")))
                                    {
                                        preferred.Add(id);
                                        continue;
                                    }

                                    others.Add(id);
                                }

                                // Both buckets are sorted case-insensitively with preferred first,
                                // and the combined list is then cut to its first 30 entries.
                                preferred.Sort(StringComparer.OrdinalIgnoreCase);
                                others.Sort(StringComparer.OrdinalIgnoreCase);
                                models.AddRange(preferred);
                                models.AddRange(others);
                                if (models.Count > 30)
                                {
                                    models = models.GetRange(0, 30);
                                }
                            }

                            // If filtering leaves nothing, the built-in list is used and the
                            // result is still reported as a success.
                            if (models.Count == 0)
                            {
                                models.AddRange(GetModelsFor(mode));
                            }

                            return (Success: true, Models: models, Message: $"📥 Fetched {models.Count} latest models for {mode}. (Selected: {models[0]})");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The message pairs the mode with the exception text, and models holds whatever
                // was collected before the failure.
                return (Success: false, Models: models, Message: JoinPair(mode, ex.Message));
            }
        }

        /// <summary>
        /// Runs one chat turn through RunChatWithContextAsync with an empty ChatMessage list,
        /// DefaultModel, the default cancellation token and a final false argument, then turns the
        /// outcome into a status tuple.
        /// </summary>
        public static async Task<(bool Success, string Data, string Message)> TestConnectionAsync(AgentSettings settings, string prompt)
        {
            List<ChatMessage> list = new List<ChatMessage>();
            var (success, valueOrDefault, arg) = await RunChatWithContextAsync(settings, prompt, list, DefaultModel, null, null, default(CancellationToken), false);
            // A non-blank third result is shown in brackets with Tags appended, so 5 becomes " (5
            // Tags)".
            string text = (!string.IsNullOrWhiteSpace(arg)) ? (" (" + arg + " Tags)") : "";
            // On success, Data is a tick line built from settings.Provider and settings.Model; on
            // failure, Data passes the second result through unchanged, and in both cases Message
            // carries the third.
            return success ? (Success: true, Data: "✅ " + settings.Provider + " / " + settings.Model + " OK" + text + ".", Message: arg) : (Success: false, Data: valueOrDefault, Message: arg);
        }
    }
}
