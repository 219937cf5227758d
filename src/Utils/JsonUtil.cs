using Newtonsoft.Json;
using System.IO;

namespace PIVPN.WindowsManager.Utils
{
    /// <summary>
    /// Utility semplici per serializzare/deserializzare JSON su disco.
    /// </summary>
    public static class JsonUtil
    {
        /// <summary>
        /// A null object becomes an empty string, not "null". SaveToFile(null) therefore writes an
        /// empty file, which FromJson reads back as default.
        /// </summary>
        public static string ToJson(object obj)
        {
            if (obj == null) return string.Empty;
            // Usa indentazione per leggibilità dei file (il resto del codice è già indent-friendly)
            return JsonConvert.SerializeObject(obj, Formatting.Indented);
        }

        public static string ToJson(object obj, bool indented)
        {
            if (obj == null) return string.Empty;
            return JsonConvert.SerializeObject(obj, indented ? Formatting.Indented : Formatting.None);
        }

        /// <summary>
        /// Blank or whitespace-only text gives default(T) instead of an error. Malformed JSON still
        /// throws from Json.NET.
        /// </summary>
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return default;
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Deserializza un file JSON in un oggetto di tipo T.
        /// </summary>
        /// <typeparam name="T">Tipo desiderato</typeparam>
        /// <param name="path">Percorso del file .json</param>
        /// <returns>Oggetto deserializzato</returns>
        /// <exception cref="FileNotFoundException">Se il file non esiste</exception>
        public static T FromJsonFile<T>(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("JSON file not found: " + path);

            string json = File.ReadAllText(path);
            return FromJson<T>(json);
        }

        /// <summary>
        /// Legge un file JSON; restituisce null se il file non esiste.
        /// </summary>
        public static T LoadFromFile<T>(string path)
        {
            // A missing file gives default(T), but an existing malformed file still throws.
            if (!File.Exists(path)) return default;
            string json = File.ReadAllText(path);
            return FromJson<T>(json);
        }

        /// <summary>
        /// Serializza e salva un oggetto nel file JSON specificato.
        /// Crea le cartelle mancanti.
        /// </summary>
        public static void SaveToFile(string path, object obj)
        {
            // GetDirectoryName returns an empty string for a bare file name. No folder is created
            // then, and the path is resolved against the current directory.
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            string json = ToJson(obj);
            // Replaces the whole file content on every call.
            File.WriteAllText(path, json);
        }
    }
}
