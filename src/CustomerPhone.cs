/*
 * An immutable record that pairs a phone code with a phone number and compares by value.
 */
namespace PublisherBackend.PayrollManagement
{
    public record CustomerPhone(string PhoneCode, string PhoneNumber);
}
