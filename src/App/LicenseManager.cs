/*
 * The licence client. Every licensed command asks EnsureLicensed, which has the licence server
 * validate this machine's stored key for the module; only an answer whose token is signed with the
 * maker's key lets the command run. The server address is a setting (the TORRINOR_LICENSE_SERVER environment
 * variable); without it no check can pass. The last answer is kept in the user's profile so the
 * account window can show the licence state.
 */
#nullable enable
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using TORRINOR;

namespace App
{
    public static class LicenseManager
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private static readonly string TokenFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TORRINOR", "licencia.json");

        private static string? ServerUrl => Environment.GetEnvironmentVariable("TORRINOR_LICENSE_SERVER")?.TrimEnd('/');

        /// <summary>
        /// The maker's public key that signs licence tokens. It is not part of this source, so no
        /// token verifies and no server, setting or stored file can open the gate.
        /// </summary>
        private const string PublicKeyPem = "";

        /// <summary>True when the token's signature over its payload verifies with the maker's key.</summary>
        private static bool IsSigned(TokenFirmadoCw? token)
        {
            if (token == null) { return false; }
            try { return Utilities.VerifySignature(PublicKeyPem, Encoding.UTF8.GetBytes(token.Payload), Convert.FromBase64String(token.Signature)); }
            catch (FormatException) { return false; }
        }

        /// <summary>A stable id of this machine and user: SHA-256 of machine name, user and OS, as hex.</summary>
        public static string ComputeHardwareId()
        {
            byte[] hash = Utilities.ComputeSha256(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName + "|" + Environment.OSVersion.Platform));
            return BitConverter.ToString(hash, 0, 16).Replace("-", "");
        }

        /// <summary>
        /// The gate of every licensed command: true only when the server validates the stored key
        /// for <paramref name="module"/>. On refusal the reason goes to the command line when
        /// <paramref name="notify"/> is set.
        /// </summary>
        public static bool EnsureLicensed(string module, bool notify)
        {
            var (ok, message) = Task.Run(() => CallAsync("validar", module, null, null, null)).GetAwaiter().GetResult();
            if (!ok && notify)
            {
                Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nLicencia no valida (" + module + "): " + message + "\n");
            }
            return ok;
        }

        public static async Task RefreshAsync() => await ValidateAsync().ConfigureAwait(false);

        public static Task<(bool, string)> ValidateAsync() => CallAsync("validar", null, null, null, null);

        public static Task<(bool, string)> ActivateAsync(string key, string user, string email) => CallAsync("activar", null, key, user, email);

        public static Task<(bool, string)> RegisterAsync(string user, string email) => CallAsync("registrar", null, null, user, email);

        public static void DeleteLocalToken()
        {
            if (File.Exists(TokenFile)) { File.Delete(TokenFile); }
        }

        /// <summary>The licence state from the server's last answer, for the account window.</summary>
        public static OptionsRecord LoadLicenseState()
        {
            var record = new OptionsRecord();
            RespuestaApiLicencia? reply = ReadStored();
            if (reply == null) { return record; }
            record.SetTag(reply.Mensaje);
            LicenciaPayloadCw? claims = reply.Token == null ? null : JsonSerializer.Deserialize<LicenciaPayloadCw>(reply.Token.Payload);
            if (claims == null) { record.SetIsLocked(reply.Codigo == "bloqueada"); return record; }
            record.SetTitle(claims.Clave);
            record.SetNotes(claims.ClienteNombre);
            record.SetCategory(claims.ClienteCorreo);
            record.SetDescription(claims.Plan);
            record.SetIsDefault(claims.EsPermanente);
            record.SetStartDate(ParseUtc(claims.ServidorUtc));
            record.SetEndDate(ParseUtc(claims.FechaCaducidadUtc));
            bool expired = !claims.EsPermanente && record.GetEndDate().HasValue && record.GetEndDate()!.Value < DateTime.UtcNow;
            record.SetIsEnabled(reply.Ok && IsSigned(reply.Token) && claims.Estado == "activa" && !expired);
            record.SetIsHidden(expired);
            record.SetIsLocked(claims.Estado == "bloqueada");
            if (record.GetEndDate().HasValue) { record.SetPriority(Math.Max(0, (int)(record.GetEndDate()!.Value - DateTime.UtcNow).TotalDays)); }
            return record;
        }

        private static DateTime? ParseUtc(string text) => DateTime.TryParse(text, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime value) ? value : (DateTime?)null;

        private static RespuestaApiLicencia? ReadStored()
        {
            try { return File.Exists(TokenFile) ? JsonSerializer.Deserialize<RespuestaApiLicencia>(File.ReadAllText(TokenFile)) : null; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Posts the request to the server and keeps its answer. The key comes from the stored
        /// answer when none is given. A licence reply counts only when the server says ok and its
        /// token carries this machine's id under a valid signature; a registration needs no token.
        /// </summary>
        private static async Task<(bool, string)> CallAsync(string action, string? module, string? key, string? user, string? email)
        {
            string? server = ServerUrl;
            if (string.IsNullOrEmpty(server)) { return (false, "Servidor de licencias no configurado."); }
            RespuestaApiLicencia? stored = ReadStored();
            LicenciaPayloadCw? storedClaims = stored?.Token == null ? null : JsonSerializer.Deserialize<LicenciaPayloadCw>(stored.Token.Payload);
            string hwid = ComputeHardwareId();
            var body = new { hwid, nombre_pc = Environment.MachineName, clave = key ?? storedClaims?.Clave ?? "", usuario = user ?? storedClaims?.ClienteNombre ?? "", correo = email ?? storedClaims?.ClienteCorreo ?? "", modulo = module ?? "" };
            try
            {
                using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                using HttpResponseMessage response = await Http.PostAsync(server + "/licencia/" + action, content).ConfigureAwait(false);
                RespuestaApiLicencia reply = JsonSerializer.Deserialize<RespuestaApiLicencia>(await response.Content.ReadAsStringAsync().ConfigureAwait(false)) ?? new RespuestaApiLicencia();
                LicenciaPayloadCw? claims = reply.Token == null ? null : JsonSerializer.Deserialize<LicenciaPayloadCw>(reply.Token.Payload);
                bool ok = reply.Ok && (reply.Token == null ? action == "registrar" : claims?.Hwid == hwid && IsSigned(reply.Token));
                if (action != "registrar" || reply.Token != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(TokenFile)!);
                    File.WriteAllText(TokenFile, JsonSerializer.Serialize(reply));
                }
                return (ok, reply.Mensaje);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is JsonException || ex is UriFormatException)
            {
                return (false, ex.Message);
            }
        }
    }
}
