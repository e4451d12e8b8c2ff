/*
 * Holds the current access and refresh tokens, the refresh expiry and a last-seen time. Save
 * writes both tokens at once and Clear removes them, while a static class names two product kind
 * strings.
 */
using System;

namespace VelvoVo.ZenneLor.Contracts.Auth;

public interface ISessionTokenStore {
    string? AccessToken { get; }

    string? RefreshToken { get; }

    bool HasToken { get; }

    DateTime? RefreshExpiresAtUtc { get; }

    DateTime? LastSeenUtc { get; }

    void Save(string accessToken, string refreshToken, DateTime? refreshExpiresAtUtc);

    void MarkSeen(DateTime utc);

    void Clear();
}

public static class ProductKinds {
    public const string Access = "access";
    public const string ItemPack = "item_pack";
}
