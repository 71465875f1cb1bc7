/*
 * Contract for reading the current Defender status on demand.
 */
namespace SelveFen.Core.Security;

public interface IDefenderStatusProvider
{
    DefenderStatus GetStatus();
}
