// Test stand-in for WindowsActivationStore: keeps the activation state in memory instead of a
// DPAPI-protected file, as DPAPI doesn't exist here.
using Randmenue.Licensing;

namespace Randmenue.Tests.Stubs;

internal sealed class MemoryActivationStore : IActivationStore
{
    /// <summary>The state last saved; a test may set the state the client starts from.</summary>
    internal ActivationState State { get; set; } = new();

    public ActivationState Load() => State;

    public void Save(ActivationState state) => State = state;
}
