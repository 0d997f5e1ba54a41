/*
 * Describes a simulator source that can be probed for connection, then read as an asynchronous
 * event stream.
 */
namespace NorriLix.Desktop.Domain;

public interface ISimulatorAdapter
{
    string Name { get; }

    string Transport { get; }

    Task<bool> CanConnectAsync(CancellationToken cancellationToken = default);

    IAsyncEnumerable<SimulatorEvent> StreamEventsAsync(double? plannedCruiseAltitudeFt = null, CancellationToken cancellationToken = default);
}
