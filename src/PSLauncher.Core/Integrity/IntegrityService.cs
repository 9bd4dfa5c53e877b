/*
 * Checks a downloaded file against the SHA-256 the server announced for it.
 */
using System.Security.Cryptography;

namespace PSLauncher.Core.Integrity;

public interface IIntegrityService
{
    Task<bool> VerifyAsync(string filePath, string expectedSha256, CancellationToken ct = default);
}

public sealed class IntegrityService : IIntegrityService
{
    public async Task<bool> VerifyAsync(string filePath, string expectedSha256, CancellationToken ct = default)
    {
        await using var stream = File.OpenRead(filePath);
        // ToHexString gives uppercase hex, so the comparison ignores case and trims the expected
        // value: a lowercase hash with a trailing newline still matches.
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
        return string.Equals(hash, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
