/*
 * Defines the JSON shapes for the licence exchange and a separate options record. A server reply
 * carries an ok flag, a code, a message and an optional signed token. The token holds its payload
 * and signature as two plain strings, and the licence claims are a separate type. Every
 * JSON-mapped string starts empty, so reading an object whose field is missing never leaves it
 * null. The options record keeps its data in private fields, read and written only through Get/Set
 * method pairs.
 */
#nullable enable
using System;
using System.Text.Json.Serialization;

namespace TORRINOR
{
    /// <summary>
    /// Token firmado: payload y firma.
    /// </summary>
    public sealed class TokenFirmadoCw
    {
        /// <summary>
        /// If the JSON has no "payload" field, System.Text.Json leaves this initial empty string in
        /// place.
        /// </summary>
        [JsonPropertyName("payload")] public string Payload { get; set; } = string.Empty;

        /// <summary>
        /// Only stored here; nothing in this type checks the signature against the payload.
        /// </summary>
        [JsonPropertyName("signature")] public string Signature { get; set; } = string.Empty;
    }

    /// <summary>Claims de licencia.</summary>
    public sealed class LicenciaPayloadCw
    {
        [JsonPropertyName("ver")] public string Version { get; set; } = string.Empty;

        [JsonPropertyName("clave")] public string Clave { get; set; } = string.Empty;

        [JsonPropertyName("plan")] public string Plan { get; set; } = string.Empty;

        [JsonPropertyName("estado")] public string Estado { get; set; } = string.Empty;

        /// <summary>
        /// Together with NombrePc, ties the claims to one machine.
        /// </summary>
        [JsonPropertyName("hwid")] public string Hwid { get; set; } = string.Empty;

        [JsonPropertyName("nombre_pc")] public string NombrePc { get; set; } = string.Empty;

        [JsonPropertyName("cliente_nombre")] public string ClienteNombre { get; set; } = string.Empty;

        [JsonPropertyName("cliente_correo")] public string ClienteCorreo { get; set; } = string.Empty;

        /// <summary>
        /// Stays false when the field is absent, so a reply without it reads as non-permanent.
        /// </summary>
        [JsonPropertyName("es_permanente")] public bool EsPermanente { get; set; }

        /// <summary>
        /// The UTC times are kept as raw text rather than DateTime, so malformed dates do not fail
        /// deserialization. Any consumer must parse them itself.
        /// </summary>
        [JsonPropertyName("servidor_utc")] public string ServidorUtc { get; set; } = string.Empty;

        [JsonPropertyName("fecha_caducidad_utc")] public string FechaCaducidadUtc { get; set; } = string.Empty;

        [JsonPropertyName("lease_hasta_utc")] public string LeaseHastaUtc { get; set; } = string.Empty;
    }

    /// <summary>
    /// Respuesta de la API de licencias.
    /// </summary>
    public sealed class RespuestaApiLicencia
    {
        /// <summary>
        /// Stays false when the field is absent, so a reply without it reads as not ok.
        /// </summary>
        [JsonPropertyName("ok")] public bool Ok { get; set; }

        [JsonPropertyName("codigo")] public string Codigo { get; set; } = string.Empty;

        [JsonPropertyName("mensaje")] public string Mensaje { get; set; } = string.Empty;

        /// <summary>
        /// Null when the reply has no token, so callers must test it before reading Payload or
        /// Signature.
        /// </summary>
        [JsonPropertyName("token")]
        public TokenFirmadoCw? Token { get; set; }
    }
}

namespace App
{
    using System;

    /// <summary>
    /// Every value is stored and returned exactly as given, with no validation.
    /// </summary>
    public sealed class OptionsRecord
    {
        [System.Runtime.CompilerServices.SpecialName]
        public bool GetIsEnabled() { return isEnabled; }
        [System.Runtime.CompilerServices.SpecialName]
        public void SetIsEnabled(bool value) { isEnabled = value; }
        [System.Runtime.CompilerServices.SpecialName]
        public bool GetIsHidden() { return isHidden; }
        [System.Runtime.CompilerServices.SpecialName]
        public void SetIsHidden(bool value) { isHidden = value; }
        [System.Runtime.CompilerServices.SpecialName]
        public bool GetIsLocked() { return isLocked; }
        [System.Runtime.CompilerServices.SpecialName]
        public void SetIsLocked(bool value) { isLocked = value; }
        [System.Runtime.CompilerServices.SpecialName]
        public bool GetIsReadOnly() { return isReadOnly; }
        [System.Runtime.CompilerServices.SpecialName]
        public void SetIsReadOnly(bool value) { isReadOnly = value; }
        [System.Runtime.CompilerServices.SpecialName]
        public string GetTitle() { return title; }
        [System.Runtime.CompilerServices.SpecialName]
        public void SetTitle(string value) { title = value; }
        [System.Runtime.CompilerServices.SpecialName]
        public string GetSubtitle() { return subtitle; }
        [System.Runtime.CompilerServices.SpecialName]
        public void SetSubtitle(string value) { subtitle = value; }
        [System.Runtime.CompilerServices.SpecialName]
        public string GetDescription() { return description; }
        [System.Runtime.CompilerServices.SpecialName]
        public void SetDescription(string value) { description = value; }
        [System.Runtime.CompilerServices.SpecialName]
        public string GetNotes() { return notes; }
        [System.Runtime.CompilerServices.SpecialName]
        public void SetNotes(string value) { notes = value; }
        [System.Runtime.CompilerServices.SpecialName]
        public string GetCategory() { return category; }
        [System.Runtime.CompilerServices.SpecialName]
        public void SetCategory(string value) { category = value; }
        [System.Runtime.CompilerServices.SpecialName]
        public bool GetIsDefault() { return isDefault; }
        [System.Runtime.CompilerServices.SpecialName]
        public void SetIsDefault(bool value) { isDefault = value; }
        /// <summary>
        /// Null means no date is set. Nothing here checks that the start date comes before the end
        /// date.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public System.Nullable<System.DateTime> GetStartDate() { return startDate; }
        [System.Runtime.CompilerServices.SpecialName]
        public void SetStartDate(System.Nullable<System.DateTime> value) { startDate = value; }
        [System.Runtime.CompilerServices.SpecialName]
        public System.Nullable<System.DateTime> GetEndDate() { return endDate; }
        [System.Runtime.CompilerServices.SpecialName]
        public void SetEndDate(System.Nullable<System.DateTime> value) { endDate = value; }

        /// <summary>
        /// Accepts any int and defaults to 0.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public int GetPriority() { return priority; }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetPriority(int value) { priority = value; }

        [System.Runtime.CompilerServices.SpecialName]
        public string GetTag() { return tag; }

        [System.Runtime.CompilerServices.SpecialName]
        public void SetTag(string value) { tag = value; }

        /// <summary>
        /// All four flags start false.
        /// </summary>
        private bool isEnabled, isHidden, isLocked, isReadOnly;
        /// <summary>
        /// Each new instance starts title, subtitle, notes, category and tag from
        /// ResourceStrings.C(), while description uses ResourceStrings.tG(). These initializers run
        /// once per construction.
        /// </summary>
        private string title = Resources.ResourceStrings.C();
        private string subtitle = Resources.ResourceStrings.C();
        private string description = Resources.ResourceStrings.tG();
        private string notes = Resources.ResourceStrings.C();
        private string category = Resources.ResourceStrings.C();
        private bool isDefault;
        /// <summary>
        /// Both dates start null.
        /// </summary>
        private System.Nullable<System.DateTime> startDate, endDate;
        private int priority;
        private string tag = Resources.ResourceStrings.C();
    }
}
