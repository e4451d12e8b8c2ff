/*
 * Asks the archiver for an outfit's bytes by id and, on success, pairs them with a file name built
 * from the outfit's display name. A null outfit or an empty id fails before the archiver is
 * called. An archiver failure is logged and returned with its own error text. The name runs
 * through Slugify, falls back to a fixed name when nothing usable is left, and always gets the
 * archive extension added.
 */
using System.Text;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Outfits;

namespace VelvoVo.ZenneLor.Core.Outfits
{
    // Packs an outfit into a single-file archive and suggests a file name for it. Writing the
    // bytes somewhere is left to the caller.
    public sealed class ExportOutfitUseCase
    {
        const string FileExtension = ".faesoutfit.zip";
        const int MaxNameLength = 60;
        const string FallbackName = "outfit";

        readonly IOutfitArchiver _archiver;
        readonly ILogger _logger;

        public ExportOutfitUseCase(IOutfitArchiver archiver, ILogger logger)
        {
            _archiver = archiver;
            _logger = logger;
        }

        public async Task<Result<OutfitExportDto>> ExecuteAsync(EquippableGroupDto? outfit)
        {
            if (outfit == null || string.IsNullOrEmpty(outfit.id))
                return Result<OutfitExportDto>.Fail("No outfit to export.");

            Result<byte[]> packed = await _archiver.ExportAsync(outfit.id);
            if (!packed.IsSuccess)
            {
                _logger.LogWarning($"[ExportOutfit] '{outfit.name}' failed: {packed.Error}");
                return Result<OutfitExportDto>.Fail(packed.Error);
            }

            OutfitExportDto export = new OutfitExportDto
            {
                archive = packed.Value,
                suggestedFileName = SuggestFileName(outfit.name)
            };

            _logger.Log($"[ExportOutfit] Packed '{outfit.name}' ({packed.Value.Length} bytes) as '{export.suggestedFileName}'.");
            return Result<OutfitExportDto>.Ok(export);
        }

        static string SuggestFileName(string? outfitName)
        {
            string slug = Slugify(outfitName);
            // A name made only of spaces or symbols, such as "!!!", slugs to empty and becomes
            // "outfit.faesoutfit.zip".
            if (slug.Length == 0)
                slug = FallbackName;

            return slug + FileExtension;
        }

        // Keeps ASCII letters, digits and '_'. Any other run of characters collapses to a single
        // hyphen, so "Fae Night Out!" becomes "Fae-Night-Out" and never opens or ends with a separator.
        static string Slugify(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            StringBuilder sb = new StringBuilder(value.Length);
            bool pendingSeparator = false;

            string trimmed = value.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                // Only ASCII letters count as kept characters. Accented and other non-ASCII
                // letters act as separators, so "Café" becomes "Caf".
                bool isLetterOrDigit = (c >= 'a' && c <= 'z')
                    || (c >= 'A' && c <= 'Z')
                    || (c >= '0' && c <= '9')
                    || c == '_';

                if (isLetterOrDigit)
                {
                    // The sb.Length check drops separators that come before the first kept
                    // character. A trailing separator is never written, because a hyphen is added
                    // only when another kept character follows it.
                    if (pendingSeparator && sb.Length > 0)
                        sb.Append('-');
                    pendingSeparator = false;
                    sb.Append(c);

                    // Stops once the slug reaches MaxNameLength, and the rest of the name is
                    // dropped.
                    if (sb.Length >= MaxNameLength)
                        break;
                    continue;
                }

                pendingSeparator = true;
            }

            return sb.ToString();
        }
    }
}
