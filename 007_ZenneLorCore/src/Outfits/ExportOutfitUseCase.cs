using System.Text;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Outfits;
namespace VelvoVo.ZenneLor.Core.Outfits
{
    /// <summary>
    /// Packages one outfit for export: fetches its bytes from <see cref="IOutfitArchiver"/> and suggests
    /// a filesystem-safe name for the file.
    /// </summary>
    public sealed class ExportOutfitUseCase
    {
        /// <summary>Double extension so the file is visibly not a plain zip.</summary>
        private const string FileExtension = ".faesoutfit.zip";

        /// <summary>Generous but bounded, so a pathological name cannot produce a path-length failure on Windows.</summary>
        private const int MaxNameLength = 60;

        private const string FallbackName = "outfit";

        private readonly IOutfitArchiver _archiver;
        private readonly ILogger _logger;

        public ExportOutfitUseCase(IOutfitArchiver archiver, ILogger logger)
        {
            _archiver = archiver;
            _logger = logger;
        }

        /// <summary>
        /// A missing outfit and a failed export both come back as a failed <see cref="Result{T}"/>
        /// to put on the view's status line.
        /// </summary>
        public async Task<Result<OutfitExportDto>> ExecuteAsync(EquippableGroupDto outfit)
        {
            if (outfit is null || string.IsNullOrEmpty(outfit.id))
            {
                return Result<OutfitExportDto>.Fail("No outfit to export.");
            }

            var archive = await _archiver.ExportAsync(outfit.id);
            if (!archive.IsSuccess)
            {
                _logger.LogWarning($"[ExportOutfit] '{outfit.name}' failed: {archive.Error}");
                return Result<OutfitExportDto>.Fail(archive.Error);
            }

            var export = new OutfitExportDto
            {
                archive = archive.Value,
                suggestedFileName = SuggestFileName(outfit.name),
            };

            _logger.Log($"[ExportOutfit] Packed '{outfit.name}' ({archive.Value.Length} bytes) as '{export.suggestedFileName}'.");
            return Result<OutfitExportDto>.Ok(export);
        }

        /// <summary>
        /// Reduced to ASCII letters, digits and underscores, with other runs collapsed to single dashes —
        /// falling back to a fixed token when nothing survives rather than an empty file name. An
        /// all-non-ASCII label must not become a rejected export.
        /// </summary>
        private static string SuggestFileName(string outfitName)
        {
            var slug = Slugify(outfitName);
            if (slug.Length == 0)
            {
                slug = FallbackName;
            }

            return slug + FileExtension;
        }

        private static string Slugify(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var builder = new StringBuilder(value.Length);
            var pendingSeparator = false;
            var trimmed = value.Trim();

            for (var i = 0; i < trimmed.Length; i++)
            {
                var c = trimmed[i];
                var isAsciiLetterOrDigit =
                    (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');

                if (isAsciiLetterOrDigit || c == '_')
                {
                    if (pendingSeparator && builder.Length > 0)
                    {
                        builder.Append('-');
                    }

                    pendingSeparator = false;
                    builder.Append(c);
                    if (builder.Length >= MaxNameLength)
                    {
                        break;
                    }
                }
                else
                {
                    // Collapses runs of spaces and punctuation into one dash and strips any leading or
                    // trailing ones. A literal underscore, by contrast, is kept above and does not set this flag.
                    pendingSeparator = true;
                }
            }

            return builder.ToString();
        }
    }
}
