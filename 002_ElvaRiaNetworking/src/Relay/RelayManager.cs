namespace ElvaRia.Networking.Relay;

/// <summary>
/// Whitelist: apenas mensagens operacionais passam.
/// </summary>
public sealed class RelayManager
{
    /// <summary>
    /// Handlers are kept per message type in subscription order. Dictionary is not thread-safe, so
    /// subscribing and dispatching must not overlap.
    /// </summary>
    private readonly Dictionary<ElvaRia.Core.Enums.MessageType, List<Func<ElvaRia.Core.DTOs.Envelope, Task>>> _handlers = new();

    public void Subscribe(ElvaRia.Core.Enums.MessageType type, Func<ElvaRia.Core.DTOs.Envelope, Task> handler)
    {
        if (!_handlers.TryGetValue(type, out var list))
        {
            list = [];
            _handlers[type] = list;
        }

        list.Add(handler);
    }

    public void UnsubscribeAll(ElvaRia.Core.Enums.MessageType type)
    {
        // Removes every handler for the type; later dispatches of that type do nothing.
        _handlers.Remove(type);
    }

    public async Task DispatchAsync(ElvaRia.Core.DTOs.Envelope envelope)
    {
        // A type passes if RelayAllowedTypes allows it or it is one of the listed types. Anything
        // else is dropped silently before handlers are looked up.
        if (!ElvaRia.Core.Constants.RelayAllowedTypes.IsAllowed(envelope.Type) &&
            envelope.Type is not (ElvaRia.Core.Enums.MessageType.PowerShellCommand
                or ElvaRia.Core.Enums.MessageType.PowerShellResult
                or ElvaRia.Core.Enums.MessageType.ClipboardSet
                or ElvaRia.Core.Enums.MessageType.ClipboardGet
                or ElvaRia.Core.Enums.MessageType.ClipboardContent
                or ElvaRia.Core.Enums.MessageType.Frame
                or ElvaRia.Core.Enums.MessageType.MonitorList
                or ElvaRia.Core.Enums.MessageType.MonitorSelect
                or ElvaRia.Core.Enums.MessageType.QualityChange))
        {
            return;
        }

        if (_handlers.TryGetValue(envelope.Type, out var list))
        {
            foreach (var h in list)
            {
                // Handlers run one after another. An exception stops the remaining ones and
                // propagates to the caller.
                await h(envelope);
            }
        }
    }
}
