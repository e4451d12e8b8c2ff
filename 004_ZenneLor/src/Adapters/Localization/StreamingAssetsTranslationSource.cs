using System;
using System.Collections.Generic;
using System.IO;
using VelvoVo.ZenneLor.Contracts.Localization;
using VelvoVo.ZenneLor.Contracts.Logging;
using Newtonsoft.Json;
using UnityEngine;
using ILogger = VelvoVo.ZenneLor.Contracts.Logging.ILogger;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Localization
{
    /// <summary>
    /// Translation files, read from StreamingAssets.
    ///
    /// <para>The available languages are the files that open: a file that can't be
    /// read is dropped and logged, rather than losing every other language over it.</para>
    /// </summary>
    public sealed class StreamingAssetsTranslationSource : ITranslationSource
    {
        private readonly string _folder;
        private readonly ILogger _logger;

        /// <summary>One language file. The keys stay exactly as written — no trimming, no case changes.</summary>
        private sealed class TranslationFile
        {
            public string language { get; set; }
            public Dictionary<string, string> strings { get; set; }
        }

        public StreamingAssetsTranslationSource(ILogger logger)
        {
            _folder = Path.Combine(Application.streamingAssetsPath, "Localization");
            _logger = logger;
        }

        public IReadOnlyList<LanguageDto> ListLanguages()
        {
            var languages = new List<LanguageDto>();
            if (!Directory.Exists(_folder))
            {
                _logger.LogWarning("[Language] No translations folder at " + _folder + "; the app is English only.");
                return languages;
            }

            var files = Directory.GetFiles(_folder, "*.json");
            Array.Sort(files, StringComparer.Ordinal);               // the same order on every device
            foreach (var file in files)
            {
                var translation = Read(file);
                if (translation == null) { continue; }

                var code = Path.GetFileNameWithoutExtension(file);   // "de", "zh-Hans" — the same name over the wire and on disk
                languages.Add(new LanguageDto { code = code, name = string.IsNullOrWhiteSpace(translation.language) ? code : translation.language });
            }
            return languages;
        }

        public IReadOnlyDictionary<string, string> Load(string code)
        {
            var strings = new Dictionary<string, string>();
            var translation = Read(Path.Combine(_folder, code + ".json"));
            if (translation?.strings == null) { return strings; }

            foreach (var entry in translation.strings)
            {
                if (!string.IsNullOrEmpty(entry.Value)) { strings[entry.Key] = entry.Value; }
            }
            return strings;
        }

        /// <summary>
        /// The file's contents, or null if it can't be read — logged here,
        /// whichever method asked.
        /// </summary>
        private TranslationFile Read(string path)
        {
            try
            {
                return JsonConvert.DeserializeObject<TranslationFile>(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                _logger.LogError("[Language] Couldn't read " + path + ": " + e.Message);
                return null;
            }
        }
    }
}
