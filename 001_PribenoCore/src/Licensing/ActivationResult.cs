/*
 * Immutable pair of a success flag and message, compared by value.
 */
namespace Pribeno.Core.Licensing
{
    public sealed record ActivationResult(
        bool Success,
        string Message
    );
}
