/*
 * Declares an empty sealed class that has no members, state or behavior.
 */
namespace PublisherBackend.PayrollManagement;

public sealed class AssemblyMarker
{
}
