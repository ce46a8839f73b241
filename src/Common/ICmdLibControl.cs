/*
 * Declares an interface that has no members of its own.
 */
namespace Intel.DAL.Services.CommandsLibrary.Common
{
    public interface ICmdLibControl
    {
    }
}
