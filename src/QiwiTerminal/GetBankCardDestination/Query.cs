/*
 * Builds a bank card destination string for Qiwi terminal payouts. The string is the card number
 * masked to its first six and last four characters, a colon, and then the full number. That number
 * is RSA-encrypted under the publisher's public key, which is fetched through MediatR, and then
 * Base64-encoded.
 */
using System.Security.Cryptography;
using MediatR;
using PublisherBackend.PayrollExecutor.Contracts.QiwiTerminal.GetBankCardEncryptionKey;

namespace PublisherBackend.PayrollManagement.QiwiTerminal.GetBankCardDestination;

public record Query(string cardNumber, Guid publisherId) : IRequest<QiwiTerminalBankCardDestination>;

internal class QueryHandler : IRequestHandler<Query, QiwiTerminalBankCardDestination>
{
    private readonly IMediator _mediator;

    public QueryHandler(IMediator mediator)
    {
        _mediator = mediator;
    }

    public async Task<QiwiTerminalBankCardDestination> Handle(Query request, CancellationToken cancellationToken)
    {
        var firstSixDigits = request.cardNumber.Substring(0, 6);
        var lastFourDigits = request.cardNumber.Substring(request.cardNumber.Length - 4, 4);
        // A 16-character number gets six asterisks; with fewer than ten characters, Substring or
        // the string constructor throws.
        string asterisks = new string('*', request.cardNumber.Length - firstSixDigits.Length - lastFourDigits.Length);
        string maskedCardNumber = firstSixDigits + asterisks + lastFourDigits;

        // The key is passed to ImportFromPem, so it must be PEM text.
        string publicKey = await _mediator.Send(new GetBankCardEncryptionKey.Query(request.publisherId));
        var encryptedCardNumber = GetEncryptedString(request.cardNumber, publicKey);

        return new QiwiTerminalBankCardDestination(maskedCardNumber + ":" + encryptedCardNumber);
    }

    private string GetEncryptedString(string requestString, string publicKeyString)
    {
        try
        {
            // Convert the data to encrypt into a byte array
            byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(requestString);
            byte[] encryptedBytes;
            
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportFromPem(publicKeyString.ToCharArray());
                rsa.ToXmlString(false);
            
                // Encrypt the data using RSA
                encryptedBytes = rsa.Encrypt(dataBytes, RSAEncryptionPadding.Pkcs1);
            }

            string encryptedString = Convert.ToBase64String(encryptedBytes);
            return encryptedString;
        }
        catch (Exception e)
        {
            // Any failure, including a malformed PEM key, is rethrown as a CryptographicException
            // that carries only the original message.
            throw new CryptographicException(e.Message);
        }
    }
}
