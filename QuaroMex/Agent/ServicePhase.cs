/*
 * Enumerates the phases a service can be in, plus an unsupported state.
 */
namespace QuaroMex.Agent;

enum ServicePhase
{
    Stopped,
    Starting,
    Running,
    Stopping,
    Unsupported
}
