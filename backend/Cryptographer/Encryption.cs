using System.Security.Cryptography;
using System.Text;
using MediatR;
using Microsoft.Extensions.Options;

namespace PublisherBackend.Cryptographer.AES;

public class AesOptions
{
    /// <summary>Base64 of a 128, 192 or 256-bit key.</summary>
    public string Key { get; set; } = string.Empty;
}

/// <summary>Encrypts a value (a bank card destination) with AES-CBC under the key from settings and a fresh IV.</summary>
public static class Encryption
{
    public sealed record Command(string Value, Guid PublisherId) : IRequest<Result>;

    /// <summary>Both parts are base64.</summary>
    public sealed record Result(string EncryptedValue, string IvKey);

    public sealed class CommandHandler(IOptions<AesOptions> options) : IRequestHandler<Command, Result>
    {
        public Task<Result> Handle(Command request, CancellationToken cancellationToken)
        {
            using var aes = Aes.Create();
            aes.Key = Convert.FromBase64String(options.Value.Key);
            aes.GenerateIV();
            var encrypted = aes.EncryptCbc(Encoding.UTF8.GetBytes(request.Value), aes.IV);
            return Task.FromResult(new Result(Convert.ToBase64String(encrypted), Convert.ToBase64String(aes.IV)));
        }
    }
}
