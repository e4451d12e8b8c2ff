/*
 * Pulls individual claims from a JWT string. All but ReadAgreements return nullable values, and
 * ReadAgreements returns a string map.
 */
using System;
using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Contracts.Auth;

public interface IJwtClaimsReader {
    string? ReadPermissions(string jwt);

    string? ReadTier(string jwt);

    IReadOnlyDictionary<string, string> ReadAgreements(string jwt);

    string? ReadEmail(string jwt);

    string? ReadSubject(string jwt);

    DateTime? ReadExpiry(string jwt);
}
