/*
 * Reads boundary polygons through a chain of fallbacks, and runs AI key checks and chat requests
 * that retry with other models. ReadPolygonPoints tries point pairs stored in JSON data first,
 * then several boundary sources, and returns the first that has at least three points.
 * ValidateKeyAsync and RunChatWithContextAsync both start from the provider that DetectProvider
 * infers from the key. The first checks the key by listing models through FetchModelsAsync. The
 * second sends a chat request for the chosen provider and, on failure, retries with other model
 * ids. A retry that succeeds writes that model into settings and saves them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using App;

namespace CadTools
{
    public static partial class AreaSplitter
    {
        /// <summary>
        /// The sources are tried in a fixed order, and each must give at least three points.
        /// Returns null when none does, so callers must handle null.
        /// </summary>
        private static List<Autodesk.AutoCAD.Geometry.Point2d> ReadPolygonPoints(ref ValueBox boundaryBox, ref ElementBox data)
        {
            {
                if (data.Element.TryGetProperty(Resources.ResourceStrings.Et(), out System.Text.Json.JsonElement scopePoints) && scopePoints.ValueKind == System.Text.Json.JsonValueKind.Array)

                {
                    List<Autodesk.AutoCAD.Geometry.Point2d> nestturbo = new List<Autodesk.AutoCAD.Geometry.Point2d>();
                    // Bad entries are skipped rather than failing the read. For example,
                    // [[0,0],[10,0],[7],[10,"a"],[10,5]] keeps (0,0), (10,0) and (10,5). That is
                    // three points, so the JSON path wins.
                    foreach (System.Text.Json.JsonElement pointElement in scopePoints.EnumerateArray())
                    {
                        if (pointElement.ValueKind != System.Text.Json.JsonValueKind.Array || pointElement.GetArrayLength() < 2)
                            continue;
                        if (!pointElement[0].TryGetDouble(out double x))
                            continue;
                        if (!pointElement[1].TryGetDouble(out double bind))
                            continue;
                        nestturbo.Add(new Autodesk.AutoCAD.Geometry.Point2d(x, bind));
                    }
                    // When the JSON array holds fewer than three usable pairs, control falls
                    // through to the boundary sources below instead of returning.
                    if (nestturbo.Count >= 3)
                        return nestturbo;
                }
            }
            if (boundaryBox.Value != null && boundaryBox.Value.GetPoints().Count >= 3)
                return new List<Autodesk.AutoCAD.Geometry.Point2d>(
                    boundaryBox.Value.GetPoints());
            // Reached when boundaryBox.Value is null or its GetPoints() has fewer than three entries.
            // BuildReport is passed that same value, which may be null.
            BoundaryInfo habiteless = BuildReport(boundaryBox.Value);
            if (habiteless != null && habiteless.GetPoints().Count >= 3)
                return new List<Autodesk.AutoCAD.Geometry.Point2d>(habiteless.GetPoints());
            string caution;
            // The last fallback. Its warning text in caution is discarded, and only the out
            // boundary is used.
            if (ScopeMarkerAttribute(out BoundaryInfo nestinguent, out caution) && nestinguent != null && nestinguent.GetPoints().Count >= 3)
                return nestinguent.GetPoints();
            return null;
        }

        /// <summary>
        /// Returns (success, provider actually used, model list, message). Success needs a
        /// successful fetch and a non-empty model list.
        /// </summary>
        internal static async Task<(bool, string, List<string>, string)> ValidateKeyAsync(string apiKey, string provider, string endpoint, CancellationToken cancellationToken)
        {
            string dealmale = apiKey;
            if (dealmale == null)
                dealmale = Resources.ResourceStrings.C();
            // A provider detected from the key takes priority. The provider argument is used only
            // when detection returns null, and then it is trimmed and upper-cased, with the L()
            // value as its default.
            string key = dealmale.Trim();
            string s = DetectProvider(key);
            if (s == null)
                s = (provider ?? Resources.ResourceStrings.L()).Trim().ToUpperInvariant();
            string resolvedProvider = s;

            (bool, List<string>, string) rawLease = await FetchModelsAsync(resolvedProvider, key, endpoint, cancellationToken);
            bool Input5 = rawLease.Item1;
            List<string> models = rawLease.Item2;
            string message = rawLease.Item3;
            if (Input5 && models.Count > 0)
            {
                return (true, resolvedProvider, models, Resources.ResourceStrings.avE() + resolvedProvider + Resources.ResourceStrings.ave() + message);
            }
            // Keys with the aj() prefix, but neither the ah() nor the aI() prefix, get one more
            // attempt under a second provider. That provider is N(), or l() when N() was the one
            // just tried.
            if (key.StartsWith(Resources.ResourceStrings.aj(), StringComparison.Ordinal) && !key.StartsWith(Resources.ResourceStrings.ah(), StringComparison.Ordinal) && !key.StartsWith(Resources.ResourceStrings.aI(), StringComparison.Ordinal))
            {
                string alternate = ((!(resolvedProvider == Resources.ResourceStrings.N())) ? Resources.ResourceStrings.N() : Resources.ResourceStrings.l());
                (bool, List<string>, string) rawLease2 = await FetchModelsAsync(alternate, key, endpoint, cancellationToken);
                bool Info2 = rawLease2.Item1;
                List<string> Boundary = rawLease2.Item2;
                string info = rawLease2.Item3;
                if (Info2 && Boundary.Count > 0)
                {
                    return (true, alternate, Boundary, Resources.ResourceStrings.avE() + alternate + Resources.ResourceStrings.ave() + info);
                }
            }
            // On failure, the first attempt's provider, models and message are reported, even if
            // the second attempt also ran.
            return (false, resolvedProvider, models, message);
        }

        /// <summary>
        /// Returns (success, reply or error text, third item). After a retry succeeds, the third
        /// item is the model id that worked. On the first failed attempt, it is read as a suggested
        /// alternate model.
        /// </summary>
        internal static async Task<(bool, string, string)> RunChatWithContextAsync(AgentSettings settings, string apiKey, List<ChatMessage> messages, string prompt, BoundaryInfo boundary, DocumentMemory context, CancellationToken cancellationToken, bool includeContext)
        {
            string provider = (settings.Provider ?? Resources.ResourceStrings.L()).Trim().ToUpperInvariant();
            string detectedProvider = DetectProvider(apiKey);
            // Settings are overwritten with the detected provider and its default model only when
            // all of these hold: something was detected, the provider is not m(), and the two
            // differ. The pairing of provider N() with detected l() is left unchanged.
            if (!string.IsNullOrWhiteSpace(detectedProvider) && provider != Resources.ResourceStrings.m() && !string.Equals(provider, detectedProvider, StringComparison.OrdinalIgnoreCase) && (!(provider == Resources.ResourceStrings.N()) || !(detectedProvider == Resources.ResourceStrings.l())))
            {
                provider = detectedProvider;
                settings.Provider = provider;
                settings.Model = GetDefaultModel(provider);
            }
            string model = ((!string.IsNullOrWhiteSpace(settings.Model)) ? settings.Model.Trim() : GetDefaultModel(provider));
            // For any provider other than m(), a blank key fails at once without sending a
            // request. The error message names the provider.
            if (provider != Resources.ResourceStrings.m() && string.IsNullOrWhiteSpace(apiKey))
            {
                return (false, Resources.ResourceStrings.avF() + provider + Resources.ResourceStrings.avf() + provider + Resources.ResourceStrings.avG(), (string)null);
            }
            if (apiKey == null)
                apiKey = string.Empty;
            string requestText = prompt.Trim();
            // Context is prepended only when the caller asks for it and settings.UseContext also allows
            // it. Blank context text leaves the prompt unchanged.
            if (includeContext && settings.UseContext)
            {
                string key = BuildContextText(BuildReport(boundary), context);
                if (!string.IsNullOrWhiteSpace(key))
                {
                    requestText = key + Resources.ResourceStrings.avg() + requestText;
                }
            }

            // Sends one request with the given model id to the provider chosen above. Any
            // unmatched provider falls through to the final SendRequestAsync call. For m(), the
            // first argument comes from settings.Endpoint when it is not blank.
            async Task<(bool, string, string)> ResolveAsync(string modelId)
            {
                string text = provider;
                if (text == Resources.ResourceStrings.L())
                    return await SendRequestAsync(Resources.ResourceStrings.aZI(), Resources.ResourceStrings.aZi(), apiKey.Trim(), modelId, messages, requestText, cancellationToken);
                if (text == Resources.ResourceStrings.n())
                    return await SendRequestAsync(Resources.ResourceStrings.aZJ(), Resources.ResourceStrings.aZj(), apiKey.Trim(), modelId, messages, requestText, cancellationToken);
                if (text == Resources.ResourceStrings.d())
                    return await ExecuteActionsAsync(apiKey.Trim(), modelId, messages, requestText, cancellationToken);
                if (text == Resources.ResourceStrings.M())
                    return await PostMessagesAsync(apiKey.Trim(), modelId, messages, requestText, cancellationToken);
                if (text == Resources.ResourceStrings.N())
                    return await SendRequestAsync(Resources.ResourceStrings.aZK(), Resources.ResourceStrings.fC(), apiKey.Trim(), modelId, messages, requestText, cancellationToken);
                if (text == Resources.ResourceStrings.m())
                    return await SendRequestAsync(((!string.IsNullOrWhiteSpace(settings.Endpoint)) ? settings.Endpoint.Trim() : Resources.ResourceStrings.e()), Resources.ResourceStrings.aZk(), apiKey.Trim(), modelId, messages, requestText, cancellationToken);
                return await SendRequestAsync(Resources.ResourceStrings.aZL(), Resources.ResourceStrings.aZl(), apiKey.Trim(), modelId, messages, requestText, cancellationToken);
            }

            try
            {
                (bool, string, string) first = await ResolveAsync(model);
                if (first.Item1)
                {
                    return first;
                }
                // No retry when the failure gives no suggested model and its text lacks the avH()
                // marker. There is also no retry for provider m().
                if ((string.IsNullOrWhiteSpace(first.Item3) && !StringExtensions.ContainsWithComparison(first.Item2, Resources.ResourceStrings.avH(), StringComparison.OrdinalIgnoreCase)) || provider == Resources.ResourceStrings.m())
                {
                    return first;
                }
                string alternate = first.Item3;
                // When no usable suggestion came back, the first listed model that differs from
                // the current one is used instead.
                if (string.IsNullOrWhiteSpace(alternate) || string.Equals(alternate, model, StringComparison.OrdinalIgnoreCase))
                {
                    (bool, List<string>, string) rawLease = await FetchModelsAsync(provider, apiKey, settings.Endpoint, cancellationToken);
                    bool typeInfo = rawLease.Item1;
                    List<string> alternates = rawLease.Item2;
                    if (typeInfo && alternates.Count > 0)
                    {
                        foreach (string typeInfo2 in alternates)
                        {
                            if (!string.Equals(typeInfo2, model, StringComparison.OrdinalIgnoreCase))
                            {
                                alternate = typeInfo2;
                                break;
                            }
                        }
                    }
                }
                if (string.IsNullOrWhiteSpace(alternate) || string.Equals(alternate, model, StringComparison.OrdinalIgnoreCase))
                {
                    return first;
                }
                (bool, string, string) Info2 = await ResolveAsync(alternate);
                if (Info2.Item1)
                {
                    settings.Model = alternate;
                    Save(settings);
                    return (true, Info2.Item2, alternate);
                }
                (bool, List<string>, string) rawLease2 = await FetchModelsAsync(provider, apiKey, settings.Endpoint, cancellationToken);
                bool typeInfo3 = rawLease2.Item1;
                List<string> reader = rawLease2.Item2;
                if (typeInfo3 && reader.Count > 0)
                {
                    // Only the first listed model that differs from both tried ids gets a request.
                    // The break ends the loop after that single attempt, whether it fails or not.
                    foreach (string candidate in reader)
                    {
                        if (string.Equals(candidate, model, StringComparison.OrdinalIgnoreCase) || string.Equals(candidate, alternate, StringComparison.OrdinalIgnoreCase))
                            continue;
                        (bool, string, string) Info3 = await ResolveAsync(candidate);
                        if (Info3.Item1)
                        {
                            settings.Model = candidate;
                            Save(settings);
                            return (true, Info3.Item2, candidate);
                        }
                        break;
                    }
                }
                // When every fallback fails, the original failure is returned, not the later ones.
                return first;
            }
            catch (TaskCanceledException)
            {
                // Cancellation becomes a failed result with a fixed message, not a thrown
                // exception. Any other exception is reported the same way, using its Message.
                return (false, JoinPair(provider, Resources.ResourceStrings.avh()), (string)null);
            }
            catch (Exception ex)
            {
                return (false, JoinPair(provider, ex.Message), (string)null);
            }
        }
    }

}
