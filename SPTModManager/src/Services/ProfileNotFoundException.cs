/*
 * Exception type that carries only a caller-supplied message.
 */
namespace SPTModManager.Services;

public sealed class ProfileNotFoundException : Exception
{
    public ProfileNotFoundException(string message) : base(message)
    {
    }
}
