/*
 * Defines four message types for the CommunityToolkit messenger, each pairing a payload class of
 * settable properties with a ValueChangedMessage subclass that carries it. A sender builds the
 * payload, wraps it in the matching message and sends it, and a receiver reads the payload back
 * through the inherited Value property. The payloads cover user notifications, value broadcasts,
 * section changes and the selected memory location.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using RC600_Editor.Services;

namespace RC600_Editor.Classes
{
    public class NotificationMessagePayload(NotifyMessageLevel notifyMessageLevel, string message, Exception? error = null)
    {
        public NotifyMessageLevel NotifyMessageLevel { get; set; } = notifyMessageLevel;
        public string Message { get; set; } = message; // The message to convey
        public Exception? Exception { get; set; } = error; // Optional exception for error messages
    }

    public class NotificationMessage(NotificationMessagePayload message) : ValueChangedMessage<NotificationMessagePayload>(message)
    {
    }

    /// <summary>
    /// The constructor takes memoryName before broadcastKey, which is not the order the properties
    /// are declared in, so positional callers must pass the memory name second.
    /// </summary>
    public class ValueBroadcastMessagePayload(RcValue sender, string memoryName, string broadcastKey)
    {
        public RcValue Sender { get; set; } = sender;
        public string BroadcastKey { get; set; } = broadcastKey; // The type of value broadcasted
        public string MemoryName { get; set; } = memoryName;
    }

    public class ValueBroadcastMessage(ValueBroadcastMessagePayload message) : ValueChangedMessage<ValueBroadcastMessagePayload>(message)
    {
    }

    public class ValueSectionChangedMessagePayload(RcValueSectionGroup sectionGroup, RcValueSection section)
    {
        public RcValueSectionGroup SectionGroup { get; set; } = sectionGroup;
        public RcValueSection Section { get; set; } = section;
    }

    public class ValueSectionChangedMessage(ValueSectionChangedMessagePayload message) : ValueChangedMessage<ValueSectionChangedMessagePayload>(message)
    {
    }

    public class SelectedMemoryLocationChangedMessagePayload(RcFile location)
    {
        /// <summary>
        /// The property is nullable although the constructor requires an RcFile, so receivers
        /// should allow for null being assigned later.
        /// </summary>
        public RcFile? Location { get; set; } = location; // The new selected memory location
    }

    public class SelectedMemoryLocationChangedMessage(SelectedMemoryLocationChangedMessagePayload message) : ValueChangedMessage<SelectedMemoryLocationChangedMessagePayload>(message)
    {
    }
}
