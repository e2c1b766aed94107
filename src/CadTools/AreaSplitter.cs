/*
 * Persists the assistant's settings as an indented JSON file in the current user's roaming
 * application-data folder, and encrypts API keys with AES under a key derived from the machine and
 * the Windows user. It also maps provider ids to model lists, display labels and key prefixes.
 * Load and Save use the same property names, so what Save writes Load reads back, and missing or
 * malformed entries fall back to defaults. The network methods of the other parts share one
 * HttpClient with a 60-second timeout, and the file and crypto methods catch their exceptions,
 * reporting failure through return values or, in Save, silently.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.IO;
using System.Linq;

namespace CadTools
{
    /// <summary>
    /// Catálogo y gestor de proveedores de IA soportados (BYOK - Bring Your Own Key).
    /// </summary>
    public static partial class AreaSplitter
    {
        /// <summary>
        /// Folder under the roaming application-data path of the current Windows user; Save creates
        /// it on demand, while Load only reads the settings file inside it if that file exists.
        /// </summary>
        private static readonly string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorriNor2027");
        private static readonly string settingsFile = Path.Combine(dataFolder, "ia_config.json");
        public static readonly string OutputFile;
        private const string AesKeyLabel = "TORRINOR_2027_AGENTE_IA_LOCAL_BYOK_AES256";

        /// <summary>
        /// Shared by ValidateKeyAsync and FetchModelsAsync so connections are reused; the 60-second
        /// Timeout applies to each request, and on expiry it surfaces as the TaskCanceledException
        /// that both methods catch.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient()
        {
            Timeout = TimeSpan.FromSeconds(60)
        };

        /// <summary>
        /// Chat web sites offered in the agent window's browser view, chosen by Id, ignoring case;
        /// the window falls back to the first one.
        /// </summary>
        public static readonly IReadOnlyList<DivisionPreset> Presets;

        /// <summary>
        /// Tool protocol appended to the system prompt. It tells the model to end a reply with one
        /// or more JSON objects wrapped in [CW_ACCION] and [/CW_ACCION] markers, each with a tipo
        /// taken from the 17 listed tools plus that tool's parameters, so renaming a tool or
        /// parameter here changes what the model will emit.
        /// </summary>
        private const string InteractionProtocolPrompt =
            "PROTOCOLO DE INTERACCIÓN DIRECTA CON CIVIL 3D 2027 Y WORD (CW IA):\n" +
            "Tienes conexión viva directa con Autodesk Civil 3D 2027. Siempre que el usuario pida actuar sobre el dibujo, plano o memoria, NO pidas confirmación ni digas que no puedes acceder al CAD: ejecuta la acción incluyendo al final uno o más bloques JSON exactos:\n" +
            "[CW_ACCION]\n" +
            "{\"tipo\":\"dividir_poligono\",\"partes\":3,\"orientacion\":\"AUTO\",\"etiquetar\":true,\"descripcion\":\"Dividir terreno en 3 partes iguales\"}\n" +
            "[/CW_ACCION]\n" +
            "Catálogo completo de herramientas disponibles:\n" +
            "1) dividir_poligono: partes (int >= 2), orientacion (\"AUTO\" | \"VERTICAL\" | \"HORIZONTAL\"), angulo (opcional 0..180), porcentajes (opcional [50,30,20]), capa (opcional), etiquetar (true/false), descripcion.\n" +
            "2) acotar_poligono: capa (opcional, ej. \"CYLAVEL_IA_ACOTADO\"), mostrar_rumbos (true/false), numerar_vertices (true/false), descripcion. (Acota distancias, rumbos y vértices V1, V2... sobre cada lado del polígono).\n" +
            "3) insertar_cuadro_coordenadas: capa (opcional, ej. \"CYLAVEL_IA_CUADRO\"), titulo (opcional), descripcion. (Dibuja una tabla real en Civil 3D con Vértice, Lado, Distancia, Rumbo, Este, Norte, Área y Perímetro).\n" +
            "4) etiquetar_poligonos: capa_filtro (opcional, vacío = polígono activo o todos), capa_texto (opcional), descripcion. (Coloca etiquetas de Área y Perímetro centradas en cada lote/polígono).\n" +
            "5) dibujar_poligono: capa (string), cerrado (true/false), puntos ([[este,norte],...]), descripcion.\n" +
            "6) dibujar_rectangulo: ancho (double m), alto (double m), este (opcional double), norte (opcional double), capa (opcional), etiquetar (true/false), descripcion.\n" +
            "7) dibujar_circulo: radio (double m), este (opcional double), norte (opcional double), capa (opcional), descripcion.\n" +
            "8) crear_capa: nombre (string), color (entero ACI 1..255), descripcion.\n" +
            "9) cambiar_capa: capa_origen (string), capa_destino (string), color_destino (opcional ACI), descripcion.\n" +
            "10) borrar_capa_ia: capa (string, debe empezar con CYLAVEL_IA_), descripcion.\n" +
            "11) insertar_nota: texto (string), capa (string), altura (double), descripcion.\n" +
            "12) zoom_dibujo: objetivo (\"POLIGONO\" | \"TODO\"), descripcion.\n" +
            "13) corregir_layout: layout (opcional), bloquear_viewports (true/false), alinear_norte (true/false), no_imprimir_marco_vp (true/false), oscurecer_colores_claros (true/false), descripcion.\n" +
            "14) editar_memoria_docx: reemplazos ([{\"buscar\":\"texto exacto actual\",\"reemplazar\":\"texto corregido\"}, ...]), descripcion.\n" +
            "15) guardar_memoria_nueva: titulo (string), contenido (string), descripcion.\n" +
            "16) abrir_modulo: modulo (GEOLLAQTA | VISOR_BGR | CW_EARTH | LOTIZAR | ZONA_RURAL | ZONA_URBANA | CW_EXCEL | CW_DATOS | CONVERSOR_DATUM | CONVERSOR_UNITS), descripcion.\n" +
            "17) ejecutar_comando_cad: comando (string de comando AutoCAD/Civil 3D seguro, ej. \"_REGEN \", \"_ZOOM _E \"), descripcion.\n" +
            "Puedes emitir múltiples bloques [CW_ACCION] en secuencia si el usuario pide varias tareas a la vez (por ejemplo dividir el terreno, acotar lados e insertar cuadro de coordenadas).";

        /// <summary>
        /// Persona text followed by InteractionProtocolPrompt; both are const strings, so the
        /// concatenation happens at compile time and editing either one changes this value.
        /// </summary>
        private const string AgentSystemPrompt =
            "Eres CW IA, agente técnico experto integrado nativamente dentro de CW TOOLS 2027.1 para Autodesk Civil 3D 2027 (EMPRESA DEMO S.A.C.). Tienes acceso directo al estado vivo del dibujo activo (polígonos, coordenadas UTM, capas, objetos Civil 3D, selección y Layouts). Dominas Saneamiento Físico Legal de Predios (SFLP) en Perú (SUNARP, COFOPRI, Ley 31145, Ley 27157/28687, RNE), cartografía en Layout (escalas, textos en mm, ploteo CTB, orientación del Norte), memorias descriptivas, geodesia UTM WGS-84 / PSAD-56 y AutoLISP. Responde siempre en español técnico claro, directo y accionable.\n\n" +
            InteractionProtocolPrompt;

        /// <summary>
        /// Carga la configuración desde disco.
        /// </summary>
        public static AgentSettings Load()
        {
            // Starts from the AgentSettings defaults, so a missing file, or any property missing
            // from the file, leaves the default value in place.
            var config = new AgentSettings();
            // Any exception, such as malformed JSON or a number where GetString expects a string,
            // jumps to the empty catch. Fields read before the failure keep their loaded values
            // and the rest keep their defaults, so the caller still gets an object.
            try
            {
                if (File.Exists(settingsFile))
                {
                    // ReadAllText drops the UTF-8 byte-order mark that Save's WriteAllText writes,
                    // so Parse receives plain JSON text.
                    var json = File.ReadAllText(settingsFile, Encoding.UTF8);
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;

                    // Each property name comes from the same resource accessor that Save uses as
                    // its dictionary key, which is what lets a saved file round-trip; a JSON null
                    // falls back to the paired default value.
                    if (root.TryGetProperty(Resources.ResourceStrings.G(), out var appKeyProp))
                    {
                        config.Mode = appKeyProp.GetString() ?? Resources.ResourceStrings.c();
                    }
                    if (root.TryGetProperty(Resources.ResourceStrings.g(), out var appKeyV2Prop))
                    {
                        config.PresetId = appKeyV2Prop.GetString() ?? Resources.ResourceStrings.D();
                    }
                    if (root.TryGetProperty(Resources.ResourceStrings.H(), out var provProp))
                    {
                        config.Provider = provProp.GetString() ?? Resources.ResourceStrings.d();
                    }
                    if (root.TryGetProperty(Resources.ResourceStrings.h(), out var keyProp))
                    {
                        config.EncryptedApiKey = keyProp.GetString() ?? Resources.ResourceStrings.E();
                    }

                    // When the provider is the d() id and the stored key passes IsLocalEndpoint,
                    // the key is replaced with E(); this check depends on both fields having been
                    // read above it.
                    if (string.Equals(config.Provider, Resources.ResourceStrings.d(), StringComparison.OrdinalIgnoreCase) && IsLocalEndpoint(config.EncryptedApiKey))
                    {
                        config.EncryptedApiKey = Resources.ResourceStrings.E();
                    }

                    if (root.TryGetProperty(Resources.ResourceStrings.I(), out var modProp))
                    {
                        // A JSON null keeps whatever model the AgentSettings constructor set,
                        // instead of falling back to a resource default.
                        config.Model = modProp.GetString() ?? config.Model;
                    }
                    if (root.TryGetProperty(Resources.ResourceStrings.i(), out var customProp))
                    {
                        config.Endpoint = customProp.GetString() ?? Resources.ResourceStrings.C();
                    }
                    if (root.TryGetProperty(Resources.ResourceStrings.J(), out var memProp))
                    {
                        // Only real JSON booleans are taken; a quoted "true" or a number leaves
                        // the default, because GetBoolean would throw on them.
                        if (memProp.ValueKind == JsonValueKind.True || memProp.ValueKind == JsonValueKind.False)
                            config.UseContext = memProp.GetBoolean();
                    }
                    if (root.TryGetProperty(Resources.ResourceStrings.j(), out var autoProp))
                    {
                        if (autoProp.ValueKind == JsonValueKind.True || autoProp.ValueKind == JsonValueKind.False)
                            config.AutoRunActions = autoProp.GetBoolean();
                    }
                }
            }
            catch { }
            return config;
        }

        /// <summary>
        /// Guarda la configuración en disco.
        /// </summary>
        public static void Save(AgentSettings config)
        {
            try
            {
                // CreateDirectory does nothing if the folder already exists, so the same call
                // works on the first run and on later runs.
                Directory.CreateDirectory(dataFolder);
                // Null strings are stored as the same defaults that Load falls back to. The two
                // booleans are boxed as bool and so serialize as JSON true and false, which is the
                // only form Load accepts back.
                var dict = new Dictionary<string, object>
                {
                    [Resources.ResourceStrings.G()] = config.Mode ?? Resources.ResourceStrings.c(),
                    [Resources.ResourceStrings.g()] = config.PresetId ?? Resources.ResourceStrings.D(),
                    [Resources.ResourceStrings.H()] = config.Provider ?? Resources.ResourceStrings.d(),
                    [Resources.ResourceStrings.h()] = config.EncryptedApiKey ?? Resources.ResourceStrings.E(),
                    [Resources.ResourceStrings.I()] = config.Model ?? Resources.ResourceStrings.C(),
                    [Resources.ResourceStrings.i()] = config.Endpoint ?? Resources.ResourceStrings.C(),
                    [Resources.ResourceStrings.J()] = config.UseContext,
                    [Resources.ResourceStrings.j()] = config.AutoRunActions
                };
                var json = JsonSerializer.Serialize(dict, new JsonSerializerOptions { WriteIndented = true });
                // Overwrites the whole file. Because of the empty catch around it, a failed write
                // from a locked file or a missing permission is silent, and the caller cannot tell
                // that the settings were not stored.
                File.WriteAllText(settingsFile, json, Encoding.UTF8);
            }
            catch { }
        }

        // --- Encriptación AES-256 (clave derivada del equipo y del usuario de Windows) ---

        private static byte[] DeriveKey()
        {
            // The key material joins the ComputeHardwareId value, the Windows user name and two
            // resource separators. Text encrypted by one user on one machine therefore will not
            // decrypt to the original for another user or on another machine.
            string uniqueHostUser = App.LicenseManager.ComputeHardwareId() + Resources.ResourceStrings.K() + Environment.UserName + Resources.ResourceStrings.k();
            byte[] rawKey = Encoding.UTF8.GetBytes(uniqueHostUser);
            // The hash output becomes aes.Key, so its length must be a valid AES key size, and 32
            // bytes gives AES-256; a wrong size makes the Key setter throw inside the callers' try
            // blocks.
            return App.Utilities.ComputeSha256(rawKey);
        }

        /// <summary>
        /// Encripta una clave API usando AES-256 protegida por la máquina y usuario actual.
        /// </summary>
        public static string Encrypt(string? textoPlano)
        {
            // Blank or null input returns before any key derivation or AES work.
            if (string.IsNullOrWhiteSpace(textoPlano)) return Resources.ResourceStrings.C();
            try
            {
                using var aes = System.Security.Cryptography.Aes.Create();
                aes.Key = DeriveKey();
                // A fresh random IV on each call means encrypting the same key twice yields
                // different strings; the IV is kept in front of the ciphertext so Decrypt can
                // recover it.
                aes.GenerateIV();

                // Surrounding spaces are trimmed before encrypting, so Decrypt gives back the
                // trimmed key.
                byte[] plainBytes = Encoding.UTF8.GetBytes(textoPlano.Trim());
                using var enc = aes.CreateEncryptor();
                byte[] encryptedBytes = enc.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

                // Layout is the 16-byte IV followed by the ciphertext. Aes.Create defaults to CBC
                // with PKCS7 padding, so a 20-character ASCII key pads to 32 cipher bytes, giving
                // 48 bytes in all and a 64-character Base64 string.
                byte[] combined = new byte[16 + encryptedBytes.Length];
                Buffer.BlockCopy(aes.IV, 0, combined, 0, 16);
                Buffer.BlockCopy(encryptedBytes, 0, combined, 16, encryptedBytes.Length);

                return Convert.ToBase64String(combined);
            }
            catch
            {
                return Resources.ResourceStrings.C();
            }
        }

        /// <summary>
        /// Desencripta una clave API AES-256.
        /// </summary>
        public static string Decrypt(string? textoCifrado)
        {
            if (string.IsNullOrWhiteSpace(textoCifrado)) return Resources.ResourceStrings.C();
            try
            {
                // A string that is not valid Base64 throws FormatException here and ends in the
                // catch.
                byte[] combined = Convert.FromBase64String(textoCifrado.Trim());
                // A blob of 16 bytes or fewer holds at most an IV and no ciphertext, so it is
                // rejected before any AES work.
                if (combined.Length <= 16) return Resources.ResourceStrings.C();

                using var aes = System.Security.Cryptography.Aes.Create();
                aes.Key = DeriveKey();

                byte[] iv = new byte[16];
                Buffer.BlockCopy(combined, 0, iv, 0, 16);
                // The IV must be the one Encrypt stored in the first 16 bytes; the remaining bytes
                // are the ciphertext, 32 of them in the 48-byte example.
                aes.IV = iv;

                using var dec = aes.CreateDecryptor();
                // A different derived key or altered data normally fails the PKCS7 padding check
                // here and throws, which the catch turns into C().
                byte[] decrypted = dec.TransformFinalBlock(combined, 16, combined.Length - 16);
                return Encoding.UTF8.GetString(decrypted);
            }
            catch
            {
                return Resources.ResourceStrings.C();
            }
        }

        /// <summary>
        /// Devuelve los modelos disponibles para el proveedor indicado.
        /// </summary>
        public static string[] GetModelsFor(string? proveedorApiId)
        {
            // Null maps to L(). The id is upper-cased and then compared with ==, an ordinal match,
            // so a branch matches only if its resource value is itself in upper case.
            string proveedor = (proveedorApiId ?? Resources.ResourceStrings.L()).ToUpperInvariant();
            if (proveedor == Resources.ResourceStrings.L())
                return new[] { Resources.ResourceStrings.O(), Resources.ResourceStrings.o(), Resources.ResourceStrings.P(), Resources.ResourceStrings.p() };
            if (proveedor == Resources.ResourceStrings.d())
                return new[] { Resources.ResourceStrings.E(), Resources.ResourceStrings.Q(), Resources.ResourceStrings.q(), Resources.ResourceStrings.R() };
            if (proveedor == Resources.ResourceStrings.l())
                return new[] { Resources.ResourceStrings.r(), Resources.ResourceStrings.S(), Resources.ResourceStrings.s(), Resources.ResourceStrings.T(), Resources.ResourceStrings.t() };
            if (proveedor == Resources.ResourceStrings.N())
                return new[] { Resources.ResourceStrings.U(), Resources.ResourceStrings.u() };
            if (proveedor == Resources.ResourceStrings.M())
                return new[] { Resources.ResourceStrings.V(), Resources.ResourceStrings.v(), Resources.ResourceStrings.W(), Resources.ResourceStrings.w() };
            if (proveedor == Resources.ResourceStrings.n())
                return new[] { Resources.ResourceStrings.X(), Resources.ResourceStrings.x(), Resources.ResourceStrings.Y() };
            if (proveedor == Resources.ResourceStrings.m())
                return new[] { Resources.ResourceStrings.y(), Resources.ResourceStrings.Z(), Resources.ResourceStrings.z(), Resources.ResourceStrings.aA() };
            // Unknown ids get a one-element array, so every path returns at least one model and
            // index 0 in GetDefaultModel is always valid.
            return new[] { Resources.ResourceStrings.O() };
        }

        private static bool IsLocalEndpoint(string? key)
        {
            // Null becomes C() first, then the value is trimmed and lower-cased, so the
            // comparisons ignore case and surrounding spaces; anything not among the six listed
            // values returns false.
            var k = (key ?? Resources.ResourceStrings.C()).Trim().ToLowerInvariant();
            return k == Resources.ResourceStrings.C() || k == Resources.ResourceStrings.aa() || k == Resources.ResourceStrings.aB() || k == Resources.ResourceStrings.ab() || k == Resources.ResourceStrings.aC() || k == Resources.ResourceStrings.ac();
        }

        /// <summary>
        /// Retorna el modelo predeterminado del proveedor indicado.
        /// </summary>
        public static string GetDefaultModel(string? proveedorApiId)
        {
            // Index 0 of the list from GetModelsFor is the default, so reordering a model list
            // there changes the model that FetchModelsAsync sends.
            return GetModelsFor(proveedorApiId)[0];
        }

        public static string GetProviderLabel(string? proveedorApiId)
        {
            // Uses the same null handling and upper-casing as GetModelsFor; an id matching none of
            // the six branches gets aG().
            string proveedor = (proveedorApiId ?? Resources.ResourceStrings.L()).ToUpperInvariant();
            if (proveedor == Resources.ResourceStrings.L()) return Resources.ResourceStrings.aD();
            if (proveedor == Resources.ResourceStrings.d()) return Resources.ResourceStrings.ad();
            if (proveedor == Resources.ResourceStrings.l()) return Resources.ResourceStrings.aE();
            if (proveedor == Resources.ResourceStrings.N()) return Resources.ResourceStrings.ae();
            if (proveedor == Resources.ResourceStrings.M()) return Resources.ResourceStrings.aF();
            if (proveedor == Resources.ResourceStrings.n()) return Resources.ResourceStrings.af();
            return Resources.ResourceStrings.aG();
        }

        /// <summary>
        /// Infiere el proveedor según el prefijo de la clave API.
        /// </summary>
        public static string? DetectProvider(string? clave)
        {
            var key = (clave ?? Resources.ResourceStrings.C()).Trim();
            // Keys shorter than 12 characters after trimming are not classified at all.
            if (key.Length < 12) return null;

            // The first matching prefix wins, so the order of these tests decides which provider a
            // key gets when prefixes overlap.
            if (key.StartsWith(Resources.ResourceStrings.ag(), StringComparison.Ordinal)) return Resources.ResourceStrings.L();
            if (key.StartsWith(Resources.ResourceStrings.aH(), StringComparison.Ordinal)) return Resources.ResourceStrings.d();
            if (key.StartsWith(Resources.ResourceStrings.ah(), StringComparison.Ordinal)) return Resources.ResourceStrings.M();
            if (key.StartsWith(Resources.ResourceStrings.aI(), StringComparison.Ordinal)) return Resources.ResourceStrings.n();
            // Either of these two prefixes maps to the same l() provider.
            if (key.StartsWith(Resources.ResourceStrings.ai(), StringComparison.Ordinal) || key.StartsWith(Resources.ResourceStrings.aJ(), StringComparison.Ordinal)) return Resources.ResourceStrings.l();

            if (key.StartsWith(Resources.ResourceStrings.aj(), StringComparison.Ordinal))
            {
                // The first three characters are dropped. A 35-character key leaves a 32-character
                // suffix, which maps to N() when it also matches the aK() pattern; any other
                // length or content falls back to l().
                var suffix = key.Substring(3);
                if (suffix.Length == 32 && System.Text.RegularExpressions.Regex.IsMatch(suffix, Resources.ResourceStrings.aK()))
                    return Resources.ResourceStrings.N();
                return Resources.ResourceStrings.l();
            }

            return null; // No se reconoció un prefijo
        }
    }
}
