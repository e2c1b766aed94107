/*
 * Holds custom template records keyed by name in two dictionaries whose keys ignore case, so "A4"
 * and "a4" name one entry. Each new record starts with Horizontal true and its string fields taken
 * from resource strings.
 */
using System;
using System.Collections.Generic;

using System.Xml.Serialization;
using TORRINOR;

namespace TORRINOR
{
    public sealed class RegistroPlantillaPersonalizada
    {
        public bool UsarComoPredefinida { get; set; }

        public string Codigo { get; set; } = Resources.ResourceStrings.C();


        public string RutaArchivo { get; set; } = Resources.ResourceStrings.C();


        public string FormatoPapel { get; set; } = Resources.ResourceStrings.be();


        public bool Horizontal { get; set; } = true;


        public string UltimaEdicionIso { get; set; } = Resources.ResourceStrings.C();

    }

    public sealed class ConfigPlantillasSflp
    {
        /// <summary>
        /// Only these initial dictionaries ignore case; one assigned through a setter keeps its own
        /// comparer.
        /// </summary>
        public Dictionary<string, RegistroPlantillaPersonalizada> Personalizadas { get; set; } = new Dictionary<string, RegistroPlantillaPersonalizada>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, RegistroPlantillaPersonalizada> MemoriasPersonalizadas { get; set; } = new Dictionary<string, RegistroPlantillaPersonalizada>(StringComparer.OrdinalIgnoreCase);

    }
}
